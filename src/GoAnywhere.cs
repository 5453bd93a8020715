using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Win32;
using Fiddler;

[assembly: Fiddler.RequiredVersion("2.4.0.0")]

namespace AnyWhere
{
	/// <summary>
	/// This is the main class for the AnyWhere extension, which enables travel to destinations anywhere (or at (least) nowhere).
	/// </summary>
	public class GoAnywhere : IAutoTamper2, IFiddlerExtension
	{
		frmSelectLocation oFrmLocation;

		internal bool bEnabled = false;
		private string _sLatitude;
		private string _sLongitude;
		private string _sAltitude;
		private string _sPrecision;

		public void AutoTamperRequestAfter(Fiddler.Session oSession)
		{
			// NO OP
		}

		/// <summary>
		/// This event is triggered for every request during each session.
		/// </summary>
		/// <param name="oSession">Current session</param>
		/// Fiddler executes this function before a session is sent to the server/remote endpoint
		public void AutoTamperRequestBefore(Fiddler.Session oSession)
		{
			// Ignore if disabled
			if (!bEnabled) { return; }

			// Detect if this session is a tunnel to inference.location.live.net and, 
			// if so,  mark that we should reply with a tunnel
			if (oSession.HTTPMethodIs("CONNECT") && oSession.HostnameIs("inference.location.live.net"))
			{
				// This flag makes the CONNECT get answered locally, so the HTTPS request that
				// follows can be seen and answered here.
				oSession.oFlags["x-replywithtunnel"] = "AnyWHERE said so";
				return;
			}

			// Detect requests for various Geolocation services and construct a response on the fly.
			if (oSession.fullUrl.Equals("https://www.google.com/loc/json", StringComparison.OrdinalIgnoreCase))
			{
				// Doubled braces are literal braces for String.Format. Only {0} to {2} are
				// placeholders.
				const string sFormattedLocJSON = "{{\"location\":{{\"latitude\":{0},\"longitude\":{1},\"accuracy\":{2}}},\"access_token\":\"ACCESS_TOKEN_PLACEHOLDER\"}}";
				string sJSON = String.Format(sFormattedLocJSON, _sLatitude, _sLongitude, _sPrecision);
				// The reply is built here and the real service is never contacted.
				oSession.utilCreateResponseAndBypassServer();
				oSession.utilSetResponseBody(sJSON);
				// A one-second lifetime keeps the client from reusing a faked answer after the
				// location changes.
				oSession.oResponse.headers["Cache-Control"] = "max-age=1;";
				oSession["ui-backcolor"] = "#99FFCC";
				return;
			}

			// Newer-style Windows Location XML API
			if (oSession.fullUrl.Equals("https://inference.location.live.net/inferenceservice/v21/Pox/GetLocationUsingFingerprint", StringComparison.OrdinalIgnoreCase))
			{
				oSession.utilCreateResponseAndBypassServer();
				// {3} carries the altitude, which only this XML format reports.
				const string sFormattedLocXML = "<?xml version=\"1.0\" encoding=\"utf-8\"?><GetLocationUsingFingerprintResponse xmlns=\"http://inference.location.live.com\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><GetLocationUsingFingerprintResult><ResponseStatus>Success</ResponseStatus><LocationResult><ResolverStatus Status=\"Success\" Source=\"IP\"/><ResolvedPosition Latitude=\"{0}\" Longitude=\"{1}\" Altitude=\"{3}\"/><RadialUncertainty>{2}</RadialUncertainty><TileResult/><TrackingId>a12c1545-a831-4630-829a-d12fb585578f</TrackingId></LocationResult><ExtendedV21Result CrowdSourcingLevel=\"Medium\" ServerUtcTime=\"2011-04-08T16:30:13.8141943Z\"/></GetLocationUsingFingerprintResult></GetLocationUsingFingerprintResponse>";
				string sXml = String.Format(sFormattedLocXML, _sLatitude, _sLongitude, _sPrecision, _sAltitude);
				oSession.utilSetResponseBody(sXml);
				oSession.oResponse.headers["Content-Type"] = "application/xml; charset=utf-8";
				oSession["ui-backcolor"] = "#99FFCC";
				return;
			}
		}

		public void OnPeekAtResponseHeaders(Fiddler.Session oSession)
		{
		}

		public void AutoTamperResponseBefore(Fiddler.Session oSession)
		{
			// NO-OP
		}

		public void AutoTamperResponseAfter(Fiddler.Session oSession)
		{
			// NO-OP
		}

