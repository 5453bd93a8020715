/*
 * Lets the user pick or type a location and hands it to the owning GoAnywhere through
 * SetOverrideLocation, which parses it and turns the override on or off. Load fills the combo box
 * with presets plus the last saved entry. Travel stores the typed text as that entry and applies
 * it, Disable passes null, and lblStatus shows the outcome.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Fiddler;

namespace AnyWhere
{
	public class frmSelectLocation : Form
	{
		private string strLocation = string.Empty;
		private IContainer components;
		private Button btnSave;
		private ComboBox cbxLocations;
		private Button btnDisable;
		private PictureBox pbGlobe;
		private Label lblStatus;
		private LinkLabel lnkFirefoxDemo;
		private LinkLabel lnkIETestDrive;
		GoAnywhere _myOwner;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.btnSave = new System.Windows.Forms.Button();
			this.cbxLocations = new System.Windows.Forms.ComboBox();
			this.btnDisable = new System.Windows.Forms.Button();
			this.pbGlobe = new System.Windows.Forms.PictureBox();
			this.lblStatus = new System.Windows.Forms.Label();
			this.lnkFirefoxDemo = new System.Windows.Forms.LinkLabel();
			this.lnkIETestDrive = new System.Windows.Forms.LinkLabel();
			((System.ComponentModel.ISupportInitialize)(this.pbGlobe)).BeginInit();
			this.SuspendLayout();
			//
			// btnSave
			//
			this.btnSave.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnSave.Location = new System.Drawing.Point(339, 47);
			this.btnSave.Name = "btnSave";
			this.btnSave.Size = new System.Drawing.Size(75, 29);
			this.btnSave.TabIndex = 0;
			this.btnSave.Text = "&Travel";
			this.btnSave.UseVisualStyleBackColor = true;
			this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
			//
			// cbxLocations
			//
			this.cbxLocations.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
			this.cbxLocations.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.Append;
			this.cbxLocations.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.ListItems;
			this.cbxLocations.FormattingEnabled = true;
			this.cbxLocations.Location = new System.Drawing.Point(74, 12);
			this.cbxLocations.Name = "cbxLocations";
			this.cbxLocations.Size = new System.Drawing.Size(340, 29);
			this.cbxLocations.TabIndex = 1;
			this.cbxLocations.KeyDown += new System.Windows.Forms.KeyEventHandler(this.cbxLocations_KeyDown);
			//
			// btnDisable
			//
			this.btnDisable.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnDisable.Location = new System.Drawing.Point(74, 47);
			this.btnDisable.Name = "btnDisable";
			this.btnDisable.Size = new System.Drawing.Size(75, 29);
			this.btnDisable.TabIndex = 2;
			this.btnDisable.Text = "&Disable";
			this.btnDisable.UseVisualStyleBackColor = true;
			this.btnDisable.Click += new System.EventHandler(this.btnDisable_Click);
			//
			// pbGlobe
			//
			this.pbGlobe.Image = global::AnyWhere.Properties.Resources.globe;
			this.pbGlobe.Location = new System.Drawing.Point(12, 12);
			this.pbGlobe.Name = "pbGlobe";
			this.pbGlobe.Size = new System.Drawing.Size(56, 50);
			this.pbGlobe.TabIndex = 3;
			this.pbGlobe.TabStop = false;
			this.pbGlobe.DoubleClick += new System.EventHandler(this.pbGlobe_DoubleClick);
			//
			// lblStatus
			//
			this.lblStatus.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
			this.lblStatus.Location = new System.Drawing.Point(155, 44);
			this.lblStatus.Name = "lblStatus";
			this.lblStatus.Size = new System.Drawing.Size(178, 41);
			this.lblStatus.TabIndex = 5;
			this.lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			//
			// lnkFirefoxDemo
			//
			this.lnkFirefoxDemo.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.lnkFirefoxDemo.AutoSize = true;
			this.lnkFirefoxDemo.Location = new System.Drawing.Point(311, 85);
			this.lnkFirefoxDemo.Name = "lnkFirefoxDemo";
			this.lnkFirefoxDemo.Size = new System.Drawing.Size(103, 21);
			this.lnkFirefoxDemo.TabIndex = 4;
			this.lnkFirefoxDemo.TabStop = true;
			this.lnkFirefoxDemo.Text = "Firefox Demo";
			this.lnkFirefoxDemo.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkFirefoxDemo_LinkClicked);
			//
			// lnkIETestDrive
			//
			this.lnkIETestDrive.AutoSize = true;
			this.lnkIETestDrive.Location = new System.Drawing.Point(70, 85);
			this.lnkIETestDrive.Name = "lnkIETestDrive";
			this.lnkIETestDrive.Size = new System.Drawing.Size(91, 21);
			this.lnkIETestDrive.TabIndex = 3;
			this.lnkIETestDrive.TabStop = true;
			this.lnkIETestDrive.Text = "IE TestDrive";
			this.lnkIETestDrive.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkIETestDrive_LinkClicked);
			//
			// frmSelectLocation
			//
			this.AcceptButton = this.btnSave;
			this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 21F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.btnDisable;
			this.ClientSize = new System.Drawing.Size(426, 114);
			this.Controls.Add(this.btnSave);
			this.Controls.Add(this.lnkIETestDrive);
			this.Controls.Add(this.lnkFirefoxDemo);
			this.Controls.Add(this.lblStatus);
			this.Controls.Add(this.pbGlobe);
			this.Controls.Add(this.btnDisable);
			this.Controls.Add(this.cbxLocations);
			this.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "frmSelectLocation";
			this.ShowIcon = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Select Location";
			this.Load += new System.EventHandler(this.frmSelectLocation_Load);
			((System.ComponentModel.ISupportInitialize)(this.pbGlobe)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		public frmSelectLocation(GoAnywhere oOwner)
		{
			_myOwner = oOwner;
			InitializeComponent();
			// This runs after InitializeComponent, so CenterScreen replaces the CenterParent set
			// there.
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
		}

		private void frmSelectLocation_Load(object sender, EventArgs e)
		{
			Utilities.SetCueText(cbxLocations, "Latitude, Longitude, Precision, Elevation");
			cbxLocations.Items.Add("Paris: 48.858, 2.295, 50, 100");
			cbxLocations.Items.Add("Egypt: 29.977, 31.133, 50, 100");
			cbxLocations.Items.Add("IE: 47.64705, -122.13281, 100, 40");
			cbxLocations.Items.Add("NYNY: 40.6894, -074.0447, 100, 100");
			cbxLocations.Items.Add("NYNV:  36.10189, -115.175, 100, 100");
			cbxLocations.Items.Add("D.C.: 38.88933, -77.03516, 100,100");
			cbxLocations.Items.Add("Rome: 41.89017, 12.49227, 40, 40");
			cbxLocations.Items.Add("Sydney: -33.85836, 151.21488, 40, 40");
			// The text that btnSave_Click saved is added back unless it equals a preset exactly;
			// Contains compares whole strings, so a preset typed with different spacing is added a
			// second time.
			string strUserHistory = FiddlerApplication.Prefs.GetStringPref("extensions.AnyWHERE.LastLocation", null);
			if (!string.IsNullOrEmpty(strUserHistory))
			{
				if (!cbxLocations.Items.Contains(strUserHistory))
				{
					cbxLocations.Items.Add(strUserHistory);
				}
			}
		}

		private void btnSave_Click(object sender, EventArgs e)
		{
			strLocation = cbxLocations.Text;
			FiddlerApplication.Prefs.SetStringPref("extensions.AnyWHERE.LastLocation", strLocation);
			// TrimAfter keeps what comes before the colon for the status, so the Paris preset
			// shows as "Paris"; text without a colon is shown whole.
			string sLocation = Fiddler.Utilities.TrimAfter(strLocation, ":");
			lblStatus.Text = "Location set to: " + sLocation;
			// The full text, label included, is passed on, and the owner strips the label itself.
			// A location that fails to parse leaves the override off, and the status says so.
			if (!_myOwner.SetOverrideLocation(strLocation)) lblStatus.Text = "Overrides disabled";
		}

		private void cbxLocations_KeyDown(object sender, KeyEventArgs e)
		{
			// Ctrl+V is handled here so that CRLF breaks in pasted text become spaces, which keeps
			// multi-line coordinates in one line for the owner's split.
			if (e.Control && e.KeyCode == Keys.V)
			{
				string strClip = Clipboard.GetText();
				strClip = strClip.Replace("\r\n", " ");
				cbxLocations.SelectedText = strClip;
				e.SuppressKeyPress = true; e.Handled = true;
			}
		}

		private void pbGlobe_DoubleClick(object sender, EventArgs e)
		{
			Fiddler.Utilities.LaunchHyperlink("http://www.visualpharm.com/");
		}

		private void btnDisable_Click(object sender, EventArgs e)
		{
			lblStatus.Text = "Overrides disabled";
			// Null turns the override off and clears the cached position in the owner.
			_myOwner.SetOverrideLocation(null);
		}

		private void lnkIETestDrive_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			Fiddler.Utilities.LaunchHyperlink("http://ie.microsoft.com/testdrive/html5/geolocation/default.html");
		}

		private void lnkFirefoxDemo_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			Fiddler.Utilities.RunExecutable("firefox.exe", "http://html5demos.com/geo");
		}
	}
}
