/*
 * Tests the GoAnywhere extension through the host API. Each test builds a fresh main window with
 * an empty MainMenu and loads the extension; Dispose unloads it. A test opens the Set Location
 * window by clicking its menu item, finds controls by name, and passes sessions straight to
 * AutoTamperRequestBefore. It then checks the response, flags, preferences, status label, registry
 * and console output. Tests run one at a time because they share the static FiddlerApplication.UI
 * and Prefs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Fiddler;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AnyWhere.Tests
{
	public class GoAnywhereTests : IDisposable
	{
		const string sParis = "Paris: 48.858, 2.295, 50, 100";
		const string sJsonUrl = "https://www.google.com/loc/json";
		const string sXmlUrl = "https://inference.location.live.net/inferenceservice/v21/Pox/GetLocationUsingFingerprint";
		readonly GoAnywhere oExtension = new GoAnywhere();

		public GoAnywhereTests()
		{
			FiddlerApplication.UI = new Form { Menu = new MainMenu() };
			oExtension.OnLoad();
		}

		public void Dispose()
		{
			oExtension.OnBeforeUnload();
			FiddlerApplication.UI.Dispose();
		}

		/// <summary>
		/// The extension's menu is the first top-level item, and Set Location is its first entry,
		/// as LoadAddsMenu checks.
		/// </summary>
		static MenuItem SetLocationItem => FiddlerApplication.UI.Menu.MenuItems[0].MenuItems[0];

		static Form OpenWindow()
		{
			SetLocationItem.PerformClick();
			// The window is owned by the main window; Last takes the most recently added owned
			// form.
			return FiddlerApplication.UI.OwnedForms.Last();
		}

		static Control Find(Form oForm, string sName) => oForm.Controls[sName];

		/// <summary>
		/// Returns the form so that a test can read its status label after Save.
		/// </summary>
		static Form Travel(string sLocation)
		{
			Form oForm = OpenWindow();
			Find(oForm, "cbxLocations").Text = sLocation;
			((Button)Find(oForm, "btnSave")).PerformClick();
			return oForm;
		}

		/// <summary>
		/// Calls the extension directly, so the flags and response are exactly as the extension
		/// left them.
		/// </summary>
		Session Request(string sMethod, string sUrl)
		{
			Session oSession = new Session(sMethod, sUrl);
			oExtension.AutoTamperRequestBefore(oSession);
			return oSession;
		}

		[Fact]
		public void LoadAddsMenu()
		{
			Menu.MenuItemCollection oItems = FiddlerApplication.UI.Menu.MenuItems;
			Assert.Equal("Any&WHERE", oItems[0].Text);
			Assert.Equal(new[] { "&Set Location...", "-", "&Find Places" }, oItems[0].MenuItems.Cast<MenuItem>().Select(oItem => oItem.Text));
		}

		[Fact]
		public void SetLocationOpensOneWindowListingPresetsAndLastLocation()
		{
			Form oForm = Travel(sParis);
			// A second click brings back the open window instead of making another.
			Assert.Same(oForm, OpenWindow());
			Assert.Single(FiddlerApplication.UI.OwnedForms);
			oForm.Close();
			Form oNext = OpenWindow();
			Assert.NotSame(oForm, oNext);
			ComboBox cbxLocations = (ComboBox)Find(oNext, "cbxLocations");
			// Eight entries, with Paris first and Sydney last; the Skip(8) check below shows that
			// a location not among them is added as a ninth entry.
			Assert.Equal(8, cbxLocations.Items.Count);
			Assert.Equal(sParis, cbxLocations.Items[0]);
			Assert.Equal("Sydney: -33.85836, 151.21488, 40, 40", cbxLocations.Items[7]);
			Travel("10 20").Close();
			Assert.Equal(new object[] { "10 20" }, ((ComboBox)Find(OpenWindow(), "cbxLocations")).Items.Cast<object>().Skip(8));
		}

		[Fact]
		public void TravelAnswersJsonService()
		{
			Form oForm = Travel(sParis);
			Assert.Equal("Location set to: Paris", Find(oForm, "lblStatus").Text);
			Assert.Equal(sParis, FiddlerApplication.Prefs.GetStringPref("extensions.AnyWHERE.LastLocation", null));
			Session oSession = Request("GET", sJsonUrl);
			// The JSON takes latitude, longitude and accuracy from the first three numbers after
			// the name: 48.858, 2.295 and 50.
			Assert.Contains("{\"location\":{\"latitude\":48.858,\"longitude\":2.295,\"accuracy\":50}", oSession.oResponse.sBody);
			Assert.Equal("max-age=1;", oSession.oResponse.headers["Cache-Control"]);
		}

		[Fact]
		public void TravelAnswersWindowsLocationXml()
		{
			Travel(sParis);
			Session oSession = Request("GET", sXmlUrl);
			// In the XML the fourth number (100) becomes Altitude and the third (50) becomes
			// RadialUncertainty.
			Assert.Contains("<ResolvedPosition Latitude=\"48.858\" Longitude=\"2.295\" Altitude=\"100\"/><RadialUncertainty>50</RadialUncertainty>", oSession.oResponse.sBody);
			Assert.StartsWith("application/xml", oSession.oResponse.headers["Content-Type"]);
		}

		[Fact]
		public void TunnelIsAnsweredOnlyWhileLocationSet()
		{
			Travel(sParis);
			// A CONNECT to the XML service's host is answered with a tunnel flag; the JSON host is
			// not, even while a location is set.
			Assert.Equal("AnyWHERE said so", Request("CONNECT", "inference.location.live.net:443")["x-replywithtunnel"]);
			Assert.Null(Request("CONNECT", "www.google.com:443")["x-replywithtunnel"]);
			((Button)Find(OpenWindow(), "btnDisable")).PerformClick();
			Assert.Null(Request("CONNECT", "inference.location.live.net:443")["x-replywithtunnel"]);
		}

		[Fact]
		public void DisableEmptyAndUnreadableTravelPassRequestsUntouched()
		{
			Form oForm = Travel(sParis);
			((Button)Find(oForm, "btnDisable")).PerformClick();
			Assert.Equal("Overrides disabled", Find(oForm, "lblStatus").Text);
			Session oSession = Request("GET", sJsonUrl);
			Assert.Null(oSession.oResponse);
			Assert.Empty(oSession.oFlags);
			Travel(sParis);
			// Empty text turns the overrides off, and so does "Oops: 10", whose status reads
			// Overrides disabled.
			Travel("");
			Assert.Null(Request("GET", sXmlUrl).oResponse);
			Travel(sParis);
			Assert.Equal("Overrides disabled", Find(Travel("Oops: 10"), "lblStatus").Text);
			Assert.Null(Request("GET", sJsonUrl).oResponse);
		}

		[Fact]
		public void PasteJoinsLinesOnce()
		{
			Form oForm = OpenWindow();
			Control cbxLocations = Find(oForm, "cbxLocations");
			Clipboard.SetText("48.858,\r\n2.295");
			oForm.Activate();
			cbxLocations.Focus();
			// Real key presses through the X server, as a user types them.
			Process.Start("xdotool", "key ctrl+v").WaitForExit();
			for (int iPass = 0; iPass < 10; iPass++)
			{
				Application.DoEvents();
				Thread.Sleep(20);
			}
			// The line break after the comma becomes a single space.
			Assert.Equal("48.858, 2.295", cbxLocations.Text);
		}

		[Fact]
		public void UnloadDisposesWindow()
		{
			Form oForm = OpenWindow();
			oExtension.OnBeforeUnload();
			Assert.True(oForm.IsDisposed);
		}

		[Fact]
		public void FewerFieldsResetTheRestAndFifthStaysInLast()
		{
			Travel(sParis);
			Travel("10 20");
			// "10 20" gives only two numbers, so accuracy and altitude go back to 0 even though
			// Paris set them before.
			Assert.Contains("\"accuracy\":0}", Request("GET", sJsonUrl).oResponse.sBody);
			Assert.Contains("Altitude=\"0\"", Request("GET", sXmlUrl).oResponse.sBody);
			Travel("1,2,3,4,5");
			// A fifth field is not dropped: it stays joined to the fourth, giving "4,5".
			Assert.Contains("Altitude=\"4,5\"", Request("GET", sXmlUrl).oResponse.sBody);
		}

		[Fact]
		public void SettingLocationClearsGeolocationCache()
		{
			const string sGeolocation = @"Software\Microsoft\Internet Explorer\Geolocation";
			// CacheRoot is created so that Travel can be seen removing it; the whole Geolocation
			// key is then deleted, so the next clear fails and is logged.
			Registry.CurrentUser.CreateSubKey(sGeolocation + @"\CacheRoot").Close();
			Travel(sParis);
			Assert.Null(Registry.CurrentUser.OpenSubKey(sGeolocation + @"\CacheRoot"));
			Registry.CurrentUser.DeleteSubKeyTree(sGeolocation);
			TextWriter oConsole = Console.Out;
			StringWriter oLog = new StringWriter();
			// Log writes to Console, so redirecting it captures the message; the finally block
			// restores the writer for later tests.
			Console.SetOut(oLog);
			try
			{
				Travel(sParis);
			}
			finally
			{
				Console.SetOut(oConsole);
			}
			Assert.Contains("Unable to clear IEGeoLoc cache", oLog.ToString());
		}
	}
}
