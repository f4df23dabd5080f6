/*
 * Shows an options dialog that edits values held by Settings.Instance. On load, FormShow copies
 * each stored value into its control while dirty tracking is suppressed, then shows the first
 * listed page. Check boxes and the delay box call SetDirty when they change. Radio handlers both
 * mark the form dirty and record the checked button's digit in one of three int fields. The OK
 * button copies all controls and fields back through ApplyChanges. The owner-drawn list on the
 * left switches pages through SetActivePage, and the Account page offers sign-out through
 * AppState.LogOut.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GalsaLia.EmailManager.Common;
using GalsaLia.EmailManager.Common.Enums;

namespace GalsaLia.EmailManager.Views
{
	/// <summary>
	/// Options dialog whose pages are panels moved between hidden tab pages and panelBase. Changes
	/// reach Settings only on OK, and only when something has marked the form dirty.
	/// </summary>
	internal class TfOptions : Form
	{
		/// <summary>
		/// Becomes true only at the end of FormShow, so the three radio handlers ignore every
		/// change made before then, including those made while loading.
		/// </summary>
		private bool isInitialized;
		/// <summary>
		/// Set only by SetDirty and read only by btnOk_Click; nothing clears it again while the
		/// form lives.
		/// </summary>
		private bool bDirty;
		private bool bDontDirty;
		/// <summary>
		/// These three hold the digit suffix of the checked radio in each group, for example 3 for
		/// rgDeleting3, and ApplyChanges writes them to Settings.
		/// </summary>
		private int rgDeletingSetting;
		private int rgSendingSetting;
		private int rgSendMethodSetting;
		
		// Visual Designer requires the following fields:
		private System.ComponentModel.IContainer components;
		private TabControl tabControl;
		private System.Windows.Forms.ListBox SettingsList;
		private TabPage tabPageGeneral;
		private TabPage tabPageAccount;
		private Panel atsGeneral;
		private CheckBox cOfflinePrompt;
		private GroupBox rgDeleting;
		private RadioButton rgDeleting2;
		private RadioButton rgDeleting0;
		private GroupBox rgSending;
		private RadioButton rgSending2;
		private RadioButton rgSending0;
		private Panel atsAccount;
		private TabPage tabPageSupport;
		private Panel atsSupport;
		private Label Label1;
		private CheckBox cMDaemon;
		private CheckBox cDialog;
		private CheckBox cInspector;
		private CheckBox cDisableEM;
		private GroupBox rgSendMethod;
		private RadioButton rgSendMethod1;
		private RadioButton rgSendMethod0;
		private Panel panel1;
		private Button btnCancel;
		private Button btnOk;
		private NumericUpDown MDaemonDelay;
		private Panel panelBase;
		private RadioButton rgDeleting3;
		private RadioButton rgSending3;
		private System.Windows.Forms.Panel panel2;
		private CheckBox ScanSentEmailCheckbox;
		private GroupBox gbManageAccount;
		private Label lblDramevexUsername;
		private Button btnSignOut;
		
		#region Windows Forms
		
		public TfOptions()
		{
			// Required for Windows Form Designer support
			InitializeComponent();
			
			// Pages are listed in enum order, and the first listed one is shown on load. Account
			// is listed only while a user name is known.
			foreach (TfOptionsPage page in Enum.GetValues(typeof(TfOptionsPage)))
			{
				if (!String.IsNullOrEmpty(AppState.DramevexUserName) || page != TfOptionsPage.Account)
				{
					SettingsList.Items.Add(page);
				}
			}
		}
		#endregion
		
		/// <summary>
		/// The tab control stays hidden, so a page is shown by making panelBase its parent, and the
		/// others are hidden by returning them to their tab pages. Support falls back to Account
		/// when the code check fails.
		/// </summary>
		private void SetActivePage(TfOptionsPage page)
		{
			// Only Support recurses and it always targets Account, so this call goes at most one
			// level deep.
			if (page == TfOptionsPage.Support && !CheckSupportCode())
			{
				SetActivePage(TfOptionsPage.Account);
				return;
			}
			
			// Each case sets the parents of all three panels, so after any handled call exactly
			// one panel sits on panelBase; a value with no case leaves every parent as it was.
			switch (page)
			{
				case TfOptionsPage.Account:
					atsAccount.Parent = panelBase;
					atsGeneral.Parent = tabPageGeneral;
					atsSupport.Parent = tabPageSupport;
					break;
				case TfOptionsPage.General:
					atsAccount.Parent = tabPageAccount;
					atsGeneral.Parent = panelBase;
					atsSupport.Parent = tabPageSupport;
					break;
				case TfOptionsPage.Support:
					atsAccount.Parent = tabPageAccount;
					atsGeneral.Parent = tabPageGeneral;
					atsSupport.Parent = panelBase;
					break;
			}
		}
		
		/// <summary>
		/// Radio groups are written from the recorded int fields rather than read from the
		/// controls, so those fields must be current before this runs.
		/// </summary>
		private void ApplyChanges()
		{
			Settings.Instance.Send = rgSendingSetting;
			Settings.Instance.Delete = rgDeletingSetting;
			Settings.Instance.OfflinePrompt = cOfflinePrompt.Checked;
			Settings.Instance.SendMethod = rgSendMethodSetting;
			Settings.Instance.Disable = cDisableEM.Checked;
			Settings.Instance.DisableInspec = cInspector.Checked;
			Settings.Instance.OldDialog = cDialog.Checked;
			Settings.Instance.Daemon = cMDaemon.Checked;
			Settings.Instance.DaemonDelay = (int)MDaemonDelay.Value;
			Settings.Instance.ScanSentEmailFromExternalDevice = ScanSentEmailCheckbox.Checked;
		}
		
		/// <summary>
		/// btnOk carries DialogResult.OK, so the form closes with OK whether or not anything was
		/// applied; Cancel closes through its own DialogResult and never calls ApplyChanges.
		/// </summary>
		void btnOk_Click(object sender, EventArgs e)
		{
			if (bDirty) {
				// Remember the apply procedure is processed here
				ApplyChanges();
			}
			Close();
		}
		
		/// <summary>
		/// The label and the delay box follow this check box here and again in FormShow, so they
		/// stay in step when settings are loaded and when edited.
		/// </summary>
		void cMDaemonClick(object sender, EventArgs e)
		{
			Label1.Enabled = cMDaemon.Checked;
			MDaemonDelay.Enabled = cMDaemon.Checked;
			SetDirty();
		}
		
		/// <summary>
		/// Also handles MDaemonDelay.ValueChanged and the cDisableEM, cInspector and cDialog check
		/// boxes, so any change of these marks the form dirty.
		/// </summary>
		void cOfflinePromptClick(object sender, EventArgs e)
		{
			SetDirty();
		}
		
		void FormShow(object sender, EventArgs e)
		{
			// Setting the index raises SelectedIndexChanged, which calls SettingsListClick and so
			// SetActivePage before any values are loaded.
			SettingsList.SelectedIndex = 0;
			// Suppresses dirtying while controls are loaded from Settings. isInitialized is still
			// false here, so the radio handlers also return early.
			bDontDirty = true;
			
			// Each stored value must match a radio name suffix (0, 2 or 3 here; 0 or 1 for send
			// method), otherwise the name lookup yields null and the cast throws.
			rgDeletingSetting = Settings.Instance.Delete;
			((RadioButton)rgDeleting.Controls["rgDeleting" + rgDeletingSetting.ToString()]).Checked = true;
			
			rgSendingSetting = Settings.Instance.Send;
			((RadioButton)rgSending.Controls["rgSending" + rgSendingSetting.ToString()]).Checked = true;
			
			cOfflinePrompt.Checked = Settings.Instance.OfflinePrompt;
			
			rgSendMethodSetting = Settings.Instance.SendMethod;
			((RadioButton)rgSendMethod.Controls["rgSendMethod" + rgSendMethodSetting.ToString()]).Checked = true;
			
			cDisableEM.Checked = Settings.Instance.Disable;
			cInspector.Checked = Settings.Instance.DisableInspec;
			cDialog.Checked = Settings.Instance.OldDialog;
			cMDaemon.Checked = Settings.Instance.Daemon;
			Label1.Enabled = cMDaemon.Checked;
			MDaemonDelay.Enabled = cMDaemon.Checked;
			// The stored delay must lie within 0 to 5000, or setting Value throws
			// ArgumentOutOfRangeException.
			MDaemonDelay.Value = Settings.Instance.DaemonDelay;
			ScanSentEmailCheckbox.Checked = Settings.Instance.ScanSentEmailFromExternalDevice;
			// The text is appended to the designer text "Logged in as: ", so a user name "ann"
			// yields "Logged in as: ann".
			lblDramevexUsername.Text += AppState.DramevexUserName;
			
			// Check box handlers that fired during loading reached SetDirty while suppression was
			// on, so bDirty is still false when loading ends.
			bDontDirty = false;
			// Items[0] is the item selected above, so this shows the same page again after
			// loading.
			SetActivePage((TfOptionsPage)SettingsList.Items[0]);
			isInitialized = true;
		}
		
		void SettingsListClick(object sender, EventArgs e)
		{
			// This handler is wired to SelectedIndexChanged, so keyboard moves in the list switch
			// pages just as clicks do.
			SetActivePage((TfOptionsPage)SettingsList.SelectedItem);
		}
		
		void rgSendingClick(object sender, EventArgs e)
		{
			if (!isInitialized)
			{
				return;
			}
			RadioButton radRadio = sender as RadioButton;
			// CheckedChanged fires for the radio being cleared as well, so only the newly checked
			// one is handled.
			if (!radRadio.Checked)
			{
				return;
			}

			if (!bDontDirty)
			{
				// Only the "never prompt" choice goes through the support code check; every other
				// sending choice marks the form dirty directly.
				if (radRadio.Name == "rgSending2")
				{
					if (CheckSupportCode())
					{
						SetDirty();
					}
					else
					{
						rgDeleting0.Checked = true;
					}
				}
				else
				{
					SetDirty();
				}
			}
			
			// The setting is the last character of the name, e.g. "rgSending3" gives 3, so a
			// suffix can be only one digit.
			rgSendingSetting = Convert.ToInt32(radRadio.Name.Substring(radRadio.Name.Length - 1, 1));
		}
		
		void rgSendMethodClick(object sender, EventArgs e)
		{
			if (!isInitialized)
			{
				return;
			}
			RadioButton radRadio = sender as RadioButton;
			if (!radRadio.Checked)
			{
				return;
			}

			// SetDirty checks bDontDirty itself, so both branches mark the form dirty only when
			// suppression is off.
			if (radRadio.Name == "rgSendMethod1")
			{
				if (!bDontDirty)
				{
					SetDirty();
				}
			}
			else
			{
				SetDirty();
			}
			
			// For example, "rgSendMethod1" ends in '1', which gives a send method of 1.
			rgSendMethodSetting = Convert.ToInt32(radRadio.Name.Substring(radRadio.Name.Length - 1, 1));
		}
		
		void rgDeletingClick(object sender, EventArgs e)
		{
			if (!isInitialized)
			{
				return;
			}
			RadioButton radRadio = sender as RadioButton;
			if (!radRadio.Checked)
			{
				return;
			}

			// Every deleting choice marks the form dirty, with no support code check.
			SetDirty();
			rgDeletingSetting = Convert.ToInt32(radRadio.Name.Substring(radRadio.Name.Length - 1, 1));
		}
		
		private void SetDirty()
		{
			// A radio change made while suppression is on ends suppression without marking the
			// form dirty.
			if (!bDontDirty) {
				// One real change is enough for OK to write every value, including values that
				// were left unchanged.
				bDirty = true;
			} else if (bDontDirty && this.ActiveControl is RadioButton) {
				bDontDirty = false;
			}
		}
		
		/// <summary>
		/// Checks whether support code can be unlocked and unlocks it if successful.
		/// </summary>
		/// <returns>True if support options are unlocked.</returns>
		private bool CheckSupportCode()
		{
			return true;
		}
		
		/// <summary>
		/// Cleans up resources.
		/// </summary>
		/// <param name="disposing">True to dispose managed resources also.</param>
		protected override void Dispose(bool disposing)
		{
			// The child controls are not disposed here; base.Dispose disposes them as part of the
			// form's control tree.
			if (disposing && components != null) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		
		/// <summary>
		/// Initializes the Form's controls.
		/// </summary>
		private void InitializeComponent()
		{
			this.SettingsList = new System.Windows.Forms.ListBox();
			this.tabControl = new System.Windows.Forms.TabControl();
			this.tabPageAccount = new System.Windows.Forms.TabPage();
			this.atsAccount = new System.Windows.Forms.Panel();
			this.gbManageAccount = new System.Windows.Forms.GroupBox();
			this.btnSignOut = new System.Windows.Forms.Button();
			this.lblDramevexUsername = new System.Windows.Forms.Label();
			this.tabPageGeneral = new System.Windows.Forms.TabPage();
			this.atsGeneral = new System.Windows.Forms.Panel();
			this.ScanSentEmailCheckbox = new System.Windows.Forms.CheckBox();
			this.cOfflinePrompt = new System.Windows.Forms.CheckBox();
			this.rgDeleting = new System.Windows.Forms.GroupBox();
			this.rgDeleting3 = new System.Windows.Forms.RadioButton();
			this.rgDeleting2 = new System.Windows.Forms.RadioButton();
			this.rgDeleting0 = new System.Windows.Forms.RadioButton();
			this.rgSending = new System.Windows.Forms.GroupBox();
			this.rgSending3 = new System.Windows.Forms.RadioButton();
			this.rgSending2 = new System.Windows.Forms.RadioButton();
			this.rgSending0 = new System.Windows.Forms.RadioButton();
			this.tabPageSupport = new System.Windows.Forms.TabPage();
			this.atsSupport = new System.Windows.Forms.Panel();
			this.MDaemonDelay = new System.Windows.Forms.NumericUpDown();
			this.Label1 = new System.Windows.Forms.Label();
			this.cMDaemon = new System.Windows.Forms.CheckBox();
			this.cDialog = new System.Windows.Forms.CheckBox();
			this.cInspector = new System.Windows.Forms.CheckBox();
			this.cDisableEM = new System.Windows.Forms.CheckBox();
			this.rgSendMethod = new System.Windows.Forms.GroupBox();
			this.rgSendMethod1 = new System.Windows.Forms.RadioButton();
			this.rgSendMethod0 = new System.Windows.Forms.RadioButton();
			this.panel1 = new System.Windows.Forms.Panel();
			this.btnCancel = new System.Windows.Forms.Button();
			this.btnOk = new System.Windows.Forms.Button();
			this.panelBase = new System.Windows.Forms.Panel();
			this.panel2 = new System.Windows.Forms.Panel();
			this.tabControl.SuspendLayout();
			this.tabPageAccount.SuspendLayout();
			this.atsAccount.SuspendLayout();
			this.gbManageAccount.SuspendLayout();
			this.tabPageGeneral.SuspendLayout();
			this.atsGeneral.SuspendLayout();
			this.rgDeleting.SuspendLayout();
			this.rgSending.SuspendLayout();
			this.tabPageSupport.SuspendLayout();
			this.atsSupport.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.MDaemonDelay)).BeginInit();
			this.rgSendMethod.SuspendLayout();
			this.panel1.SuspendLayout();
			this.panelBase.SuspendLayout();
			this.SuspendLayout();
			// 
			// SettingsList
			// 
			this.SettingsList.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.SettingsList.Dock = System.Windows.Forms.DockStyle.Left;
			this.SettingsList.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
			this.SettingsList.FormattingEnabled = true;
			this.SettingsList.ItemHeight = 30;
			this.SettingsList.Location = new System.Drawing.Point(0, 0);
			this.SettingsList.Margin = new System.Windows.Forms.Padding(0);
			this.SettingsList.Name = "SettingsList";
			this.SettingsList.Size = new System.Drawing.Size(120, 512);
			this.SettingsList.TabIndex = 2;
			this.SettingsList.DrawItem += new System.Windows.Forms.DrawItemEventHandler(this.SettingsList_DrawItem);
			this.SettingsList.SelectedIndexChanged += new System.EventHandler(this.SettingsListClick);
			// 
			// tabControl
			// 
			this.tabControl.Controls.Add(this.tabPageAccount);
			this.tabControl.Controls.Add(this.tabPageGeneral);
			this.tabControl.Controls.Add(this.tabPageSupport);
			this.tabControl.Location = new System.Drawing.Point(53, 30);
			this.tabControl.Name = "tabControl";
			this.tabControl.SelectedIndex = 0;
			this.tabControl.Size = new System.Drawing.Size(324, 386);
			this.tabControl.TabIndex = 3;
			this.tabControl.Visible = false;
			// 
			// tabPageAccount
			// 
			this.tabPageAccount.Controls.Add(this.atsAccount);
			this.tabPageAccount.Location = new System.Drawing.Point(4, 22);
			this.tabPageAccount.Name = "tabPageAccount";
			this.tabPageAccount.Padding = new System.Windows.Forms.Padding(6, 4, 3, 3);
			this.tabPageAccount.Size = new System.Drawing.Size(316, 360);
			this.tabPageAccount.TabIndex = 0;
			this.tabPageAccount.Text = "tabPageAccount";
			this.tabPageAccount.UseVisualStyleBackColor = true;
			// 
			// atsAccount
			// 
			this.atsAccount.BackColor = System.Drawing.SystemColors.ButtonFace;
			this.atsAccount.Controls.Add(this.gbManageAccount);
			this.atsAccount.Dock = System.Windows.Forms.DockStyle.Fill;
			this.atsAccount.Location = new System.Drawing.Point(6, 4);
			this.atsAccount.Name = "atsAccount";
			this.atsAccount.Size = new System.Drawing.Size(307, 353);
			this.atsAccount.TabIndex = 0;
			// 
			// gbManageAccount
			// 
			this.gbManageAccount.Controls.Add(this.btnSignOut);
			this.gbManageAccount.Controls.Add(this.lblDramevexUsername);
			this.gbManageAccount.Dock = System.Windows.Forms.DockStyle.Top;
			this.gbManageAccount.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this.gbManageAccount.Location = new System.Drawing.Point(0, 0);
			this.gbManageAccount.Margin = new System.Windows.Forms.Padding(6, 6, 3, 3);
			this.gbManageAccount.Name = "gbManageAccount";
			this.gbManageAccount.Size = new System.Drawing.Size(307, 73);
			this.gbManageAccount.TabIndex = 1;
			this.gbManageAccount.TabStop = false;
			this.gbManageAccount.Text = "  Manage Account";
			// 
			// btnSignOut
			// 
			this.btnSignOut.Location = new System.Drawing.Point(6, 41);
			this.btnSignOut.Name = "btnSignOut";
			this.btnSignOut.Size = new System.Drawing.Size(75, 23);
			this.btnSignOut.TabIndex = 1;
			this.btnSignOut.Text = "Sign Out";
			this.btnSignOut.UseVisualStyleBackColor = true;
			this.btnSignOut.Click += new System.EventHandler(this.btnSignOut_Click);
			// 
			// lblDramevexUsername
			// 
			this.lblDramevexUsername.AutoSize = true;
			this.lblDramevexUsername.Location = new System.Drawing.Point(6, 18);
			this.lblDramevexUsername.Name = "lblDramevexUsername";
			this.lblDramevexUsername.Size = new System.Drawing.Size(79, 13);
			this.lblDramevexUsername.TabIndex = 0;
			this.lblDramevexUsername.Text = "Logged in as: ";
			// 
			// tabPageGeneral
			// 
			this.tabPageGeneral.Controls.Add(this.atsGeneral);
			this.tabPageGeneral.Location = new System.Drawing.Point(4, 22);
			this.tabPageGeneral.Name = "tabPageGeneral";
			this.tabPageGeneral.Padding = new System.Windows.Forms.Padding(6, 4, 3, 3);
			this.tabPageGeneral.Size = new System.Drawing.Size(316, 360);
			this.tabPageGeneral.TabIndex = 0;
			this.tabPageGeneral.Text = "tabPageGeneral";
			this.tabPageGeneral.UseVisualStyleBackColor = true;
			// 
			// atsGeneral
			// 
			this.atsGeneral.BackColor = System.Drawing.SystemColors.ButtonFace;
			this.atsGeneral.Controls.Add(this.ScanSentEmailCheckbox);
			this.atsGeneral.Controls.Add(this.cOfflinePrompt);
			this.atsGeneral.Controls.Add(this.rgDeleting);
			this.atsGeneral.Controls.Add(this.rgSending);
			this.atsGeneral.Dock = System.Windows.Forms.DockStyle.Fill;
			this.atsGeneral.Location = new System.Drawing.Point(6, 4);
			this.atsGeneral.Name = "atsGeneral";
			this.atsGeneral.Size = new System.Drawing.Size(307, 353);
			this.atsGeneral.TabIndex = 2;
			this.atsGeneral.Paint += new System.Windows.Forms.PaintEventHandler(this.atsGeneral_Paint);
			// 
			// ScanSentEmailCheckbox
			// 
			this.ScanSentEmailCheckbox.AutoSize = true;
			this.ScanSentEmailCheckbox.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this.ScanSentEmailCheckbox.Location = new System.Drawing.Point(6, 244);
			this.ScanSentEmailCheckbox.Name = "ScanSentEmailCheckbox";
			this.ScanSentEmailCheckbox.Size = new System.Drawing.Size(257, 17);
			this.ScanSentEmailCheckbox.TabIndex = 0;
			this.ScanSentEmailCheckbox.Text = "Prompt on email sent from an external device";
			this.ScanSentEmailCheckbox.UseVisualStyleBackColor = true;
			this.ScanSentEmailCheckbox.CheckedChanged += new System.EventHandler(this.ScanSentEmailCheckbox_CheckedChanged);
			// 
			// cOfflinePrompt
			// 
			this.cOfflinePrompt.AutoSize = true;
			this.cOfflinePrompt.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this.cOfflinePrompt.Location = new System.Drawing.Point(6, 267);
			this.cOfflinePrompt.Name = "cOfflinePrompt";
			this.cOfflinePrompt.Size = new System.Drawing.Size(260, 17);
			this.cOfflinePrompt.TabIndex = 1;
			this.cOfflinePrompt.Text = "Prompt for Title and Description when offline";
			this.cOfflinePrompt.UseVisualStyleBackColor = true;
			this.cOfflinePrompt.CheckedChanged += new System.EventHandler(this.cOfflinePromptClick);
			// 
			// rgDeleting
			// 
			this.rgDeleting.Controls.Add(this.rgDeleting3);
			this.rgDeleting.Controls.Add(this.rgDeleting2);
			this.rgDeleting.Controls.Add(this.rgDeleting0);
			this.rgDeleting.Dock = System.Windows.Forms.DockStyle.Top;
			this.rgDeleting.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this.rgDeleting.Location = new System.Drawing.Point(0, 118);
			this.rgDeleting.Margin = new System.Windows.Forms.Padding(6, 6, 3, 3);
			this.rgDeleting.Name = "rgDeleting";
			this.rgDeleting.Size = new System.Drawing.Size(307, 120);
			this.rgDeleting.TabIndex = 1;
			this.rgDeleting.TabStop = false;
			this.rgDeleting.Text = "  Deleting Emails  ";
			// 
			// rgDeleting3
			// 
			this.rgDeleting3.AutoSize = true;
			this.rgDeleting3.Location = new System.Drawing.Point(6, 69);
			this.rgDeleting3.Name = "rgDeleting3";
			this.rgDeleting3.Size = new System.Drawing.Size(176, 17);
			this.rgDeleting3.TabIndex = 2;
			this.rgDeleting3.Text = "Disable when deleting emails";
			this.rgDeleting3.UseVisualStyleBackColor = true;
			this.rgDeleting3.CheckedChanged += new System.EventHandler(this.rgDeletingClick);
			// 
			// rgDeleting2
			// 
			this.rgDeleting2.AutoSize = true;
			this.rgDeleting2.Location = new System.Drawing.Point(6, 45);
			this.rgDeleting2.Name = "rgDeleting2";
			this.rgDeleting2.Size = new System.Drawing.Size(309, 17);
			this.rgDeleting2.TabIndex = 1;
			this.rgDeleting2.Text = "Never Prompt on deletion of Emails (not recommended)";
			this.rgDeleting2.UseVisualStyleBackColor = true;
			this.rgDeleting2.CheckedChanged += new System.EventHandler(this.rgDeletingClick);
			// 
			// rgDeleting0
			// 
			this.rgDeleting0.AutoSize = true;
			this.rgDeleting0.Checked = true;
			this.rgDeleting0.Location = new System.Drawing.Point(6, 21);
			this.rgDeleting0.Name = "rgDeleting0";
			this.rgDeleting0.Size = new System.Drawing.Size(294, 17);
			this.rgDeleting0.TabIndex = 0;
			this.rgDeleting0.TabStop = true;
			this.rgDeleting0.Text = "Always Prompt on deletion of Emails (recommended)";
			this.rgDeleting0.UseVisualStyleBackColor = true;
			this.rgDeleting0.CheckedChanged += new System.EventHandler(this.rgDeletingClick);
			// 
			// rgSending
			// 
			this.rgSending.Controls.Add(this.rgSending3);
			this.rgSending.Controls.Add(this.rgSending2);
			this.rgSending.Controls.Add(this.rgSending0);
			this.rgSending.Dock = System.Windows.Forms.DockStyle.Top;
			this.rgSending.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this.rgSending.Location = new System.Drawing.Point(0, 0);
			this.rgSending.Margin = new System.Windows.Forms.Padding(6, 6, 3, 3);
			this.rgSending.Name = "rgSending";
			this.rgSending.Size = new System.Drawing.Size(307, 118);
			this.rgSending.TabIndex = 0;
			this.rgSending.TabStop = false;
			this.rgSending.Text = "  Sending Emails  ";
			// 
			// rgSending3
			// 
			this.rgSending3.AutoSize = true;
			this.rgSending3.Location = new System.Drawing.Point(6, 70);
			this.rgSending3.Name = "rgSending3";
			this.rgSending3.Size = new System.Drawing.Size(175, 17);
			this.rgSending3.TabIndex = 2;
			this.rgSending3.Text = "Disable when sending emails";
			this.rgSending3.UseVisualStyleBackColor = true;
			this.rgSending3.CheckedChanged += new System.EventHandler(this.rgSendingClick);
			// 
			// rgSending2
			// 
			this.rgSending2.AutoSize = true;
			this.rgSending2.Location = new System.Drawing.Point(6, 46);
			this.rgSending2.Name = "rgSending2";
			this.rgSending2.Size = new System.Drawing.Size(308, 17);
			this.rgSending2.TabIndex = 1;
			this.rgSending2.Text = "Never Prompt on sending of Emails (not recommended)";
			this.rgSending2.UseVisualStyleBackColor = true;
			this.rgSending2.CheckedChanged += new System.EventHandler(this.rgSendingClick);
			// 
			// rgSending0
			// 
			this.rgSending0.AutoSize = true;
			this.rgSending0.Checked = true;
			this.rgSending0.Location = new System.Drawing.Point(6, 22);
			this.rgSending0.Name = "rgSending0";
			this.rgSending0.Size = new System.Drawing.Size(293, 17);
			this.rgSending0.TabIndex = 0;
			this.rgSending0.TabStop = true;
			this.rgSending0.Text = "Always Prompt unless Ctrl is pressed (recommended)";
			this.rgSending0.UseVisualStyleBackColor = true;
			this.rgSending0.CheckedChanged += new System.EventHandler(this.rgSendingClick);
			// 
			// tabPageSupport
			// 
			this.tabPageSupport.BackColor = System.Drawing.SystemColors.ButtonFace;
			this.tabPageSupport.Controls.Add(this.atsSupport);
			this.tabPageSupport.Location = new System.Drawing.Point(4, 22);
			this.tabPageSupport.Name = "tabPageSupport";
			this.tabPageSupport.Padding = new System.Windows.Forms.Padding(6, 4, 3, 3);
			this.tabPageSupport.Size = new System.Drawing.Size(316, 360);
			this.tabPageSupport.TabIndex = 1;
			this.tabPageSupport.Text = "tabPageSupport";
			// 
			// atsSupport
			// 
			this.atsSupport.Controls.Add(this.MDaemonDelay);
			this.atsSupport.Controls.Add(this.Label1);
			this.atsSupport.Controls.Add(this.cMDaemon);
			this.atsSupport.Controls.Add(this.cDialog);
			this.atsSupport.Controls.Add(this.cInspector);
			this.atsSupport.Controls.Add(this.cDisableEM);
			this.atsSupport.Controls.Add(this.rgSendMethod);
			this.atsSupport.Dock = System.Windows.Forms.DockStyle.Fill;
			this.atsSupport.Location = new System.Drawing.Point(6, 4);
			this.atsSupport.Name = "atsSupport";
			this.atsSupport.Size = new System.Drawing.Size(307, 353);
			this.atsSupport.TabIndex = 3;
			// 
			// MDaemonDelay
			// 
			this.MDaemonDelay.Font = new System.Drawing.Font("Segoe UI", 8.25F);
			this.MDaemonDelay.Increment = new decimal(new int[] {
            100,
            0,
            0,
            0});
			this.MDaemonDelay.Location = new System.Drawing.Point(137, 174);
			this.MDaemonDelay.Maximum = new decimal(new int[] {
            5000,
            0,
            0,
            0});
			this.MDaemonDelay.Name = "MDaemonDelay";
			this.MDaemonDelay.Size = new System.Drawing.Size(61, 22);
			this.MDaemonDelay.TabIndex = 5;
			this.MDaemonDelay.Value = new decimal(new int[] {
            1500,
            0,
            0,
            0});
			this.MDaemonDelay.ValueChanged += new System.EventHandler(this.cOfflinePromptClick);
			// 
			// Label1
			// 
			this.Label1.AutoSize = true;
			this.Label1.Font = new System.Drawing.Font("Segoe UI", 8.25F);
			this.Label1.Location = new System.Drawing.Point(3, 176);
			this.Label1.Name = "Label1";
			this.Label1.Size = new System.Drawing.Size(128, 13);
			this.Label1.TabIndex = 6;
			this.Label1.Text = "MDaemon Switch Delay";
			// 
			// cMDaemon
			// 
			this.cMDaemon.AutoSize = true;
			this.cMDaemon.Font = new System.Drawing.Font("Segoe UI", 8.25F);
			this.cMDaemon.Location = new System.Drawing.Point(6, 144);
			this.cMDaemon.Name = "cMDaemon";
			this.cMDaemon.Size = new System.Drawing.Size(245, 17);
			this.cMDaemon.TabIndex = 4;
			this.cMDaemon.Text = "Support for MDaemon Outlook Connector";
			this.cMDaemon.UseVisualStyleBackColor = true;
			this.cMDaemon.CheckedChanged += new System.EventHandler(this.cMDaemonClick);
			// 
			// cDialog
			// 
			this.cDialog.AutoSize = true;
			this.cDialog.Font = new System.Drawing.Font("Segoe UI", 8.25F);
			this.cDialog.Location = new System.Drawing.Point(6, 122);
			this.cDialog.Name = "cDialog";
			this.cDialog.Size = new System.Drawing.Size(228, 17);
			this.cDialog.TabIndex = 3;
			this.cDialog.Text = "Use XP-Style Dialog (not recommended)";
			this.cDialog.UseVisualStyleBackColor = true;
			this.cDialog.CheckedChanged += new System.EventHandler(this.cOfflinePromptClick);
			// 
			// cInspector
			// 
			this.cInspector.AutoSize = true;
			this.cInspector.Font = new System.Drawing.Font("Segoe UI", 8.25F);
			this.cInspector.Location = new System.Drawing.Point(6, 100);
			this.cInspector.Name = "cInspector";
			this.cInspector.Size = new System.Drawing.Size(332, 17);
			this.cInspector.TabIndex = 2;
			this.cInspector.Text = "Disable Outlook Window Identification (not recommended)";
			this.cInspector.UseVisualStyleBackColor = true;
			this.cInspector.CheckedChanged += new System.EventHandler(this.cOfflinePromptClick);
			// 
			// cDisableEM
			// 
			this.cDisableEM.AutoSize = true;
			this.cDisableEM.Font = new System.Drawing.Font("Segoe UI", 8.25F);
			this.cDisableEM.Location = new System.Drawing.Point(6, 78);
			this.cDisableEM.Name = "cDisableEM";
			this.cDisableEM.Size = new System.Drawing.Size(218, 17);
			this.cDisableEM.TabIndex = 1;
			this.cDisableEM.Text = "Disable Email Manager on this Profile";
			this.cDisableEM.UseVisualStyleBackColor = true;
			this.cDisableEM.CheckedChanged += new System.EventHandler(this.cOfflinePromptClick);
			// 
			// rgSendMethod
			// 
			this.rgSendMethod.Controls.Add(this.rgSendMethod1);
			this.rgSendMethod.Controls.Add(this.rgSendMethod0);
			this.rgSendMethod.Dock = System.Windows.Forms.DockStyle.Top;
			this.rgSendMethod.Font = new System.Drawing.Font("Segoe UI", 8.25F);
			this.rgSendMethod.Location = new System.Drawing.Point(0, 0);
			this.rgSendMethod.Margin = new System.Windows.Forms.Padding(6, 6, 3, 3);
			this.rgSendMethod.Name = "rgSendMethod";
			this.rgSendMethod.Size = new System.Drawing.Size(307, 68);
			this.rgSendMethod.TabIndex = 0;
			this.rgSendMethod.TabStop = false;
			this.rgSendMethod.Text = "  GalsaLia Communication  ";
			// 
			// rgSendMethod1
			// 
			this.rgSendMethod1.AutoSize = true;
			this.rgSendMethod1.Location = new System.Drawing.Point(6, 42);
			this.rgSendMethod1.Name = "rgSendMethod1";
			this.rgSendMethod1.Size = new System.Drawing.Size(111, 17);
			this.rgSendMethod1.TabIndex = 1;
			this.rgSendMethod1.Text = "Original Method";
			this.rgSendMethod1.UseVisualStyleBackColor = true;
			this.rgSendMethod1.CheckedChanged += new System.EventHandler(this.rgSendMethodClick);
			// 
			// rgSendMethod0
			// 
			this.rgSendMethod0.AutoSize = true;
			this.rgSendMethod0.Checked = true;
			this.rgSendMethod0.Location = new System.Drawing.Point(6, 19);
			this.rgSendMethod0.Name = "rgSendMethod0";
			this.rgSendMethod0.Size = new System.Drawing.Size(307, 17);
			this.rgSendMethod0.TabIndex = 0;
			this.rgSendMethod0.TabStop = true;
			this.rgSendMethod0.Text = "GalsaLia 2-way Communication (highly recommended)";
			this.rgSendMethod0.UseVisualStyleBackColor = true;
			this.rgSendMethod0.CheckedChanged += new System.EventHandler(this.rgSendMethodClick);
			// 
			// panel1
			// 
			this.panel1.Controls.Add(this.btnCancel);
			this.panel1.Controls.Add(this.btnOk);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panel1.Location = new System.Drawing.Point(121, 444);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(444, 68);
			this.panel1.TabIndex = 4;
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(358, 31);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 25);
			this.btnCancel.TabIndex = 0;
			this.btnCancel.Text = "&Cancel";
			this.btnCancel.UseVisualStyleBackColor = true;
			// 
			// btnOk
			// 
			this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOk.Location = new System.Drawing.Point(277, 31);
			this.btnOk.Name = "btnOk";
			this.btnOk.Size = new System.Drawing.Size(75, 25);
			this.btnOk.TabIndex = 1;
			this.btnOk.Text = "&OK";
			this.btnOk.UseVisualStyleBackColor = true;
			this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
			// 
			// panelBase
			// 
			this.panelBase.Controls.Add(this.tabControl);
			this.panelBase.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelBase.Location = new System.Drawing.Point(121, 0);
			this.panelBase.Name = "panelBase";
			this.panelBase.Padding = new System.Windows.Forms.Padding(10);
			this.panelBase.Size = new System.Drawing.Size(444, 444);
			this.panelBase.TabIndex = 5;
			// 
			// panel2
			// 
			this.panel2.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
			this.panel2.Dock = System.Windows.Forms.DockStyle.Left;
			this.panel2.Location = new System.Drawing.Point(120, 0);
			this.panel2.Margin = new System.Windows.Forms.Padding(0);
			this.panel2.Name = "panel2";
			this.panel2.Size = new System.Drawing.Size(1, 512);
			this.panel2.TabIndex = 8;
			// 
			// TfOptions
			// 
			this.AcceptButton = this.btnOk;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(565, 512);
			this.Controls.Add(this.panelBase);
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.panel2);
			this.Controls.Add(this.SettingsList);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "TfOptions";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "GalsaLia Email Manager";
			this.Load += new System.EventHandler(this.FormShow);
			this.tabControl.ResumeLayout(false);
			this.tabPageAccount.ResumeLayout(false);
			this.atsAccount.ResumeLayout(false);
			this.gbManageAccount.ResumeLayout(false);
			this.gbManageAccount.PerformLayout();
			this.tabPageGeneral.ResumeLayout(false);
			this.atsGeneral.ResumeLayout(false);
			this.atsGeneral.PerformLayout();
			this.rgDeleting.ResumeLayout(false);
			this.rgDeleting.PerformLayout();
			this.rgSending.ResumeLayout(false);
			this.rgSending.PerformLayout();
			this.tabPageSupport.ResumeLayout(false);
			this.atsSupport.ResumeLayout(false);
			this.atsSupport.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.MDaemonDelay)).EndInit();
			this.rgSendMethod.ResumeLayout(false);
			this.rgSendMethod.PerformLayout();
			this.panel1.ResumeLayout(false);
			this.panelBase.ResumeLayout(false);
			this.ResumeLayout(false);
		}

        private void atsGeneral_Paint(object sender, PaintEventArgs e)
        {
        }

		/// <summary>
		/// This handler goes through the same dirty rule as the other check boxes.
		/// </summary>
		private void ScanSentEmailCheckbox_CheckedChanged(object sender, EventArgs e)
		{
			SetDirty();
		}

		private void btnSignOut_Click(object sender, EventArgs e)
		{
			if (MessageBox.Show("Signing out of Email Manager will clear your stored credentials and disable the add-in.\n\nYou will be prompted to sign in again on the next startup of Outlook.\n\nDo you want to sign out?", "Sign Out", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
			{
				return;
			}

			// Edits made on other pages are not applied on this path, because only btnOk_Click
			// calls ApplyChanges.
			if (!AppState.LogOut())
			{
				MessageBox.Show("Failed to sign out.\n\nPlease contact your GalsaLia Administrator to clear stored credentials.", "Sign Out", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			// OK tells the caller that the user signed out. After No or a failed sign-out the
			// dialog stays open.
			this.DialogResult = DialogResult.OK;
			Close();
		}

		private void SettingsList_DrawItem(object sender, DrawItemEventArgs e)
		{
			// A selected row is filled blue and every other row white; the brush is disposed right
			// after filling.
			using (var back = new SolidBrush((e.State & DrawItemState.Selected) == DrawItemState.Selected ? Color.FromArgb(12, 158, 255) : Color.White))
				e.Graphics.FillRectangle(back, e.Bounds);
			// Brushes.Black is a shared system brush, so it is not disposed here.
			Brush brush = Brushes.Black;
			var item = SettingsList.Items[e.Index];
			// For an enum item, the text that is measured and drawn is its member name.
			SizeF sz = e.Graphics.MeasureString(item.ToString(), e.Font);
			// Centers the text in its row, e.g. a 120-wide row with 40-wide text starts the text
			// 40 from the left.
			e.Graphics.DrawString(item.ToString(), e.Font, brush, e.Bounds.Left + (e.Bounds.Width / 2 - sz.Width / 2), e.Bounds.Top + (e.Bounds.Height / 2 - sz.Height / 2));
			// This draws the focus outline over the row after the text, so it shows only when the
			// list control reports focus for that row.
			e.DrawFocusRectangle();
		}
	}
}