		public void OnBeforeReturningError(Fiddler.Session oSession)
		{
			// NO-OP
		}

		/// <summary>
		/// Objects anchored off the toolstrip menu
		/// </summary>
		System.Windows.Forms.MenuItem mnuTravel;
		System.Windows.Forms.MenuItem miLookup;
		System.Windows.Forms.MenuItem miSetLocation;

		/// <summary>
		/// Called by Fiddler to allow extensions to create their UI and add their menu items.
		/// </summary>
		public void OnLoad()
		{
			// Create an entry in the Tools menu to organize our items
			mnuTravel = new MenuItem();
			miLookup = new MenuItem("&Find Places");
			miSetLocation = new MenuItem("&Set Location...");

			mnuTravel.Text = "Any&WHERE";
			mnuTravel.MenuItems.AddRange(new MenuItem[] {
                miSetLocation,
                new MenuItem("-"),
                miLookup
            });
			miSetLocation.Click += new EventHandler(miSetLocation_Click);
			miLookup.Click += new EventHandler(miLookup_Click);

			FiddlerApplication.UI.Menu.MenuItems.Add(mnuTravel);
		}

		public void OnBeforeUnload()
		{
			// Clears the cached position so a faked location does not outlive the plug-in.
			if (bEnabled) ClearIEGeoLocCache();
			if (oFrmLocation != null) { oFrmLocation.Dispose(); }
		}


		private void miLookup_Click(object sender, EventArgs e)
		{
			Utilities.LaunchHyperlink("http://geo-lookup.example/geo/loc.htm");
		}

		private void miSetLocation_Click(object sender, EventArgs e)
		{
			// One window is reused. A new one is made only when none exists or the last one has
			// been disposed.
			if ((oFrmLocation == null) || (oFrmLocation.IsDisposed))
			{
				oFrmLocation = new frmSelectLocation(this);
			}

			if (!oFrmLocation.Visible)
			{
				oFrmLocation.Show(FiddlerApplication.UI);
			}
			else
			{
				oFrmLocation.BringToFront();
			}
		}

		/// <summary>
		/// Null or empty disables the override and returns true. Otherwise the label before the
		/// colon is dropped, and at least two numbers are needed.
		/// </summary>
		internal bool SetOverrideLocation(string sLocation)
		{
			if (string.IsNullOrEmpty(sLocation))
			{
				bEnabled = false;
				ClearIEGeoLocCache();
				FiddlerApplication.Log.LogString("/[AnyWhere] Location override is now disabled");
				return true;
			}

			// The override stays off until the numbers are read, so a location that fails to
			// parse does not fake 0,0.
			bEnabled = false;
			// Resets every field so values from an earlier location do not carry over when fewer
			// fields are given.
			_sLatitude = "0"; _sLongitude = "0"; _sAltitude = "0"; _sPrecision = "0";

			sLocation = Utilities.TrimBefore(sLocation, ":");

			// With a limit of 4, anything past the fourth field stays in the last piece.
			// "1,2,3,4,5" gives a last piece of "4,5".
			string[] oPieces = sLocation.Split(new char[] { ' ', '\t', ',' }, 4, StringSplitOptions.RemoveEmptyEntries);

			if (oPieces.Length > 1)
			{
				_sLatitude = oPieces[0]; _sLongitude = oPieces[1];
				if (oPieces.Length > 2) _sPrecision = oPieces[2];
				if (oPieces.Length > 3) _sAltitude = oPieces[3];
				ClearIEGeoLocCache();
				FiddlerApplication.Log.LogFormat("/[AnyWhere] Location override is now enabled; set to {0}", sLocation);
				bEnabled = true;
				return true;
			}

			// With only one number or none, the override is left off, the cached position is
			// cleared as on disable, and the method returns false.
			ClearIEGeoLocCache();
			return false;
		}

		private void ClearIEGeoLocCache()
		{
			// Any failure here, including a missing key, is logged and never thrown to the caller.
			try
			{
				RegistryKey oKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Internet Explorer\Geolocation", true);
				// The subtree is deleted only when the key has subkeys.
				if (oKey.SubKeyCount > 0)
				{
					oKey.DeleteSubKeyTree("CacheRoot");
				}
				oKey.Close();
			}
			catch (Exception eX)
			{
				FiddlerApplication.Log.LogFormat("![AnyWhere] Unable to clear IEGeoLoc cache: {0}", eX.Message);
			}
		}
	}
}
