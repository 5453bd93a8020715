// Stand-in for the host program: loads the extensions named on the command line, shows a main window
// with a menu, hands them the requests read from standard input, and unloads them when the window closes.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Fiddler
{
	static class Host
	{
		static readonly List<IFiddlerExtension> oExtensions = new List<IFiddlerExtension>();

		[STAThread]
		static void Main(string[] sArgs)
		{
			FiddlerApplication.UI = new Form { Text = "Fiddler (stand-in host)", Menu = new MainMenu(), Width = 640, Height = 400 };
			foreach (string sPath in sArgs)
			{
				foreach (Type oType in Assembly.LoadFrom(sPath).GetExportedTypes())
				{
					if (oType.IsClass && !oType.IsAbstract && typeof(IFiddlerExtension).IsAssignableFrom(oType))
					{
						oExtensions.Add((IFiddlerExtension)Activator.CreateInstance(oType));
					}
				}
			}
			oExtensions.ForEach(oExtension => oExtension.OnLoad());
			FiddlerApplication.UI.Shown += (oSender, oArgs) => new Thread(ReadRequests) { IsBackground = true }.Start();
			Application.Run(FiddlerApplication.UI);
			oExtensions.ForEach(oExtension => oExtension.OnBeforeUnload());
		}

		// Each line of standard input is a request, "METHOD URL"; what the client would get is printed.
		static void ReadRequests()
		{
			string sLine;
			while ((sLine = Console.ReadLine()) != null)
			{
				string[] sParts = sLine.Trim().Split(new char[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
				if (sParts.Length < 2) continue;
				Session oSession = new Session(sParts[0], sParts[1]);
				FiddlerApplication.UI.Invoke((MethodInvoker)delegate
				{
					foreach (IFiddlerExtension oExtension in oExtensions)
					{
						(oExtension as IAutoTamper2)?.AutoTamperRequestBefore(oSession);
					}
				});
				if (oSession.oResponse != null) Console.WriteLine(oSession.oResponse);
				else if (oSession.oFlags.ContainsKey("x-replywithtunnel")) Console.WriteLine("HTTP/1.1 200 Connection Established\r\n");
				else Console.WriteLine("(goes on to its server unchanged: " + sLine.Trim() + ")");
				foreach (KeyValuePair<string, string> oFlag in oSession.oFlags)
				{
					Console.WriteLine("flag " + oFlag.Key + " = " + oFlag.Value);
				}
			}
		}
	}
}
