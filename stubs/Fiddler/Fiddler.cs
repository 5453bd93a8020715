// Stand-in for the host program's extension API (the web debugging proxy that loads this extension):
// only the members that the extension calls, written from those callers.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;

namespace Fiddler
{
	/// <summary>
	/// The host version that an extension assembly asks for.
	/// </summary>
	[AttributeUsage(AttributeTargets.Assembly)]
	public class RequiredVersionAttribute : Attribute
	{
		/// <summary>
		/// Records the version asked for.
		/// </summary>
		public RequiredVersionAttribute(string sVersion)
		{
			this.sVersion = sVersion;
		}

		/// <summary>
		/// The version asked for.
		/// </summary>
		public readonly string sVersion;
	}

	/// <summary>
	/// A class the host creates, loads and unloads.
	/// </summary>
	public interface IFiddlerExtension
	{
		/// <summary>
		/// Called once the main window exists.
		/// </summary>
		void OnLoad();

		/// <summary>
		/// Called when the main window has closed.
		/// </summary>
		void OnBeforeUnload();
	}

	/// <summary>
	/// An extension that is handed each session.
	/// </summary>
	public interface IAutoTamper2
	{
		/// <summary>Before the request goes to its server.</summary>
		void AutoTamperRequestBefore(Session oSession);
		/// <summary>After the request has gone to its server.</summary>
		void AutoTamperRequestAfter(Session oSession);
		/// <summary>When the response headers have come.</summary>
		void OnPeekAtResponseHeaders(Session oSession);
		/// <summary>Before the response goes to the client.</summary>
		void AutoTamperResponseBefore(Session oSession);
		/// <summary>After the response has gone to the client.</summary>
		void AutoTamperResponseAfter(Session oSession);
		/// <summary>Before an error goes to the client.</summary>
		void OnBeforeReturningError(Session oSession);
	}

	/// <summary>
	/// A response that the host sends to the client.
	/// </summary>
	public class ClientResponse
	{
		/// <summary>The status line.</summary>
		public string sStatusLine = "HTTP/1.1 200 OK";
		/// <summary>The response headers.</summary>
		public readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		/// <summary>The response body.</summary>
		public string sBody = string.Empty;

		/// <summary>
		/// The response as the client gets it.
		/// </summary>
		public override string ToString()
		{
			string sText = sStatusLine + "\r\n";
			foreach (KeyValuePair<string, string> oHeader in headers)
			{
				sText += oHeader.Key + ": " + oHeader.Value + "\r\n";
			}
			return sText + "\r\n" + sBody;
		}
	}

	/// <summary>
	/// One request from a client, and what it is answered with.
	/// </summary>
	public class Session
	{
		private readonly string _sMethod;

		/// <summary>The URL as the client asked for it (host:port for a CONNECT).</summary>
		public readonly string fullUrl;
		/// <summary>The session's flags, by case-insensitive name.</summary>
		public readonly Dictionary<string, string> oFlags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		/// <summary>The response made here; null while the request goes on to its server.</summary>
		public ClientResponse oResponse;

		/// <summary>
		/// A request for sUrl with the method sMethod.
		/// </summary>
		public Session(string sMethod, string sUrl)
		{
			_sMethod = sMethod;
			fullUrl = sUrl;
		}

		/// <summary>
		/// A session flag; null where it is not set.
		/// </summary>
		public string this[string sFlag]
		{
			get { string sValue; return oFlags.TryGetValue(sFlag, out sValue) ? sValue : null; }
			set { oFlags[sFlag] = value; }
		}

		/// <summary>
		/// Whether the request's method is sMethod.
		/// </summary>
		public bool HTTPMethodIs(string sMethod)
		{
			return string.Equals(_sMethod, sMethod, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Whether the request goes to sHostname, its port aside.
		/// </summary>
		public bool HostnameIs(string sHostname)
		{
			string sHost = Utilities.TrimAfter(Utilities.TrimBefore(fullUrl, "://"), "/");
			return string.Equals(Utilities.TrimAfter(sHost, ":"), sHostname, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Answers the session here with 200 OK; it never goes to its server.
		/// </summary>
		public void utilCreateResponseAndBypassServer()
		{
			oResponse = new ClientResponse();
		}

		/// <summary>
		/// Sets the body of the response made here.
		/// </summary>
		public void utilSetResponseBody(string sBody)
		{
			oResponse.sBody = sBody;
			oResponse.headers["Content-Length"] = System.Text.Encoding.UTF8.GetByteCount(sBody).ToString();
		}
	}

	/// <summary>
	/// Writes the host's log to standard output.
	/// </summary>
	public class Logger
	{
		/// <summary>Logs one line.</summary>
		public void LogString(string sMessage)
		{
			Console.WriteLine(sMessage);
		}

		/// <summary>Logs one formatted line.</summary>
		public void LogFormat(string sFormat, params object[] oArgs)
		{
			Console.WriteLine(sFormat, oArgs);
		}
	}

	/// <summary>
	/// Preferences, kept while the program runs.
	/// </summary>
	public class Preferences
	{
		private readonly Dictionary<string, string> _oPrefs = new Dictionary<string, string>();

		/// <summary>The preference sName, or sDefault where it is not set.</summary>
		public string GetStringPref(string sName, string sDefault)
		{
			string sValue;
			return _oPrefs.TryGetValue(sName, out sValue) ? sValue : sDefault;
		}

		/// <summary>Sets the preference sName.</summary>
		public void SetStringPref(string sName, string sValue)
		{
			_oPrefs[sName] = sValue;
		}
	}

	/// <summary>
	/// The host's state that extensions reach.
	/// </summary>
	public static class FiddlerApplication
	{
		/// <summary>The main window; its Menu is a MainMenu.</summary>
		public static Form UI;
		/// <summary>The log.</summary>
		public static readonly Logger Log = new Logger();
		/// <summary>The preferences.</summary>
		public static readonly Preferences Prefs = new Preferences();
	}

	/// <summary>
	/// Helpers the host offers to extensions.
	/// </summary>
	public static class Utilities
	{
		/// <summary>The text after the first sDelimiter; all of sText where it is absent.</summary>
		public static string TrimBefore(string sText, string sDelimiter)
		{
			int iAt = sText.IndexOf(sDelimiter, StringComparison.Ordinal);
			return (iAt < 0) ? sText : sText.Substring(iAt + sDelimiter.Length);
		}

		/// <summary>The text before the first sDelimiter; all of sText where it is absent.</summary>
		public static string TrimAfter(string sText, string sDelimiter)
		{
			int iAt = sText.IndexOf(sDelimiter, StringComparison.Ordinal);
			return (iAt < 0) ? sText : sText.Substring(0, iAt);
		}

		/// <summary>Opens sUrl with the system's handler.</summary>
		public static void LaunchHyperlink(string sUrl)
		{
			RunExecutable(sUrl, null);
		}

		/// <summary>Starts sFile with sArguments; a failure is logged, not thrown.</summary>
		public static void RunExecutable(string sFile, string sArguments)
		{
			try
			{
				Process.Start(new ProcessStartInfo(sFile, sArguments) { UseShellExecute = true });
			}
			catch (Exception eX)
			{
				FiddlerApplication.Log.LogFormat("!Unable to start {0}: {1}", sFile, eX.Message);
			}
		}

		/// <summary>Shows sText as the hint of oControl (a tool tip: Mono draws no cue banner).</summary>
		public static void SetCueText(Control oControl, string sText)
		{
			new ToolTip().SetToolTip(oControl, sText);
		}
	}
}
