/*
 * Files Outlook mail into GalsaLia. It watches folder moves, sends, new mail and deletions, and
 * records each item's state in user properties such as HNDlg, HNSent, HNDoNotFile and
 * HNAlreadyFiled. On-premise mode saves items as .msg files and starts GalsaLia.exe, passing them
 * on the command line or through registry entries. Cloud mode opens an online details window, and
 * DRAMEVEX mode uses its own prompt. Timers batch the work: delete and sent-item queues are
 * drained on a tick, _tAdd launches GalsaLia once per group, and _tReturnTimer polls the registry
 * for results. Startup picks the mode, checks the install path or the login, and connects the
 * folder sinks; any failure disables the menus instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using AddinExpress.MSO;
using AddinExpress.Outlook;
using Caliburn.Micro;
using Microsoft.Samples;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using Environment = System.Environment;
using InvalidOperationException = System.InvalidOperationException;
using Point = System.Drawing.Point;
using Process = System.Diagnostics.Process;
using Task = System.Threading.Tasks.Task;

using GalsaLia.EmailManager.Common;
using GalsaLia.EmailManager.Common.Api;
using GalsaLia.EmailManager.Common.Reporting;
using GalsaLia.EmailManager.Extensions;
using GalsaLia.EmailManager.Features.Cache;
using GalsaLia.EmailManager.Features.DocumentDetails;
using GalsaLia.EmailManager.Features.DramevexAddDetails;
using GalsaLia.EmailManager.Models;
using GalsaLia.EmailManager.Views;

using COMException = System.Runtime.InteropServices.COMException;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using IxsaLia.AutoUpdate;
using GalsaLia.EmailManager.Common.Helpers;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace GalsaLia.EmailManager
{
	/// <summary>
	///   Add-in Express Outlook Add-in
	/// </summary>
	[GuidAttribute("8AFF9BFC-105A-47C8-853E-DCEC3B4C016D"), ProgId("GalsaLia.EmailManager.AddinModule")]
	public class AddinModule : AddinExpress.MSO.ADXAddinModule
	{
		#region dll imports
		/// <summary>
		/// The returned pseudo-handle is 32 or less on failure, which AddToGalsaLia tests before it
		/// treats the launch as successful.
		/// </summary>
		[DllImport("shell32.dll", EntryPoint = "ShellExecute")]
		public static extern IntPtr ShellExecute(IntPtr hwnd, String lpOperation,
		 String lpFile, String lpParameters, String lpDirectory, ShowCommands nShowCmd);

		/// <summary>
		/// Used only by ShowAddGalsaLiaXEmailDialog, to switch the DRAMEVEX window's title bar
		/// between dark and light.
		/// </summary>
		[DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
		static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);
		#endregion	// dll imports

		/// <summary>
		/// The standard OLE IOleWindow interface, declared by its well-known IID, so that an
		/// Outlook explorer or inspector object can be cast to it and asked for its native window
		/// handle.
		/// </summary>
		[ComImport, Guid("00000114-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		interface IOleWindow
		{
			void GetWindow(out IntPtr phwnd);
		}

		/// <summary>
		///   The handle of an Outlook explorer or inspector window; zero when there is none.
		/// </summary>
		internal static IntPtr GetOutlookWindowHandle(object window)
		{
			// The handle stays zero when the object is null or does not implement IOleWindow,
			// because the conditional call is then skipped; callers pass the result straight to
			// dialogs as their owner.
			var hWnd = IntPtr.Zero;
			(window as IOleWindow)?.GetWindow(out hWnd);
			return hWnd;
		}

		/// <summary>
		/// Shown by UpdateMessage when GalsaLia writes back the "HNEMRTS" return value; its button
		/// IDs 100 and 101 select move to Inbox or delete.
		/// </summary>
		TaskDialog _emrtsDialog;
		/// <summary>
		/// A shared Yes/No filing prompt that ShowAddEmailDialog reuses for every item. That method
		/// adds a third button or a checkbox per call, so they must be taken off again after each
		/// show.
		/// </summary>
		TaskDialog _hnTaskDialog;
		/// <summary>
		/// Starts with a single Dismiss button; AdxComAddInModuleError adds a Report Errors button
		/// for one showing and then removes it.
		/// </summary>
		TaskDialog _errTaskDialog;

		/// <summary>
		/// A one-shot timer that launches GalsaLia. SendToGalsaLia arms it only for the last item
		/// of a group while connected, so one launch covers the whole batch.
		/// </summary>
		System.Windows.Forms.Timer _tAdd;
		/// <summary>
		/// Debounces the delete queue: each deletion restarts its 300 ms countdown, so deleting
		/// several items at once leads to a single DeleteTimer run.
		/// </summary>
		System.Windows.Forms.Timer _tDelete;
		/// <summary>
		/// Mail Daemon timer. LoadEmOptions takes its interval from Settings.DaemonDelay; after a
		/// send it fires once and switches the explorer to Sent Items.
		/// </summary>
		System.Windows.Forms.Timer _tMDaemon;
		/// <summary>
		/// Polls every 3 seconds for results GalsaLia writes to the registry, and re-arms itself
		/// while pending subkeys remain.
		/// </summary>
		System.Windows.Forms.Timer _tReturnTimer;

		/// <summary>
		/// Set by the verification checkbox, by the never-prompt delete setting or by result 104;
		/// DeleteTimer always clears it when it ends.
		/// </summary>
		bool _bDoAll;                           // Do for all prompts in collection?
		bool _bDeleteTimerRunning;              // Ensures that every item eventually gets removed from the _deletedMailItemCollection
		string _sParameters;                    // Contains command line parameters when launching GalsaLia
		/// <summary>
		/// Entry IDs queued by OnAddToFolder for the delete prompt. OnAddToFolder skips duplicates,
		/// and the queue is emptied after every DeleteTimer run.
		/// </summary>
		List<string> _deletedMailItemCollection = new List<string>();
		/// <summary>
		/// Items that reached Sent Items without being marked at send time, queued only when
		/// ScanSentEmailFromExternalDevice is on and drained by _SentItemsTimer_Tick.
		/// </summary>
		List<EmailTransferProperties> _sentMailItemCollection = new List<EmailTransferProperties>();

		string _sEmName;                        // Full path and name of the add-in assembly
		/// <summary>
		/// Reaching 5 adds the Report Errors button; choosing that button resets the count to 0.
		/// </summary>
		int _iErrorCount;                       // Counts # of errors
		/// <summary>
		/// In cloud mode filing goes through DocumentDetailsWindow, AddToGalsaLia returns false at
		/// once and no INI file is read.
		/// </summary>
		bool _useCloud;
		/// <summary>
		/// In DRAMEVEX mode prompts go through DramevexAddWindow, and items may carry
		/// HNAlreadyFiled so a later move can skip the .msg save.
		/// </summary>
		bool _useDramevex;

		/// <summary>
		/// Both names are appended directly to the GalsaLia install path at startup; GALSALIA.INI
		/// is used when it exists, otherwise AppConfig.ini.
		/// </summary>
		const string GalsaliaIni = "GALSALIA.INI";
		const string DramevexIni = "AppConfig.ini";

		/// <summary>
		/// Holds one sink per watched folder. Shutdown calls RemoveConnection on each sink and then
		/// drops the list.
		/// </summary>
		List<OutlookItemsEvents> _fList;        // List of outlook items events
		internal GalsaLia.EmailManager.Common.IniFile IniFile;
		/// <summary>
		/// The folder that was current when a mail was sent with Mail Daemon on; it is made current
		/// again and released once that sent item is filed from Sent Items.
		/// </summary>
		Outlook.MAPIFolder _mCurrent;
		/// <summary>
		/// Read once at startup; only IdentityEnabled is copied into AppState.
		/// </summary>
		RemoteFeatureFlags _features;
		/// <summary>
		/// True when Office uses the black colour scheme; passed to the DRAMEVEX window and used
		/// for its title bar attribute.
		/// </summary>
		bool _useDarkMode;
		/// <summary>
		/// Set by DisableEmailManager; once it is set, the inspector activate handler no longer
		/// changes the ribbon group's visibility.
		/// </summary>
		bool _addinDisabled;
		AddinExpress.MSO.ADXOutlookAppEvents adxOutlookAppEvents;
		AddinExpress.MSO.ADXRibbonTab InspectorRibbon;
		AddinExpress.MSO.ADXRibbonGroup adxInspectRibbonGroup;
		AddinExpress.MSO.ADXRibbonButton adxInspectRibbonAddToGalsaLiaButton;
		AddinExpress.MSO.ADXOlExplorerCommandBar ExplorerMenuToolBar;
		AddinExpress.MSO.ADXCommandBarPopup adxCommandBarPopup1;
		AddinExpress.MSO.ADXCommandBarButton adxCommandBarButton2;
		AddinExpress.MSO.ADXCommandBarButton adxCommandBarButton3;
		AddinExpress.MSO.ADXCommandBarButton adxCommandBarButton4;
		AddinExpress.MSO.ADXCommandBarButton adxCommandBarButton5;
		AddinExpress.MSO.ADXCommandBarButton adxCommandBarButton6;
		AddinExpress.MSO.ADXCommandBarButton adxCommandBarButton7;
		AddinExpress.MSO.ADXOlExplorerCommandBar ExplorerStandardToolbar;
		AddinExpress.MSO.ADXCommandBarButton adxCommandBarButton8;
		AddinExpress.MSO.ADXRibbonTab ExplorerRibbon;
		AddinExpress.MSO.ADXRibbonGroup adxRibbonGroup2;
		AddinExpress.MSO.ADXRibbonButton adxRibbonButton2;
		AddinExpress.MSO.ADXBackstageView GalsaLiaBackStage;
		AddinExpress.MSO.ADXBackstageTab adxBackstageTab1;
		AddinExpress.MSO.ADXBackstageGroup adxBackstageGroup1;
		AddinExpress.MSO.ADXBackstageRegularButton adxBackstageRegularButton1;
		AddinExpress.MSO.ADXBackstageLabelControl adxBackstageLabelControl1;
		AddinExpress.MSO.ADXBackstageLabelControl adxBackstageLabelControl2;
		AddinExpress.MSO.ADXBackstageGroup adxBackstageGroup2;
		AddinExpress.MSO.ADXBackstageLabelControl adxBackstageLabelControl3;
		AddinExpress.MSO.ADXBackstageLabelControl adxBackstageLabelControl4;
		/// <summary>
		/// Handed to OutlookApplication at startup and cleared again at shutdown.
		/// </summary>
		internal AddinExpress.Outlook.SecurityManager SecurityManager;
		private System.Windows.Forms.ImageList imageList1;
		private System.Windows.Forms.Timer _sentItemsTimer;
		private System.ComponentModel.IContainer components;

		public AddinModule()
		{
			// Visual styles are enabled before any component is built, so the Windows Forms
			// dialogs and message boxes the add-in shows use themed controls.
			Application.EnableVisualStyles();
			InitializeComponent();
		}

		#region Add-in Express automatic code

		// Required by Add-in Express - do not modify
		// the methods within this region

		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AddinModule));
			this._tAdd = new System.Windows.Forms.Timer(this.components);
			this._tDelete = new System.Windows.Forms.Timer(this.components);
			this._tMDaemon = new System.Windows.Forms.Timer(this.components);
			this._tReturnTimer = new System.Windows.Forms.Timer(this.components);
			this.adxOutlookAppEvents = new AddinExpress.MSO.ADXOutlookAppEvents(this.components);
			this.InspectorRibbon = new AddinExpress.MSO.ADXRibbonTab(this.components);
			this.imageList1 = new System.Windows.Forms.ImageList(this.components);
			this.ExplorerMenuToolBar = new AddinExpress.MSO.ADXOlExplorerCommandBar(this.components);
			this.ExplorerStandardToolbar = new AddinExpress.MSO.ADXOlExplorerCommandBar(this.components);
			this.ExplorerRibbon = new AddinExpress.MSO.ADXRibbonTab(this.components);
			this.GalsaLiaBackStage = new AddinExpress.MSO.ADXBackstageView(this.components);
			this.SecurityManager = new AddinExpress.Outlook.SecurityManager();
			this._sentItemsTimer = new System.Windows.Forms.Timer(this.components);
			this.adxInspectRibbonGroup = new AddinExpress.MSO.ADXRibbonGroup(this.components);
			this.adxInspectRibbonAddToGalsaLiaButton = new AddinExpress.MSO.ADXRibbonButton(this.components);
			this.adxCommandBarPopup1 = new AddinExpress.MSO.ADXCommandBarPopup(this.components);
			this.adxCommandBarButton2 = new AddinExpress.MSO.ADXCommandBarButton(this.components);
			this.adxCommandBarButton3 = new AddinExpress.MSO.ADXCommandBarButton(this.components);
			this.adxCommandBarButton4 = new AddinExpress.MSO.ADXCommandBarButton(this.components);
			this.adxCommandBarButton5 = new AddinExpress.MSO.ADXCommandBarButton(this.components);
			this.adxCommandBarButton6 = new AddinExpress.MSO.ADXCommandBarButton(this.components);
			this.adxCommandBarButton7 = new AddinExpress.MSO.ADXCommandBarButton(this.components);
			this.adxCommandBarButton8 = new AddinExpress.MSO.ADXCommandBarButton(this.components);
			this.adxRibbonGroup2 = new AddinExpress.MSO.ADXRibbonGroup(this.components);
			this.adxRibbonButton2 = new AddinExpress.MSO.ADXRibbonButton(this.components);
			this.adxBackstageTab1 = new AddinExpress.MSO.ADXBackstageTab(this.components);
			this.adxBackstageGroup1 = new AddinExpress.MSO.ADXBackstageGroup(this.components);
			this.adxBackstageRegularButton1 = new AddinExpress.MSO.ADXBackstageRegularButton(this.components);
			this.adxBackstageLabelControl1 = new AddinExpress.MSO.ADXBackstageLabelControl(this.components);
			this.adxBackstageLabelControl2 = new AddinExpress.MSO.ADXBackstageLabelControl(this.components);
			this.adxBackstageGroup2 = new AddinExpress.MSO.ADXBackstageGroup(this.components);
			this.adxBackstageLabelControl3 = new AddinExpress.MSO.ADXBackstageLabelControl(this.components);
			this.adxBackstageLabelControl4 = new AddinExpress.MSO.ADXBackstageLabelControl(this.components);
			this._tAdd.Tick += new System.EventHandler(this.AddTimer);
			this._tDelete.Interval = 300;
			this._tDelete.Tick += new System.EventHandler(this.DeleteTimer);
			this._tMDaemon.Tick += new System.EventHandler(this.MDaemonTimer);
			this._tReturnTimer.Interval = 3000;
			this._tReturnTimer.Tick += new System.EventHandler(this.ReturnTimerTimer);
			this.adxOutlookAppEvents.ItemSend += new AddinExpress.MSO.ADXOlItemSend_EventHandler(this.AdxOutlookAppEventsItemSend);
			this.adxOutlookAppEvents.Quit += new System.EventHandler(this.AdxOutlookAppEventsQuit);
			this.adxOutlookAppEvents.InspectorActivate += new AddinExpress.MSO.ADXOlInspector_EventHandler(this.AdxComAddInModuleOlInspectorActivate);
			this.adxOutlookAppEvents.ExplorerFolderSwitch += new AddinExpress.MSO.ADXOlExplorer_EventHandler(this.AdxComAddInModuleOlExplorerFolderSwitch);
			this.adxOutlookAppEvents.NewMailEx += new AddinExpress.MSO.ADXOlNewMailEx_EventHandler(this.adxOutlookAppEvents_NewMailEx);
			this.InspectorRibbon.Caption = "Message";
			this.InspectorRibbon.Controls.Add(this.adxInspectRibbonGroup);
			this.InspectorRibbon.Id = "adxRibbonTab0A21A69E1EDA413B9687287B1F73A115";
			this.InspectorRibbon.IdMso = "TabReadMessage";
			this.InspectorRibbon.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailRead;
			this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
			this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
			this.imageList1.Images.SetKeyName(0, "GalsaLiaLogoSquare32.png");
			this.imageList1.Images.SetKeyName(1, "GalsaLia_Icon.ico");
			this.ExplorerMenuToolBar.CommandBarName = "Menu Bar";
			this.ExplorerMenuToolBar.CommandBarTag = "2672d183-129d-4823-8a7e-3d6730e33f4e";
			this.ExplorerMenuToolBar.Controls.Add(this.adxCommandBarPopup1);
			this.ExplorerMenuToolBar.Position = AddinExpress.MSO.ADXMsoBarPosition.msoBarMenuBar;
			this.ExplorerMenuToolBar.Temporary = true;
			this.ExplorerMenuToolBar.UpdateCounter = ((uint)(18U));
			this.ExplorerStandardToolbar.CommandBarName = "Standard";
			this.ExplorerStandardToolbar.CommandBarTag = "72b0a62c-2c0d-4a10-a8ef-8cdaa35376eb";
			this.ExplorerStandardToolbar.Controls.Add(this.adxCommandBarButton8);
			this.ExplorerStandardToolbar.Temporary = true;
			this.ExplorerStandardToolbar.UpdateCounter = ((uint)(17U));
			this.ExplorerRibbon.Caption = "Message";
			this.ExplorerRibbon.Controls.Add(this.adxRibbonGroup2);
			this.ExplorerRibbon.Id = "adxRibbonTab0A21A69E1EDA413B9687287B1F73A115";
			this.ExplorerRibbon.IdMso = "TabMail";
			this.ExplorerRibbon.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
			this.GalsaLiaBackStage.Controls.Add(this.adxBackstageTab1);
			this.GalsaLiaBackStage.Id = "adxBackstageView5C512CC8688745D895F83BED18C951D2";
			this.GalsaLiaBackStage.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
			this._sentItemsTimer.Interval = 2500;
			this._sentItemsTimer.Tick += new System.EventHandler(this._SentItemsTimer_Tick);
			this.adxInspectRibbonGroup.Caption = "GalsaLia";
			this.adxInspectRibbonGroup.Controls.Add(this.adxInspectRibbonAddToGalsaLiaButton);
			this.adxInspectRibbonGroup.Id = "adxRibbonGroupA5383BBF7EC54D3B8837460E07FF8C13";
			this.adxInspectRibbonGroup.ImageTransparentColor = System.Drawing.Color.Transparent;
			this.adxInspectRibbonGroup.InsertBeforeIdMso = "GroupRespond";
			this.adxInspectRibbonGroup.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailRead;
			this.adxInspectRibbonAddToGalsaLiaButton.Caption = "&Add";
			this.adxInspectRibbonAddToGalsaLiaButton.Description = "Add the current email to GalsaLia";
			this.adxInspectRibbonAddToGalsaLiaButton.Glyph = global::GalsaLia.EmailManager.Properties.Resources.GalsaLia_Icon;
			this.adxInspectRibbonAddToGalsaLiaButton.Id = "adxRibbonButtonCC885A9D8F2549F083ACFD994A1B164E";
			this.adxInspectRibbonAddToGalsaLiaButton.ImageTransparentColor = System.Drawing.Color.Transparent;
			this.adxInspectRibbonAddToGalsaLiaButton.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailRead;
			this.adxInspectRibbonAddToGalsaLiaButton.ScreenTip = "GalsaLia It";
			this.adxInspectRibbonAddToGalsaLiaButton.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
			this.adxInspectRibbonAddToGalsaLiaButton.SuperTip = "Add the current email to GalsaLia";
			this.adxInspectRibbonAddToGalsaLiaButton.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.GalsaLiaInspectorRibbonControls0Controls0Click);
			this.adxCommandBarPopup1.BeforeID = 30010;
			this.adxCommandBarPopup1.Caption = "H&owNow";
			this.adxCommandBarPopup1.Controls.Add(this.adxCommandBarButton2);
			this.adxCommandBarPopup1.Controls.Add(this.adxCommandBarButton3);
			this.adxCommandBarPopup1.Controls.Add(this.adxCommandBarButton4);
			this.adxCommandBarPopup1.Controls.Add(this.adxCommandBarButton5);
			this.adxCommandBarPopup1.Controls.Add(this.adxCommandBarButton6);
			this.adxCommandBarPopup1.Controls.Add(this.adxCommandBarButton7);
			this.adxCommandBarPopup1.ControlTag = "C3A90BCF-7287-47A7-84E2-7E9428C14BA8";
			this.adxCommandBarPopup1.DescriptionText = "GalsaLia Email Manager Menu";
			this.adxCommandBarPopup1.Temporary = true;
			this.adxCommandBarPopup1.UpdateCounter = ((uint)(6U));
			this.adxCommandBarButton2.Caption = "Add to GalsaLia";
			this.adxCommandBarButton2.ControlTag = "E06A3453-FFC1-40D7-9A2E-6FE85B571F3F";
			this.adxCommandBarButton2.ImageTransparentColor = System.Drawing.Color.Transparent;
			this.adxCommandBarButton2.Style = AddinExpress.MSO.ADXMsoButtonStyle.msoButtonIconAndCaption;
			this.adxCommandBarButton2.Temporary = true;
			this.adxCommandBarButton2.UpdateCounter = ((uint)(16U));
			this.adxCommandBarButton2.Click += new AddinExpress.MSO.ADXClick_EventHandler(this.ExplorerMenuToolBarControls0Controls0Click);
			this.adxCommandBarButton3.BeginGroup = true;
			this.adxCommandBarButton3.Caption = "Outlook Today";
			this.adxCommandBarButton3.ControlTag = "743CD24A-E465-4194-BF4A-1A80EEA5B6E5";
			this.adxCommandBarButton3.Enabled = false;
			this.adxCommandBarButton3.ImageTransparentColor = System.Drawing.Color.Transparent;
			this.adxCommandBarButton3.Style = AddinExpress.MSO.ADXMsoButtonStyle.msoButtonIconAndCaption;
			this.adxCommandBarButton3.Temporary = true;
			this.adxCommandBarButton3.UpdateCounter = ((uint)(11U));
			this.adxCommandBarButton3.Click += new AddinExpress.MSO.ADXClick_EventHandler(this.ExplorerMenuToolBarControls0Controls1Click);
			this.adxCommandBarButton4.Caption = "GalsaLia Folder";
			this.adxCommandBarButton4.ControlTag = "E648E384-6ADC-473E-AEAF-21973AA0A653";
			this.adxCommandBarButton4.ImageTransparentColor = System.Drawing.Color.Transparent;
			this.adxCommandBarButton4.Style = AddinExpress.MSO.ADXMsoButtonStyle.msoButtonIconAndCaption;
			this.adxCommandBarButton4.Temporary = true;
			this.adxCommandBarButton4.UpdateCounter = ((uint)(11U));
			this.adxCommandBarButton4.Click += new AddinExpress.MSO.ADXClick_EventHandler(this.ExplorerMenuToolBarControls0Controls2Click);
			this.adxCommandBarButton5.Caption = "Received Email";
			this.adxCommandBarButton5.ControlTag = "1538168E-C693-421D-9D55-6E0CDC72506D";
			this.adxCommandBarButton5.ImageTransparentColor = System.Drawing.Color.Transparent;
			this.adxCommandBarButton5.Style = AddinExpress.MSO.ADXMsoButtonStyle.msoButtonIconAndCaption;
			this.adxCommandBarButton5.Temporary = true;
			this.adxCommandBarButton5.UpdateCounter = ((uint)(13U));
			this.adxCommandBarButton5.Click += new AddinExpress.MSO.ADXClick_EventHandler(this.ExplorerMenuToolBarControls0Controls3Click);
			this.adxCommandBarButton6.Caption = "Sent Email";
			this.adxCommandBarButton6.ControlTag = "1AC014C4-E4C5-412A-B3F6-17F4EF31F8CA";
			this.adxCommandBarButton6.ImageTransparentColor = System.Drawing.Color.Transparent;
			this.adxCommandBarButton6.Style = AddinExpress.MSO.ADXMsoButtonStyle.msoButtonIconAndCaption;
			this.adxCommandBarButton6.Temporary = true;
			this.adxCommandBarButton6.UpdateCounter = ((uint)(9U));
			this.adxCommandBarButton6.Click += new AddinExpress.MSO.ADXClick_EventHandler(this.ExplorerMenuToolBarControls0Controls4Click);
			this.adxCommandBarButton7.BeginGroup = true;
			this.adxCommandBarButton7.Caption = "Email Manager Options";
			this.adxCommandBarButton7.ControlTag = "7C5E20CD-D3CB-4F18-936B-DFE10B457754";
			this.adxCommandBarButton7.ImageTransparentColor = System.Drawing.Color.Transparent;
			this.adxCommandBarButton7.Style = AddinExpress.MSO.ADXMsoButtonStyle.msoButtonIconAndCaption;
			this.adxCommandBarButton7.Temporary = true;
			this.adxCommandBarButton7.UpdateCounter = ((uint)(10U));
			this.adxCommandBarButton7.Click += new AddinExpress.MSO.ADXClick_EventHandler(this.ExplorerMenuToolBarControls0Controls5Click);
			this.adxCommandBarButton8.AfterID = 1874;
			this.adxCommandBarButton8.Caption = "A&dd to GalsaLia";
			this.adxCommandBarButton8.ControlTag = "2625C6CB-ED5E-46AB-9132-93931CEBE8B9";
			this.adxCommandBarButton8.DescriptionText = "Send the current item(s) to GalsaLia Records Management";
			this.adxCommandBarButton8.ImageTransparentColor = System.Drawing.Color.Transparent;
			this.adxCommandBarButton8.ShortcutText = "Ctrl+S";
			this.adxCommandBarButton8.Style = AddinExpress.MSO.ADXMsoButtonStyle.msoButtonIconAndCaption;
			this.adxCommandBarButton8.Temporary = true;
			this.adxCommandBarButton8.TooltipText = "Send the current item(s) to GalsaLia Records Management";
			this.adxCommandBarButton8.UpdateCounter = ((uint)(16U));
			this.adxCommandBarButton8.Click += new AddinExpress.MSO.ADXClick_EventHandler(this.ExplorerStandardToolbarControls0Click);
			this.adxRibbonGroup2.AutoScale = true;
			this.adxRibbonGroup2.Caption = "GalsaLia";
			this.adxRibbonGroup2.CenterVertically = true;
			this.adxRibbonGroup2.Controls.Add(this.adxRibbonButton2);
			this.adxRibbonGroup2.Id = "adxRibbonGroup4624D3781B3042359DD5D671256FE0D8";
			this.adxRibbonGroup2.ImageTransparentColor = System.Drawing.Color.Transparent;
			this.adxRibbonGroup2.InsertBeforeIdMso = "GroupMailRespond";
			this.adxRibbonGroup2.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
			this.adxRibbonButton2.Caption = "&Add";
			this.adxRibbonButton2.Description = "Add\'s the current selection of Emails to GalsaLia";
			this.adxRibbonButton2.Glyph = global::GalsaLia.EmailManager.Properties.Resources.GalsaLia_Icon;
			this.adxRibbonButton2.Id = "adxRibbonButtonDF91F6F9233C4BE0AC9735E0FA465DC2";
			this.adxRibbonButton2.ImageTransparentColor = System.Drawing.Color.Transparent;
			this.adxRibbonButton2.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
			this.adxRibbonButton2.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
			this.adxRibbonButton2.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.ExplorerRibbonControls0Controls0Click);
			this.adxBackstageTab1.Caption = "GalsaLia";
			this.adxBackstageTab1.FirstColumn.Add(this.adxBackstageGroup1);
			this.adxBackstageTab1.FirstColumnMaxWidth = 420;
			this.adxBackstageTab1.Id = "adxBackstageTab1251B5D6A0F5476BBEDBD812EB70F81F";
			this.adxBackstageTab1.InsertBeforeIdMso = "TabHelp";
			this.adxBackstageTab1.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
			this.adxBackstageTab1.SecondColumn.Add(this.adxBackstageGroup2);
			this.adxBackstageTab1.SecondColumnMaxWidth = 600;
			this.adxBackstageGroup1.Caption = "Email Manager Settings";
			this.adxBackstageGroup1.HelperText = "Change settings that apply to this user.";
			this.adxBackstageGroup1.Id = "adxBackstageGroup290DF9F1A2354AD19DED413EB55A428C";
			this.adxBackstageGroup1.PrimaryItem.Add(this.adxBackstageRegularButton1);
			this.adxBackstageGroup1.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
			this.adxBackstageGroup1.TopItems.Add(this.adxBackstageLabelControl1);
			this.adxBackstageGroup1.TopItems.Add(this.adxBackstageLabelControl2);
			this.adxBackstageRegularButton1.Caption = "Settings";
			this.adxBackstageRegularButton1.Glyph = global::GalsaLia.EmailManager.Properties.Resources.GalsaLiaLogo_48px;
			this.adxBackstageRegularButton1.Id = "adxBackstageRegularButton19F38DD0F0994CF6BD7FE080B8A3957C";
			this.adxBackstageRegularButton1.ImageTransparentColor = System.Drawing.Color.Transparent;
			this.adxBackstageRegularButton1.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
			this.adxBackstageRegularButton1.OnClick += new AddinExpress.MSO.ADXRibbonOnClick_EventHandler(this.GalsaLiaBackStageControls0FirstColumn0PrimaryItem0Click);
			this.adxBackstageLabelControl1.Caption = " • Email Prompts";
			this.adxBackstageLabelControl1.Id = "adxBackstageLabelControlF5B50F0CD442400BB609039750991689";
			this.adxBackstageLabelControl1.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
			this.adxBackstageLabelControl2.Caption = " • GalsaLia Communication Method";
			this.adxBackstageLabelControl2.Id = "adxBackstageLabelControl0924CF1C020349ADA7A132ECA6B789A4";
			this.adxBackstageLabelControl2.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
			this.adxBackstageGroup2.Caption = "About GalsaLia Email Manager";
			this.adxBackstageGroup2.Id = "adxBackstageGroupD60954DD90D74D2F950371344ACB051C";
			this.adxBackstageGroup2.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
			this.adxBackstageGroup2.TopItems.Add(this.adxBackstageLabelControl3);
			this.adxBackstageGroup2.TopItems.Add(this.adxBackstageLabelControl4);
			this.adxBackstageLabelControl3.Caption = "Version:";
			this.adxBackstageLabelControl3.Expand = AddinExpress.MSO.ADXBackstageControlExpandStyle.cmdReserveLabelSpace;
			this.adxBackstageLabelControl3.Id = "adxBackstageLabelControl99E01C43D2AC48909FCFD0A64F756F1B";
			this.adxBackstageLabelControl3.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
			this.adxBackstageLabelControl4.Caption = "GalsaLia Email Manager by Contoso Systems";
			this.adxBackstageLabelControl4.Expand = AddinExpress.MSO.ADXBackstageControlExpandStyle.cmdExpandIfPossible;
			this.adxBackstageLabelControl4.Id = "adxBackstageLabelControlFD30AD076A5D43C1B555BF686F9D9F65";
			this.adxBackstageLabelControl4.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
			this.AddinName = "GalsaLia Email Manager Add-in";
			this.DisplayAlerts = false;
			this.HandleShortcuts = true;
			this.SupportedApps = AddinExpress.MSO.ADXOfficeHostApp.ohaOutlook;
			this.AddinBeginShutdown += new AddinExpress.MSO.ADXEvents_EventHandler(this.AdxComAddInModuleAddInBeginShutdown);
			this.AddinStartupComplete += new AddinExpress.MSO.ADXEvents_EventHandler(this.AdxComAddInModuleAddInStartupComplete);
			this.OnError += new AddinExpress.MSO.ADXError_EventHandler(this.AdxComAddInModuleError);

		}

		/// <summary>
		/// Add-in Express asks for the component container; it is created here if
		/// InitializeComponent has not created it yet.
		/// </summary>
		public override System.ComponentModel.IContainer GetContainer()
		{
			if (components == null)
				components = new System.ComponentModel.Container();
			return components;
		}

		/// <summary>
		/// Runs when the assembly is registered for COM; Add-in Express writes the Office add-in
		/// registration for this type.
		/// </summary>
		[ComRegisterFunction()]
		public static void AddinRegister(System.Type t)
		{
			AddinExpress.MSO.ADXAddinModule.ADXRegister(t);
		}

		/// <summary>
		/// The counterpart of AddinRegister, run when the assembly is unregistered.
		/// </summary>
		[ComUnregisterFunction()]
		public static void AddinUnregister(System.Type t)
		{
			AddinExpress.MSO.ADXAddinModule.ADXUnregister(t);
		}

		public override void UninstallControls()
		{
			base.UninstallControls();
		}

		#endregion
		///  <summary>
		///  Add-in Express Add-in Module singleton instance
		///  </summary>
		public static AddinModule CurrentInstance
		{
			// Null when the running module is not an AddinModule, because of the as-cast.
			get { return ADXAddinModule.CurrentInstance as AddinModule; }
		}

		/// <summary>
		/// The hosting Outlook application
		/// </summary>
		public Outlook._Application OutlookApp
		{
			get
			{
				// Null if the host is not an Outlook application object; SupportedApps limits this
				// module to Outlook.
				return HostApplication as Outlook._Application;
			}
		}

		/// <summary>
		/// Connects a new OutlookItemsEvents sink to one folder and keeps it in _fList. A null
		/// folder returns early, so a folder the locator did not return does not stop the others
		/// from being watched.
		/// </summary>
		private void InternalAdd(Outlook.MAPIFolder aFolder)
		{
			if (aFolder == null) return;

			Log.Debug(" InternalAdd");

			OutlookItemsEvents itemsEvents = new OutlookItemsEvents(this);
			itemsEvents.ConnectTo(aFolder, true);

			_fList.Add(itemsEvents);
		}

		private void SetupGalsaLiaFolders()
		{
			// _fList is rebuilt from scratch. Sinks are then connected to five folders: the
			// GalsaLia folder (created if absent), the GalsaLia received and sent folders, Outlook
			// Sent Items and Deleted Items. OnAddToFolder compares entry IDs against these same
			// folders.
			_fList = new List<OutlookItemsEvents>();

			var nameSpace = OutlookUtils.GetNameSpace(OutlookApplication.Current);
			var newEmailsFolder = GalsaLiaFolderLocator.LocateOrCreate(nameSpace);
			var emailsFolder = GalsaLiaFolderLocator.GetGalsaLiaRecievedFolder(nameSpace);
			var sentEmailsFolder = GalsaLiaFolderLocator.GetGalsaLiaSentFolder(nameSpace);
			var outlookSentItemsFolder = GalsaLiaFolderLocator.GetSentFolder(nameSpace);
			var deleteFolder = GalsaLiaFolderLocator.GetDeletedFolder(nameSpace);

			InternalAdd(newEmailsFolder);
			InternalAdd(emailsFolder);
			InternalAdd(sentEmailsFolder);
			InternalAdd(outlookSentItemsFolder);
			InternalAdd(deleteFolder);

			// Only the namespace is released here; the folder objects were handed to the sinks.
			OutlookUtils.ReleaseCom("SetupGalsaLiaFolders.nameSpace", ref nameSpace);
		}

		/// <summary>
		/// Returns true only when GalsaLia was started. In Instant File mode (IsMessageSend) the
		/// exe is started with a fixed flag. Otherwise ShellExecute passes the accumulated
		/// _sParameters, results already in the registry are handled at once, and the arguments are
		/// cleared. Any exception is shown through AdxComAddInModuleError and leads to false.
		/// </summary>
		private bool AddToGalsaLia()
		{
			var success = false;
			if(_useCloud) return false;

			try
			{
				var sGalsaLiaExePath = GalsaLiaUtils.GetGalsaLiaPath();
				if(string.IsNullOrWhiteSpace(sGalsaLiaExePath))
				{
					throw new Exception("sGalsaLiaExePath is an empty string!");
				}
				// GetGalsaLiaPath returns a folder; Path.Combine adds the separator if it is
				// missing.
				sGalsaLiaExePath = System.IO.Path.Combine(sGalsaLiaExePath, "GalsaLia.exe");

				// If using Instant File, start GalsaLia with the Email Manager flag
				if(Settings.Instance.IsMessageSend)
				{
					if(!System.IO.File.Exists(sGalsaLiaExePath))
					{
						throw new Exception($"GalsaLia.exe not found in '{sGalsaLiaExePath}'");
					}
					try
					{
						// Instant File mode launches GalsaLia with a fixed flag; the saved files
						// reach it through the registry entries, not the command line.
						Process.Start(new ProcessStartInfo(sGalsaLiaExePath, "/H EMSAYSHI") { UseShellExecute = false });
						success = true;
					}
					catch(Exception e)
					{
						throw new EGalsaLiaException($"Error opening GalsaLia: {e.Message}");
					}
				}
				else
				{
					// Attempt to open GalsaLia
					var iResult = ShellExecute(IntPtr.Zero, "open",
						sGalsaLiaExePath, _sParameters, null, ShowCommands.SW_SHOWNORMAL);
					// A value of 32 or less means ShellExecute failed, so an error is raised and
					// none of the success steps below run.
					if(iResult.ToInt32() <= 32)
					{
						Log.Debug(" AddtoHN. ShellExecute 2. iResult <= 32");
						throw new EGalsaLiaException($"Error Code {iResult} - {new System.ComponentModel.Win32Exception().Message}");
					}
					success = true;
					// In command-line mode, results GalsaLia has already written back are handled
					// right away, before the return timer starts polling.
					RemoveFromPending();
					// Cleared only after a successful launch, so when a launch fails the /A
					// arguments stay queued and later items are appended to them.
					_sParameters = "";
				}

				// Armed in both modes after a launch; ReturnTimerTimer keeps polling until no
				// pending registry subkeys remain.
				_tReturnTimer.Enabled = true;
			}
			catch(Exception e)
			{
				Log.Debug(e, "AddToGalsaLia exception");
				AdxComAddInModuleError(new ADXErrorEventArgs(e));
			}

			return success;
		}

		/// <summary>
		/// Asks whether to file one item and returns a button code: 100 file, 101 skip, 102 return
		/// to the message or cancel; DRAMEVEX mode returns its own mapped codes instead. cType 'S'
		/// means a sent item and 'D' a deleted one, and iTotal is the number of items still queued.
		/// The active Outlook window owns the dialog and is released before returning.
		/// </summary>
		private int ShowAddEmailDialog(char cType, object iMail, int iTotal, bool showReturnToMsgButton = true)
		{
			var targetWindow = OutlookApp.ActiveWindow();
			int iResult = 101;

			if(_useDramevex)
			{
				// The DRAMEVEX window is told whether this is a sent item that may return to the
				// message, a deleted item, or one of several queued items.
				iResult = ShowAddGalsaLiaXEmailDialog(iMail as Microsoft.Office.Interop.Outlook.MailItem, cType == 'S' && showReturnToMsgButton, cType == 'D', iTotal > 1);
			}
			else if(!Settings.Instance.IsEMOldDialog)
			{
				// A Send or Delete setting of 3 suppresses the prompt for that item type. The
				// caller then sees the default 101 and treats the item as not filed.
				if((Settings.Instance.Delete == 3 && cType == 'D')
					|| (Settings.Instance.Send == 3 && cType == 'S'))
				{
					if(targetWindow != null)
					{
						Marshal.ReleaseComObject(targetWindow);
					}
					return iResult;
				}

				_hnTaskDialog.MainInstruction = @"Add this email to GalsaLia?";
				_hnTaskDialog.Content = GetEmailDescription(iMail);

				bool verificationFlag;
				switch(cType)
				{
				case 'D':
					if(iTotal > 1)
					{
						// For example, with 4 deleted items still queued the checkbox reads "Do
						// this for all? (4)".
						_hnTaskDialog.VerificationText = $"Do this for &all? ({iTotal})";
						_hnTaskDialog.VerificationFlagChecked = false;
					}
					break;
				case 'S':
					if(showReturnToMsgButton)
					{
						TaskDialogButton[] buttons = _hnTaskDialog.Buttons;
						// Grows the shared button array to three for this call only; the cleanup
						// below shrinks it back to two, so later prompts for deleted items show no
						// Return to Message button.
						Array.Resize(ref buttons, 3);
						buttons[2] = new TaskDialogButton(102, "&Return to Message");
						_hnTaskDialog.Buttons = buttons;
					}
					break;
				}

				iResult = _hnTaskDialog.Show(GetOutlookWindowHandle(targetWindow), out verificationFlag);
				if(verificationFlag)
				{
					// A ticked checkbox toggles the batch flag rather than setting it, so the
					// result depends on the value DeleteTimer held before the prompt.
					_bDoAll = !_bDoAll;
				}

				#region Handle cleanup
				// Puts the shared dialog back into its two-button form without a checkbox, ready
				// for the next call.
				switch(cType)
				{
				case 'D':
					if(iTotal > 1)
					{
						_hnTaskDialog.VerificationText = "";
					}
					_hnTaskDialog.VerificationFlagChecked = false;
					break;
				case 'S':
					{
						TaskDialogButton[] buttons = _hnTaskDialog.Buttons;
						Array.Resize(ref buttons, 2);
						_hnTaskDialog.Buttons = buttons;
						break;
					}
				}
				#endregion Handle cleanup
			}
			else
			{
				// Old Dialog
				switch(MessageBox.Show(
					new WindowWrapper(GetOutlookWindowHandle(targetWindow)),
					"Add this email to GalsaLia?" +
					"\r\nSubject: " + OutlookUtils.GetSubject(iMail), @"GalsaLia Email Manager Add-in",
					MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question))
				{
				case DialogResult.Yes:					iResult = 100; break;            // Yes
				case DialogResult.No:					iResult = 101; break;            // No
				case DialogResult.Cancel:				iResult = 102; break;            // Cancel
				}

				// The old message box has no checkbox, so batch mode is always turned off on this
				// path.
				_bDoAll = false;
			}

			if(targetWindow != null)
			{
				Marshal.ReleaseComObject(targetWindow);
			}
			return iResult;
		}

		/// <summary>
		/// Builds the prompt body. A mail item gets a "To:" line followed by "Subject:"; any other
		/// item gets only the subject line. For example, To "Sales" with subject "Q3" gives "To:
		/// Sales", a newline, then "Subject: Q3".
		/// </summary>
		private static string GetEmailDescription(object iMail)
		{
			string sReturn = "Subject: " + OutlookUtils.GetSubject(iMail);
			var mailItem = iMail as Microsoft.Office.Interop.Outlook._MailItem;
			return (mailItem != null? "To: " + mailItem.To + Environment.NewLine : string.Empty) + sReturn;
		}

		/// <summary>
		/// Loads email options into properties
		/// </summary>
		public void LoadEmOptions()
		{
			Log.Debug(" LoadEMOptions");
			// The daemon delay from settings becomes the timer interval in milliseconds, so it
			// takes effect on the next send.
			_tMDaemon.Interval = Settings.Instance.DaemonDelay;
			Log.Debug($" Mail Daemon Delay: {Settings.Instance.DaemonDelay}");
			Log.Debug($" Host Major Version: {HostMajorVersion}");
			// On host major version 12 both command bars are flagged for use with the ribbon; on
			// every other version they are not.
			if(HostMajorVersion == 12)
			{
				this.ExplorerStandardToolbar.UseForRibbon = true;
				this.ExplorerMenuToolBar.UseForRibbon = true;
			}
			else
			{
				this.ExplorerStandardToolbar.UseForRibbon = false;
				this.ExplorerMenuToolBar.UseForRibbon = false;
			}
		}

		/// <summary>
		/// Updates current Outlook message
		/// </summary>
		/// <param name="emailId"></param>
		/// <param name="sReturnValue"></param>
		public void UpdateMessage(string emailId, string sReturnValue)
		{
			// Handles one result written back by GalsaLia. It acts only when the item can still be
			// found and the value is "HNEMRTS"; in that case it brings Outlook forward and offers
			// Move to Inbox (100) or Delete (101). Any other dialog result leaves the item where
			// it is.
			object iMail = null;
			try
			{
				try
				{
					iMail = OutlookApp.Session.GetItemFromID(emailId);
				}
				catch(Exception e)
				{
					Log.Debug(e,$"Potential race condition detected: Could not retrieve mail item with id {emailId}, it must have been removed previously");
					iMail = null;
				}

				if(iMail == null || sReturnValue != "HNEMRTS")
				{
					return;
				}

				// The Explorers collection is read for its count and released at once; an explorer
				// is activated if one exists, otherwise the active inspector.
				var explorers = OutlookApp.Explorers;
				var explorerCount = explorers.Count;
				Marshal.ReleaseComObject(explorers);
				if(explorerCount > 0)
				{
					Outlook._Explorer activeExplorer = OutlookApp.ActiveExplorer();
					activeExplorer.Display();
					activeExplorer.Activate();
					Marshal.ReleaseComObject(activeExplorer);
				}
				else
				{
					var inspectors = OutlookApp.Inspectors;
					var inspectorCount = inspectors.Count;
					Marshal.ReleaseComObject(inspectors);
					if(inspectorCount > 0)
					{
						Outlook._Inspector activeInspector = OutlookApp.ActiveInspector();
						activeInspector.Activate();
						Marshal.ReleaseComObject(activeInspector);
					}
				}

				_emrtsDialog.Content = "Subject: " + OutlookUtils.GetSubject(iMail);

				var iCurWindow = OutlookApp.ActiveWindow();
				var iResult = _emrtsDialog.Show(GetOutlookWindowHandle(iCurWindow));
				Marshal.ReleaseComObject(iCurWindow);
				Outlook._MailItem movedItem = null;
				switch (iResult)
				{
				case 100: // Move
					var inboxFolder = GalsaLiaFolderLocator.GetInboxFolder();
					movedItem = OutlookUtils.MailMove((Outlook._MailItem)iMail, inboxFolder);
					OutlookUtils.ReleaseCom("UpdateMessage.inboxFolder", ref inboxFolder);
					break;
				case 101: // Delete
					// HNDlg=N is written before the move, so when the item arrives in Deleted
					// Items, OnAddToFolder returns early and does not queue it for another delete
					// prompt.
					OutlookUserProperty.Set(iMail, "HNDlg", "N");
					var deleteFolder = GalsaLiaFolderLocator.GetDeletedFolder(null);
					movedItem = OutlookUtils.MailMove((Outlook._MailItem)iMail, deleteFolder);
					OutlookUtils.ReleaseCom("UpdateMessage.delFolder", ref deleteFolder);
					break;
				}
				OutlookUtils.ReleaseCom("UpdateMessage.movedItem", ref movedItem);
			}
			finally
			{
				// Released in finally, so the early return above and any exception also free the
				// item.
				OutlookUtils.ReleaseCom("UpdateMessage.iMail", ref iMail);
			}
		}


		/// <summary>
		/// Removes message from pending
		/// </summary>
		public void RemoveFromPending()
		{
			// Each subkey under this key stands for one item handed to GalsaLia. A subkey with a
			// "Return Value" is consumed: in Instant File mode its value goes to UpdateMessage,
			// and the subkey is then deleted. Subkeys without one stay for the next poll by
			// ReturnTimerTimer.
			using(var pendingPathKey = Registry.CurrentUser.OpenSubKey("Software\\ixsalia\\GalsaLia Email Manager\\", true))
			{
				// A missing key means nothing has been queued, so there is nothing to do.
				if(pendingPathKey == null) return;

				// The names are read once before the loop, so deleting subkeys inside it does not
				// disturb the iteration.
				var pendingPaths = pendingPathKey.GetSubKeyNames();
				try
				{
					foreach(var path in pendingPaths)
					{
						var file = pendingPathKey.OpenSubKey(path, false);
						if(file == null) continue;

						object sReturnValue = null;
						try
						{
							sReturnValue = file.GetValue("Return Value");
						}
						catch(Exception e)
						{
							Log.Error(e, $"{nameof(RemoveFromPending)} threw an exception");
						}
						if(sReturnValue != null)
						{
							if(Settings.Instance.IsMessageSend)
							{
								UpdateMessage(file.GetValue("Original Email ID").ToString(),
									file.GetValue("Return Value").ToString());
							}
							// The subkey is closed before DeleteSubKey removes it from its parent.
							file.Close();
							pendingPathKey.DeleteSubKey(path);
						}
						else
						{
							file.Close();
						}
					}
				}
				finally
				{
					pendingPathKey.Close();
				}
			}
		}

		/// <summary>
		/// Disables Email Manager
		/// </summary>
		public void DisableEmailManager()
		{
			// Hides every GalsaLia menu, button and ribbon group and unhooks ItemSend, so sends
			// are no longer tagged or prompted. The folder sinks and other event handlers stay
			// attached, and _addinDisabled stops the inspector handler from showing the group
			// again.
			Log.Debug(" DisableEmailManager");
			adxCommandBarButton8.Visible = false;
			adxCommandBarButton8.Enabled = false;
			adxCommandBarPopup1.Visible = false;
			adxCommandBarPopup1.Enabled = false;
			adxRibbonGroup2.Visible = false;
			adxInspectRibbonGroup.Visible = false;
			// Removing a newly created delegate works, because delegates compare equal by target
			// and method.
			adxOutlookAppEvents.ItemSend -= new ADXOlItemSend_EventHandler(this.AdxOutlookAppEventsItemSend);

			_addinDisabled = true;
		}

		/// <summary>
		/// Sends Email to GalsaLia
		/// </summary>
		/// <param name="item"></param>
		/// <param name="endOfGroup"> is this the last email to be sent</param>
		/// <param name="pressedFromWithinOpenEmailWindow"></param>
		/// <param name="mailEntryId">the mail's EntryId only to be used as fallback if the mail is no longer saved in a variable. empty by default</param>
		public void SendToGalsaLia(object item, bool endOfGroup, bool pressedFromWithinOpenEmailWindow = false, string mailEntryId = "")
		{
			// Files one item in a fixed order. A DRAMEVEX item already marked filed is only moved.
			// Otherwise an offline prompt may appear, HNDesc gets a placeholder and HNDlg=Y is
			// set. Cloud mode then opens the online window and stops, and DRAMEVEX mode may prompt
			// and stop. Remaining items are moved, saved to .msg, registered and queued for the
			// command line. Errors are logged, not shown.
			Outlook._MailItem mailItem = null;
			Microsoft.Office.Interop.Outlook.MailItem dramevexMailItem = null;
			// Null items are ignored before any property or state is touched.
			if(item == null) return;

			// True only when the item was reloaded here by entry ID; this method then owns that
			// reference and releases it in finally.
			var shouldCleanItem = false;
			try
			{
				if(_useDramevex)
				{
					var hasAlreadyBeenAddedToDramevex = OutlookUserProperty.HasValueTrue(item, "HNAlreadyFiled");
					if(hasAlreadyBeenAddedToDramevex)
					{
						using(var persister = new GalsaLiaMailItemPersistence(item as Outlook._MailItem, false))
						{
							persister.MoveItemToGalsaLiaFolder();
						}

						return;
					}
				}

				// The offline prompt appears only in on-premise mode, when the connection is down
				// and the setting asks for it; filing carries on after it closes.
				if(!_useCloud && !Connection.Instance.IsConnected && Settings.Instance.IsOfflinePrompt)
				{
					using(var offlineTaskForm = new TfOfflinePrompt { Item = item })
					{
						offlineTaskForm.ShowDialog();
					}
				}

				// Check to see if hnDesc is unset, and try to set to flag first time
				if(OutlookUserProperty.Get(item, "HNDesc", "") == "" && !OutlookUserProperty.Set(item, "HNDesc", "@@HNDESC@@"))
				{
					// When the placeholder write fails and no entry ID was given, processing
					// continues with the current reference.
					if(!string.IsNullOrEmpty(mailEntryId))
					{
						Log.ForContext("Exception", Environment.StackTrace).Error("We have lost reference to the mail item and it will not save to GalsaLia, trying the EntryID");
						// The reference that failed is released before it is replaced by the item
						// reloaded from the session.
						OutlookUtils.ReleaseCom("SendToGalsaLia.LostRef.item", ref item);
						shouldCleanItem = true;
						item = OutlookApp.Session.GetItemFromID(mailEntryId);
						if (OutlookUserProperty.Set(item, "HNDesc", "@@HNDESC@@") == false)
						{
							Log.ForContext("Exception", Environment.StackTrace).Error("Still failed to add email to GalsaLia, alerting user");
							MessageBox.Show("Cannot add your email to GalsaLia at this time, please try again", @"GalsaLia Email Manager Add-in", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
							throw new EGalsaLiaException($"Lost reference to the mail item, cannot save to GalsaLia");
						}
					}
				}

				// HNDlg=Y is set before the item is moved so OnAddToFolder does not prompt again
				// when it arrives in the GalsaLia folder.
				OutlookUserProperty.Set(item, "HNDlg", "Y");
				// Non-mail items leave mailItem null, so the finally block below skips closing
				// them.
				mailItem = item as Outlook._MailItem;

				if(_useCloud)
				{
					SendEmailToGalsaLiaOnline(mailItem);
					return;
				}

				if(_useDramevex)
				{
					if(!OutlookUserProperty.HasValue(item, "HNAlreadyFiled"))
					{
						dramevexMailItem = item as Microsoft.Office.Interop.Outlook.MailItem;
						var dramevexPromptResult = ShowAddGalsaLiaXEmailDialog(dramevexMailItem);
						// AddedToDRAMEVEX (103) means "set aside" or already added by this user: the item is moved
						// without being saved to a .msg file.
						if(dramevexPromptResult == Constants.csDramevexResultAddedToDRAMEVEX)
						{
							using(var persister = new GalsaLiaMailItemPersistence(mailItem, false))
							{
								persister.MoveItemToGalsaLiaFolder();
							}
						}
						// Only the ProfileInDRAMEVEX result goes on to the .msg save below. Every
						// other result returns here, including AddedToDRAMEVEX after the move-only
						// step above.
						if(dramevexPromptResult != Constants.csDramevexResultProfileInDRAMEVEX)
						{
							return;
						}
					}
				}

				// moves the item to galsalia and saves it as an .msg file
				using(var persister = new GalsaLiaMailItemPersistence(mailItem, _useCloud))
				{
					persister.MoveItemToGalsaLiaFolder();

					var sItemPath = persister.SaveItemToMsgFile();
					persister.AddItemToRegistryForHnop(sItemPath);

					// An empty path stops this item before it is added to _sParameters; the catch
					// below only logs the error.
					if(string.IsNullOrEmpty(sItemPath))
						throw new Exception("SaveItem returned an empty path.");

					// If not using Instant File, add the file to sParameters
					if(!Settings.Instance.IsMessageSend)
					{
						// Each item appends a quoted /A argument; _sParameters accumulates across
						// a batch and is cleared in AddToGalsaLia after a successful launch.
						_sParameters += @" /A """ + sItemPath + @"""";
					}
				}

				// If connected, start the tAddTimer to do everything
				if(endOfGroup && Connection.Instance.IsConnected)
				{
					// For example, three selected items call this with endOfGroup false, false,
					// true, so _sParameters holds three /A arguments and _tAdd fires once. When
					// disconnected the timer is not armed and the arguments stay queued.
					_tAdd.Enabled = true;
				}
			}
			catch(System.Exception e)
			{
				Log.Error(e,"An error occurred sending to GalsaLia");
			}
			finally
			{
				// Closing with olDiscard drops unsaved inspector changes. The close is skipped
				// when the command came from the open email window, so that window stays open.
				if(mailItem != null)
				{
					try
					{
						if(!pressedFromWithinOpenEmailWindow)
						{
							mailItem.Close(Outlook.OlInspectorClose.olDiscard);
						}
					}
					catch (System.Exception e)
					{
						Log.Error(e, "Trying to close mailitem after sending to GalsaLia.");
					}
				}

				if(dramevexMailItem != null)
				{
					try
					{
						if(!pressedFromWithinOpenEmailWindow)
						{
							dramevexMailItem.Close(Microsoft.Office.Interop.Outlook.OlInspectorClose.olDiscard);
						}
					}
					catch (System.Exception e)
					{
						Log.Error(e, "Trying to close dramevexMailItem after sending to GalsaLia.");
					}
				}

				// Releases the item that was reloaded by entry ID, which this method owns.
				if(shouldCleanItem)
				{
					OutlookUtils.ReleaseCom("SendToGalsaLia.mailItem", ref mailItem);
				}
			}
		}


		/// <summary>
		/// Cloud filing is handed entirely to the modal DocumentDetailsWindow built from the mail;
		/// nothing is returned or checked here.
		/// </summary>
		private void SendEmailToGalsaLiaOnline(Outlook._MailItem mail)
		{
			var parameters = new DocumentDetailsParameters(mail);
			var window = new DocumentDetailsWindow(parameters);
			window.ShowDialog();
		}

		/// <summary>
		/// Returns one of the Constants.csDramevexResult codes. When the mail carries
		/// DRAMEVEXEmailProperties written for the current user and it is not a deleted item, the
		/// window is not shown: the earlier create-record choice is reused and AddedToDRAMEVEX is
		/// returned.
		/// </summary>
		private int ShowAddGalsaLiaXEmailDialog(Microsoft.Office.Interop.Outlook._MailItem mail,
			bool sent = false, bool deleted = false, bool multiple = false)
		{
			// The dialog is shown in a system-aware DPI context so that it renders at 96dpi/100%

			using (var dpiBlock = new DPIContextBlock(DPIHelper.DPI_AWARENESS_CONTEXT_SYSTEM_AWARE))
			{
				var parameters = new DramevexAddDetailsParameters(mail, sent, deleted, multiple, _useDarkMode);

				// A deleted item is always prompted, even if it carries earlier DRAMEVEX properties.
				var previouslyAdded = OutlookUserProperty.HasValue(mail, "DRAMEVEXEmailProperties") && !deleted;
				if (previouslyAdded)
				{
					// The property holds JSON written when the email was filed before; it is
					// parsed to compare the recorded sender with the current user.
					var dramevexEmailProperties = JsonConvert.DeserializeObject<DramevexEmailProperties>(OutlookUserProperty.Get(mail, "DRAMEVEXEmailProperties", ""));
					// Previous DRAMEVEX choices are reused only when the same user filed the email;
					// otherwise the dialog is shown.
					if (dramevexEmailProperties.SentByEmail == OutlookUtils.GetCurrentUserEmail())
					{
						parameters.DramevexCreateRecord = dramevexEmailProperties.DramevexCreateRecord;
					}
					else
					{
						previouslyAdded = false;
					}
				}

				using (var window = new DramevexAddWindow(parameters))
				{
					if (Environment.OSVersion.Version.Major >= 10)
					{
						// Windows 10 builds from 18985 use one dark-mode attribute constant and
						// earlier builds the other. The 4-byte value written is 1 for dark and 0
						// for light.
						var attribute = Environment.OSVersion.Version.Build >= 18985 ? Constants.DWMWA_USE_IMMERSIVE_DARK_MODE : Constants.DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1;
						var valueToSet = _useDarkMode ? 1 : 0;
						DwmSetWindowAttribute(window.Handle, attribute, ref valueToSet, 4);
					}

					// skip dialog if previously added by this user
					if (previouslyAdded)
					{
						return Constants.csDramevexResultAddedToDRAMEVEX;
					}

					var result = window.ShowDialog();

					switch (result)
					{
					// DramevexAddWindow's DialogResult values are mapped onto the same 100-104 codes
					// used by the TaskDialog paths.
					case DialogResult.Abort: return Constants.csDramevexResultProfileInDRAMEVEX;
					case DialogResult.No: return Constants.csDramevexResultSkip;
					case DialogResult.Cancel: return Constants.csDramevexResultSkipAll;
					case DialogResult.Retry: return Constants.csDramevexResultCancelSend;
					case DialogResult.OK: return Constants.csDramevexResultAddedToDRAMEVEX;
					// Any dialog result not listed above is treated as Skip.
					default: return Constants.csDramevexResultSkip;
					}
				}
			}
		}

		/// <summary>
		/// Sends the items selected in the active explorer to GalsaLia
		/// </summary>
		public void SendSelection()
		{
			// Files every item selected in the active explorer with one SendToGalsaLia call each.
			// Reading Selection is guarded because it can throw; in that case the empty-selection
			// error is shown through AdxComAddInModuleError.
			var explorer = OutlookApp.ActiveExplorer();
			Outlook.Selection selection = null;

			try
			{
				selection = explorer.Selection;
			}
			catch(Exception e)
			{
				Log.Debug(e, "An error occurred determining selection");
			}

			object selectedItem = null;
			try
			{
				if(selection == null || selection.Count == 0)
					throw new EGalsaLiaException("No Items Selected. Unable to Send to GalsaLia.");

				// Outlook collections are 1-based, so the loop runs from 1 to Count. Only the last
				// item passes endOfGroup true; for 3 items the calls get false, false, true, and
				// GalsaLia is launched once.
				for(int i = 1; i <= selection.Count; i++)
				{
					try
					{
						bool isLastItem = i == selection.Count;
						selectedItem = selection.Item(i);
						Log.Debug("SendToGalsaLia from SendSelection");
						SendToGalsaLia(selectedItem, isLastItem);
					}
					finally
					{
						// Each item is released as soon as it is handled, even when SendToGalsaLia
						// throws.
						OutlookUtils.ReleaseCom("SendSelection.item", ref selectedItem);
					}
				}
			}
			catch(Exception e)
			{
				AdxComAddInModuleError(new ADXErrorEventArgs(e));
			}
			finally
			{
				OutlookUtils.ReleaseCom("SendSelection.selection", ref selection);
				OutlookUtils.ReleaseCom("SendSelection.explorer", ref explorer);
			}
		}

		/// <summary>
		/// Switches the GalsaLia menu popup and its Add button together; a failure is only logged.
		/// </summary>
		public void GalsaLiaItEnabled(bool bEnabled)
		{
			try
			{
				this.adxCommandBarPopup1.Enabled = bEnabled;
				this.adxCommandBarButton2.Enabled = bEnabled;
			}
			catch(Exception e)
			{
				Log.Error(e, "Failed when enabling command bar popup and button");
			}
		}

		/// <summary>
		/// Called from both AddinBeginShutdown and Quit, so it can run twice. The lists are simply
		/// cleared again, and the null check on _fList makes the sink teardown happen only once.
		/// </summary>
		private void EmailManagerBeginShutdown()
		{
			try
			{
				_deletedMailItemCollection.Clear();
				_sentMailItemCollection.Clear();
				ServiceCache.DisposeOfCaches();

				// The static Outlook references are cleared so that no other code keeps using the
				// application object after shutdown.
				OutlookApplication.Current = null;
				OutlookApplication.SecurityManager = null;
				OutlookUtils.ReleaseCom("EmailManagerBeginShutdown._mCurrent", ref this._mCurrent);

				if(_fList != null)
				{
					// forces itemsEvents to remove their connection to outlook and therefore release their COM pointers
					for (var i = 0; i < this._fList.Count; i++)
					{
						this._fList[i].RemoveConnection();
						this._fList[i] = null;
					}
					_fList = null;
				}
			}
			catch(Exception e)
			{
				Log.Warning(e, "Error occurred shutting down email manager");
			}
		}

		/// <summary>
		/// Files the item in the active inspector as a one-item group and releases it afterwards;
		/// withinOpenEmailWindow stops SendToGalsaLia from closing that window.
		/// </summary>
		private void SendActiveInspector(bool withinOpenEmailWindow)
		{
			Log.Debug(" SendActiveInspector");
			var mail = OutlookUtils.GetItemFromActiveInspector();
			
			Log.Debug("SendToGalsaLia from SendActiveInspector");
			SendToGalsaLia(mail, true, withinOpenEmailWindow);
			OutlookUtils.ReleaseCom("SendActiveInspector.item", ref mail);
		}

		/// <summary>
		/// LoadEmOptions runs again only when ShowOptions returns true, so the daemon interval and
		/// command bar mode follow the saved options.
		/// </summary>
		private void EmailManagerOptions()
		{
			Log.Debug(" EmailManagerOptions");
			if(Settings.Instance.ShowOptions())
			{
				LoadEmOptions();
				// In DRAMEVEX mode an empty user name after changing options disables the manager.
				if(_useDramevex && string.IsNullOrEmpty(AppState.DramevexUserName))
				{
					DisableEmailManager();
				}
			}
		}

		/// <summary>
		/// Downloads the update manifest at AutoUpdateVersionPath and reads the entry for the
		/// AutoUpdateTrack key as feature flags. Any failure, whether network, parse or a missing
		/// track, yields flags with IdentityEnabled false. The download is synchronous and runs on
		/// the startup path.
		/// </summary>
		private RemoteFeatureFlags GetRemoteFeatureFlags()
		{
			try
			{
				var webClient = new WebClient();
				var url = ConfigurationManager.AppSettings["AutoUpdateVersionPath"];
				var track = ConfigurationManager.AppSettings["AutoUpdateTrack"];
				var updateData = webClient.DownloadString(url);
				var jsonObj = JToken.Parse(updateData);
				return JsonConvert.DeserializeObject<RemoteFeatureFlags>(jsonObj[track].ToString());
			}
			catch (Exception e)
			{
				Log.Warning(e, "Unable to fetch feature flags from AutoUpdate json file.");
				return new RemoteFeatureFlags
				{
					IdentityEnabled = false
				};
			}
		}

		#region AddinExpress Events

		/// <summary>
		/// Startup sequence. Being async void, it returns to Add-in Express at the first await, and
		/// the remaining steps run later. On-premise mode needs an install path, while cloud and
		/// DRAMEVEX modes need a successful login. Every failure path ends in DisableEmailManager.
		/// </summary>
		async void AdxComAddInModuleAddInStartupComplete(object sender, System.EventArgs e)
		{
			// Exceptions left unhandled on this thread's WPF dispatcher are sent to the same error
			// dialog as the add-in's own errors.
			System.Windows.Threading.Dispatcher.CurrentDispatcher.UnhandledException += CurrentDispatcher_UnhandledException;
			// Caliburn.Micro needs a platform provider before any of its services are used.
			PlatformProvider.Current = new DefaultPlatformProvider();
			// Forces TLS 1.2 for later web requests, including the feature-flag download just
			// below.
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			// The shared static references must be set before any helper such as OutlookUtils or
			// GalsaLiaFolderLocator is used.
			OutlookApplication.Current = OutlookApp;
			OutlookApplication.SecurityManager = SecurityManager;
			LogBootstrapper.Bootstrap(OutlookApp.Version);

			_useCloud = AppState.IsCloud;
			_useDramevex = AppState.IsDramevex;
			_features = GetRemoteFeatureFlags();
			AppState.IdentityEnabled = _features.IdentityEnabled;

			bool valid;

			// Dark mode is read only when the sender is exactly this module type.
			if(sender.GetType() == typeof(AddinModule))
			{
				var cur = sender as AddinModule;
				if(cur != null)
				{
					_useDarkMode = cur.OfficeColorScheme == AddinExpress.MSO.OfficeColorScheme.msoschemeBlack;
				}
			}

			Log.Debug("Bootstrapping the reporting engine");
			ReportBaseData.Bootstrap(OutlookApp.Version, _useCloud);

			// Must run before any call to AdxComAddInModuleError, which uses _errTaskDialog; that
			// includes the catch at the end of this method.
			InitializeTaskDialogs();
			try
			{
				var sGalsaLiaPath = GalsaLiaUtils.GetGalsaLiaPath();
				// Read GALSALIA.INI
				if (!_useCloud)
				{
					var sGalsaLiaIni = sGalsaLiaPath + GalsaliaIni;
					var sDramevexIni = sGalsaLiaPath + DramevexIni;
					// GALSALIA.INI is preferred; AppConfig.ini is the fallback, opened with the
					// second argument set to true.
					IniFile = File.Exists(sGalsaLiaIni) ? new IniFile(sGalsaLiaIni, false) : new IniFile(sDramevexIni, true);
				}

				// In on-premise mode a non-empty install path is the only check; in the other
				// modes the login below replaces this value.
				valid = !string.IsNullOrEmpty(sGalsaLiaPath);
				// Cloud and DRAMEVEX modes continue without a local install path; on-premise mode needs
				// one.
				if ((_useCloud || _useDramevex) | valid)
				{
					_sEmName = Assembly.GetExecutingAssembly().Location;

					if(_useCloud || _useDramevex)
					{
						// In cloud and DRAMEVEX modes valid now reflects only the login result.
						valid = await AppState.LoginAsync();
					}
					
					if(valid)
					{
						if(_useCloud)
						{
							// fetch firm id for data partitioning when running any report
							try
							{
								var firmSettings = await ServiceCache.ApiAccess.GetUsersFirmSettingsAsync();
								// The firm ID is added to every later usage report, so it is
								// fetched before any reporting happens.
								ReportBaseData.AddFirmDetails(firmSettings.FirmId);
							}
							catch(Exception ex)
							{
								MessageBox.Show($@"No GalsaLia Online subscription found for the logged in user:{Environment.NewLine}{Environment.NewLine}{AppState.DramevexUserName}{Environment.NewLine}{Environment.NewLine}Please restart Outlook and log in with a GalsaLia Online connected Contoso Systems account.",
									@"No GalsaLia Online subscription found", MessageBoxButtons.OK, MessageBoxIcon.Warning);
								Log.Warning(ex, $"Could not authenticate user {AppState.DramevexUserName} with HNO, the user is most likely not a valid HNO user.");
								// A signed-in user without an online subscription is logged out
								// and the add-in is disabled, and startup ends here.
								await AppState.LogOutAsync();
								DisableEmailManager();
								return;
							}
						}

						//Main code for startup of the addin after authentication
						adxBackstageLabelControl3.Caption = @"Version: " + Utils.GetAllFileVersionInfo(_sEmName);

						// The folder sinks are connected before the IsEMDisable check, so they
						// stay connected even when the manager is then disabled.
						SetupGalsaLiaFolders();
						LoadEmOptions();

						if(Settings.Instance.IsEMDisable)
						{
							Log.Information("Disabling Email Manager after Startup Complete");
							DisableEmailManager();
							return;
						}

						// Refresh menu state for the current folder
						if(OutlookApp.Explorers.Count > 0)
						{
							// Passing null disables the GalsaLia menu until the first real folder
							// switch.
							AdxComAddInModuleOlExplorerFolderSwitch(null, null);
						}

						// An EnvironmentType of "Local", in any letter case, skips the update
						// check.
						if(!AppState.Settings.AppSettings.Settings["EnvironmentType"].Value.Equals("Local", StringComparison.InvariantCultureIgnoreCase))
						{
							Log.Debug(_useCloud
								? "Checking for available Email Manager GalsaLia Online updates"
								: "Checking for available Email Manager GalsaLia OnPremise updates");

							// In on-premise mode the update is unpacked to the TempInstallPath
							// from the GALSALIA section of the INI; cloud mode passes an empty
							// path.
							await CheckForUpdates(
								AppState.Settings.AppSettings.Settings["AutoUpdateVersionPath"].Value,
								AppState.Settings.AppSettings.Settings["AutoUpdateTrack"].Value,
								_useCloud
									? string.Empty
									: IniFile.Read("GALSALIA", "TempInstallPath"));
						}
						else
						{
							Log.Information($"Local environment, auto-update skipped");
						}
					}
					else
					{
						if (!_useDramevex)
						{
							var warningMessage = _useCloud ? "sign into GalsaLia Online" : "use Email Manager with HNOP, galsaLiaBrownCow is false";
							Log.Warning("Failed to {WarningMessage}. Disabling email manager...", warningMessage);
						}
						// A failed DRAMEVEX login disables the manager without the warning log.
						DisableEmailManager();
					}
				}
				else
				{
					Log.Warning("Email manager not set to use cloud but could not detect GalsaLia installation. Disabling email manager...");
					DisableEmailManager();
				}
			}

			catch(Exception ex)
			{
				// Any startup exception disables the menus first and then shows the error dialog.
				Log.Error(ex, "GalsaLia Email Manager crashed on startup");
				DisableEmailManager();
				AdxComAddInModuleError(new ADXErrorEventArgs(ex));
			}
			
		}
		
		/// <summary>
		/// Runs one UpdaterClient update pass for this assembly against the given manifest and
		/// track, and disposes the client when it finishes.
		/// </summary>
		private static async Task CheckForUpdates(string updatePathUri, string updateTrack,string tempInstallPath)
		{
			var updateToken = string.Empty;
			using (var updaterClient = new UpdaterClient(Assembly.GetExecutingAssembly(), updatePathUri, updateTrack, updateToken, tempInstallPath, "", 1))
			{
				await updaterClient.PerformUpdateAsync();
			}
		}

		private void CurrentDispatcher_UnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
		{
			AdxComAddInModuleError(new ADXErrorEventArgs(e.Exception));
		}

		/// <summary>
		/// Builds the three reusable dialogs. Their button IDs 100 and 101 match the codes the
		/// callers switch on. ShowAddEmailDialog overwrites _hnTaskDialog's instruction and content
		/// before each show.
		/// </summary>
		private void InitializeTaskDialogs()
		{
			Log.Debug(" InitializeTaskDialogs");
			_emrtsDialog = new TaskDialog
				{
					Buttons = new[]
						{
							new TaskDialogButton(100, "&Move to Inbox"),
							new TaskDialogButton(101, "&Delete"),
						},
					DefaultButton = 100,
					WindowTitle = "GalsaLia Email Manager Add-in",
					MainInstruction =
						"The Filing Wizard in GalsaLia was cancelled",
					CommonButtons = TaskDialogCommonButtons.None,
					AllowDialogCancellation = true,
					MainIcon = TaskDialogIcon.Information

				};

			_hnTaskDialog = new TaskDialog
				{
					Buttons = new[]
						{
							new TaskDialogButton(100,"&Yes"),
							new TaskDialogButton(101,"&No"),
						},
					DefaultButton = 100,
					WindowTitle = "GalsaLia Email Manager Add-in",
					MainInstruction =
						"The Filing Wizard in GalsaLia was cancelled",
					CommonButtons = TaskDialogCommonButtons.None,
					AllowDialogCancellation = true,
					MainIcon = TaskDialogIcon.Information
				};

			_errTaskDialog = new TaskDialog
				{
					Buttons = new[]
						{
							new TaskDialogButton(100,"&Dismiss"),
						},
					DefaultButton = 100,
					WindowTitle = "GalsaLia Email Manager Add-in",
					MainInstruction = "GalsaLia Email Manager Error",
					CommonButtons = TaskDialogCommonButtons.None,
					AllowDialogCancellation = false,
					MainIcon = TaskDialogIcon.Information
				};
		}

		private void AdxComAddInModuleAddInBeginShutdown(object sender, System.EventArgs e)
		{
			EmailManagerBeginShutdown();
		}

		/// <summary>
		/// Logs the error, shows it in _errTaskDialog with the active Outlook window as owner, and
		/// marks it handled.
		/// </summary>
		internal void AdxComAddInModuleError(ADXErrorEventArgs e)
		{
			Log.Error(e.ADXError, "An unhandled exception occurred during execution");
			// Errors whose message is exactly "The operation failed." are logged but show no
			// dialog; e.Handled is still set in every case.
			if(e.ADXError.Message != "The operation failed.")
			{
				_iErrorCount += 1;

				_errTaskDialog.Content = FormatException(e.ADXError);

				// Add error reporting button if necessary
				TaskDialogButton[] buttons;
				// For example, the fifth error raises the count to 5 and adds the button. If the
				// user only dismisses it, the count stays at 5 or above, so the next error shows
				// the button again.
				if(_iErrorCount >= 5)
				{
					buttons = _errTaskDialog.Buttons;
					var errReportBtn = new TaskDialogButton { ButtonText = "&Report Errors", ButtonId = 101 };
					Array.Resize(ref buttons, buttons.Length + 1);
					buttons[buttons.Length - 1] = errReportBtn;
					_errTaskDialog.Buttons = buttons;
				}

				var targetWindow = OutlookApp.ActiveWindow();
				var hWnd = GetOutlookWindowHandle(targetWindow);
				if(targetWindow != null)
				{
					Marshal.ReleaseComObject(targetWindow);
				}

				if(_errTaskDialog.Show(hWnd) == 101)
				{
					_iErrorCount = 0;
				}

				// Remove error reporting button if necessary
				buttons = _errTaskDialog.Buttons;
				// Drops the last button whenever more than one is present, bringing the dialog
				// back to its single Dismiss button.
				if(buttons.Length > 1)
				{
					Array.Resize(ref buttons, buttons.Length - 1);
				}
				_errTaskDialog.Buttons = buttons;
			}
			e.Handled = true;
		}

		/// <summary>
		///  Formats error message for error taskDialog.
		/// </summary>
		/// <param name="exception">Runtime Exception</param>
		/// <param name="contextInformation">Additional information</param>
		/// <returns></returns>
		private static string FormatException(System.Exception exception, params string[] contextInformation)
		{
			// Recurses into InnerException, so each nested level appears under its own "Inner
			// exception:" heading.
			StringBuilder builder = new StringBuilder();
			builder.AppendLine(exception != null ? exception.Format() : "An unspecified (null) error occurred.");

			if(contextInformation.Length > 0)
			{
				builder.AppendLine("Additional information:");
				foreach (string info in contextInformation)
				{
					builder.AppendFormat("  - {0}", info);
				}
			}

			// show the inner exception details if available.
			// recuring.
			if(exception != null && exception.InnerException != null)
			{
				builder.AppendLine().AppendLine("Inner exception:").AppendLine(FormatException(exception.InnerException));
			}

			return builder.ToString();
		}

		/// <summary>
		/// Marks newly received mail items with HNSent = N
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="entryIDCollection">comma delimited string of entry ids</param>
		private void adxOutlookAppEvents_NewMailEx(object sender, string entryIDCollection)
		{
			// Tags each new mail item with HNSent=N. Items that cannot be fetched or are not
			// MailItem objects are skipped, and each fetched item is released.
			Outlook.NameSpace nameSpace = null;
			if(string.IsNullOrEmpty(entryIDCollection))
			{
				return;
			}

			// For example, "id1,id2" gives two lookups; one failed lookup does not stop the other.
			var mailIds = entryIDCollection.Split(',');
			try
			{
				nameSpace = OutlookApp.GetNamespace("MAPI");
				if(nameSpace == null)
				{
					return;
				}
				for (var i = 0; i < mailIds.Length; i++)
				{
					object  item = null;
					try
					{
						item = nameSpace.GetItemFromID(mailIds[i]);
					}
					catch (System.Exception e)
					{
						Log.Debug("Failed to retrieve mail item by id from new mail handler, this may be a false positive, continuing.", e);
					}

					if(item is null)
					{
						continue;
					}

					if(item is Outlook.MailItem)
					{
						OutlookUserProperty.Set(item, "HNSent", "N");
					}
					OutlookUtils.ReleaseCom("NewMailEx.outlookItem", ref item);
				}
			}
			catch (System.Exception e)
			{
				Log.Error(e,"Failed to process new inbox email in NewMailEx. Length of entry ids: {LengthOfEntryIds}", mailIds.Length);
			}
			finally
			{
				OutlookUtils.ReleaseCom("NewMailEx.nameSpace", ref nameSpace);
			}
		}

		/// <summary>
		/// Routes a mail item that landed in a watched folder by the folder's entry ID. Outbox is
		/// ignored. GalsaLia folders file items not yet prompted. Sent Items files items marked at
		/// send time, or queues or ignores the rest. Deleted Items queues the item for the delete
		/// prompt. Non-mail items are ignored.
		/// </summary>
		internal void OnAddToFolder(Outlook.MAPIFolder targetFolder, object addinExpressItem)
		{
			if(!(addinExpressItem is Outlook._MailItem)) return;
			var mailItem = (Outlook._MailItem) addinExpressItem;
			var targetFolderEntryId = targetFolder.EntryID;

			Outlook.NameSpace nameSpace = null;
			Outlook.MAPIFolder outBoxFolder = null;
			Outlook.MAPIFolder deleteFolder = null;
			Outlook.MAPIFolder folder = null;
			Outlook.MAPIFolder recFolder = null;
			Outlook.MAPIFolder sentFolder = null;
			Outlook.MAPIFolder outlookSentItemsFolder = null;

			try
			{
				nameSpace = OutlookUtils.GetNameSpace(OutlookApplication.Current);
				outlookSentItemsFolder = GalsaLiaFolderLocator.GetSentFolder(nameSpace);
				// An item marked HNDoNotFile that reaches Sent Items returns before any other
				// folder is looked up.
				if(targetFolderEntryId == outlookSentItemsFolder.EntryID && OutlookUserProperty.HasValue(addinExpressItem, "HNDoNotFile"))
				{
					return;
				}
				outBoxFolder = GalsaLiaFolderLocator.GetOutboxFolder(nameSpace);
				deleteFolder = GalsaLiaFolderLocator.GetDeletedFolder(nameSpace);
				folder = GalsaLiaFolderLocator.LocateOrCreate(nameSpace);
				recFolder = GalsaLiaFolderLocator.GetGalsaLiaRecievedFolder(nameSpace);
				sentFolder = GalsaLiaFolderLocator.GetGalsaLiaSentFolder(nameSpace);


				// Skip if in outbox
				if(targetFolderEntryId == outBoxFolder.EntryID)
				{
					return;
				}

				// Go to prompt for GalsaLia folder / recFolder
				if(targetFolderEntryId == folder.EntryID ||
					targetFolderEntryId == recFolder.EntryID ||
					targetFolderEntryId == sentFolder.EntryID)
				{
					// HNDlg true means the item was already prompted or filed, so moving it into a
					// GalsaLia folder must not prompt again.
					if(Settings.Instance.SettingsMessage == null || OutlookUserProperty.HasValueTrue(addinExpressItem, "HNDlg"))
					{
						return;
					}
					Log.Debug("SendToGalsaLia from OnAddToFolder - Case 1");
					// Items dropped into a GalsaLia folder without HNDlg=Y are filed as a one-item
					// group.
					SendToGalsaLia(addinExpressItem, true);
				}
				else if(targetFolderEntryId == outlookSentItemsFolder.EntryID)
				{
					Log.Debug("We are in the Sent Folder, looking at subject: {Subject}", mailItem.Subject);
					//Sent folder
					if (OutlookUserProperty.HasValueTrue(addinExpressItem, "HNSent") && OutlookUserProperty.HasValueTrue(addinExpressItem, "HNDlg"))
					{
						Log.Debug("SendToGalsaLia from OnAddToFolder - Case 2");
						// The entry ID is passed so SendToGalsaLia can reload the item if the COM
						// reference has gone stale by the time the move event fires.
						SendToGalsaLia(addinExpressItem, true, false, mailItem.EntryID);
						// Restore focus to this folder if Mail Daemon is on
						if (Settings.Instance.IsMDaemon)
						{
							// Restores the folder remembered in AdxOutlookAppEventsItemSend,
							// undoing the switch that MDaemonTimer made to Sent Items.
							OutlookUtils.SetCurrentFolder(_mCurrent);
							OutlookUtils.ReleaseCom("OnAddToFolder._mCurrent", ref this._mCurrent);
						}
					}
					else if(Settings.Instance.ScanSentEmailFromExternalDevice)
					{
						_sentMailItemCollection.Add(new EmailTransferProperties { EntryId = mailItem.EntryID, IsCtrlPressed = false });

						// Switching the timer off and on restarts its 2.5 s countdown, so a burst
						// of synced sent items is prompted together once the items stop arriving.
						_sentItemsTimer.Enabled = false;
						_sentItemsTimer.Enabled = true;
					}
					else
					{
						// no point prompting for bulk email being sent by an external device
						IgnoreSentEmail(addinExpressItem);
					}
				}
				else if(targetFolderEntryId == deleteFolder.EntryID)
				{
					//Deleted folder
					//Queue the item for the delete prompt
					if(OutlookUserProperty.HasValueFalse(addinExpressItem, "HNDlg"))
					{
						// HNDlg=N marks an item that has already been answered, such as one
						// deleted through UpdateMessage, so it is not queued again.
						return;
					}

					if(Settings.Instance.IsDelDisabled)
					{
						return;
					}

					// The countdown is stopped while the queue changes. The finally block re-arms
					// it unless DeleteTimer is draining the queue, in which case the running loop
					// picks up the new ID.
					_tDelete.Enabled = false;
					try
					{
						try
						{
							// A late-bound EntryID read works for any Outlook item type, not only
							// mail.
							var itemMailEntryId = addinExpressItem
								.GetType()
								.InvokeMember("EntryID", BindingFlags.GetProperty, null, addinExpressItem, null);

							if (itemMailEntryId == null)
							{
								Log.Debug($"InvokeMember failed for {nameof(OnAddToFolder)}");
								return;
							}

							var id = itemMailEntryId.ToString();
							if (!_deletedMailItemCollection.Contains(id))
							{
								_deletedMailItemCollection.Add(id);
							}
						}
						catch (System.Exception ex)
						{
							Log.Error(ex, $"Error in {nameof(OnAddToFolder)}, invoking member EntryID and adding to items collection");
						}
					}
					finally
					{
						if(!_bDeleteTimerRunning)
						{
							_tDelete.Enabled = true;
						}
					}
				}
			}
			catch(System.Exception e)
			{
				AdxComAddInModuleError(new ADXErrorEventArgs(e));
			}
			finally
			{
				OutlookUtils.ReleaseCom("OnAddToFolder.outboxFolder", ref outBoxFolder);
				OutlookUtils.ReleaseCom("OnAddToFolder.delFolder", ref deleteFolder);
				OutlookUtils.ReleaseCom("OnAddToFolder.folder", ref folder);
				OutlookUtils.ReleaseCom("OnAddToFolder.mRec", ref recFolder);
				OutlookUtils.ReleaseCom("OnAddToFolder.mSent", ref sentFolder);
				OutlookUtils.ReleaseCom("OnAddToFolder.sentFolder", ref outlookSentItemsFolder);
				OutlookUtils.ReleaseCom("OnAddToFolder.nameSpace", ref nameSpace);
			}
		}

		/// <summary>
		/// Event handler for sending items from the current outlook email
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="sendEvent"></param>
		private void AdxOutlookAppEventsItemSend(object sender, ADXOlItemSendEventArgs sendEvent)
		{
			// Marks every outgoing mail item with HNSent=Y. Then, depending on settings and the
			// Ctrl key, it prompts, quick-files (HNDlg=Y) or leaves the item unmarked. The filing
			// itself happens later, when OnAddToFolder sees the item in Sent Items. Non-mail items
			// are ignored.
			if(!(sendEvent.Item is Outlook._MailItem)) return;

			try
			{
				var mailItem = (Outlook._MailItem)sendEvent.Item;
				OutlookUserProperty.Set(sendEvent.Item, "HNSent", "Y");

				// Exclude 'Task Completed:' responses and meeting requests / responses
				if((OutlookUtils.GetSubject(mailItem).Contains("Task Completed:") & mailItem.To == null)
					|| (mailItem.Class == Outlook.OlObjectClass.olTaskRequest
					&& mailItem.Class == Outlook.OlObjectClass.olMeetingRequest))
				{
					return;
				}

				// The Ctrl state is read at send time, so holding Ctrl while sending either skips
				// the prompt or files without one, depending on the setting.
				var isCtrlDown = Keyboard.IsCtrlDown();

				// Check if Always Prompt Send Email & not ctrldown
				if(Settings.Instance.IsSendAlwaysCtrlPrompt && !isCtrlDown)
				{
					// Ask to send & switch folders
					var iResult = ShowAddEmailDialog('S', sendEvent.Item, 0);
					switch(iResult)
					{
					// HNDlg=Y makes OnAddToFolder file the item when it reaches Sent Items.
					case 100:   // Yes
						AddEmailPropertiesForSentEmail(sendEvent);
						UsageReporting.Report(new FileSentEmailToGalsaLiaEvent(true));
						break;

					// HNDoNotFile=Y makes OnAddToFolder return early when the item reaches Sent
					// Items.
					case 101:   // No
						IgnoreSentEmail(sendEvent.Item);
						UsageReporting.Report(new FileSentEmailToGalsaLiaEvent(false));
						break;

					case 102: // Return to Email
						// Cancelling the send leaves the message open for editing; no GalsaLia
						// properties are set.
						sendEvent.Cancel = true;
						break;
					}
				}
				else
				{
					// Quick-filing happens when the setting is never to prompt, or always-prompt
					// with Ctrl held; otherwise no filing properties are written.
					if (Settings.Instance.IsSendNeverPrompt || (Settings.Instance.IsSendAlwaysCtrlPrompt && isCtrlDown))
					{
						// quickfiling. no prompt because the preference is never to prompt, or to quick file when ctrl is down
						AddEmailPropertiesForSentEmail(sendEvent);
						UsageReporting.Report(new FileSentEmailToGalsaLiaEvent(true));
					}
					else
					{
						UsageReporting.Report(new FileSentEmailToGalsaLiaEvent(false));
					}
				}

				// Without Mail Daemon, nothing more is done after the send.
				if(!Settings.Instance.IsMDaemon) return;
				//If Mail Daemon is turned on, force outlook to stay in its current folder
				OutlookUtils.ReleaseCom("AdxOutlookAppEventsItemSend._mCurrent", ref this._mCurrent);
				// The previously remembered folder was released just above, so only one folder
				// reference is held at a time.
				_mCurrent = OutlookUtils.GetCurrentFolder();
				_tMDaemon.Enabled = true;
				Log.Debug("Mail Daemon: Enabled");
			}
			catch(System.Exception ex)
			{
				Log.Warning(ex, "An error occurred in the item send handler");
			}
		}

		/// <summary>
		/// HNDlg=Y marks the item for filing once it is in Sent Items, and HNDoNotFile is reset to
		/// an empty string. In DRAMEVEX mode HNAlreadyFiled is written as "N" unless alreadyFiled
		/// is true.
		/// </summary>
		private void AddEmailPropertiesForSentEmail(ADXOlItemSendEventArgs sendEvent, bool alreadyFiled = false)
		{
			OutlookUserProperty.Set(sendEvent.Item, "HNDlg", "Y");
			OutlookUserProperty.Set(sendEvent.Item, "HNDoNotFile", string.Empty);

			if(_useDramevex)
			{
				OutlookUserProperty.Set(sendEvent.Item, "HNAlreadyFiled", alreadyFiled? "Y" : "N");
			}
		}

		private static void IgnoreSentEmail(object item)
		{
			OutlookUserProperty.Set(item, "HNDoNotFile", "Y");
		}

		/// <summary>
		/// Quit triggers the cleanup only when the module is set to shut down with Outlook;
		/// otherwise AddinBeginShutdown handles it.
		/// </summary>
		private void AdxOutlookAppEventsQuit(object sender, System.EventArgs e)
		{
			Log.Debug(" adxOutlookAppEventsQuit");
			if(OutlookShutdownBehavior == OutlookShutdownBehavior.ShutdownOnOutlookQuit)
			{
				EmailManagerBeginShutdown();
			}
		}

		/// <summary>
		/// Startup calls this with a null explorer, which leaves currentFolder null and disables
		/// the menu.
		/// </summary>
		private void AdxComAddInModuleOlExplorerFolderSwitch(object sender, object explorer)
		{
			Outlook.MAPIFolder currentFolder = null;
			bool isEnabled = false;

			try
			{
				var mExplorer = explorer as Outlook._Explorer;
				if(mExplorer != null)
				{
					currentFolder = mExplorer.CurrentFolder;
				}
				// The menu is enabled only for mail folders other than one named "GalsaLia"; the
				// name check ignores case.
				isEnabled = currentFolder != null
					&& currentFolder.DefaultItemType == Microsoft.Office.Interop.Outlook.OlItemType.olMailItem
					&& !string.Equals(currentFolder.Name, "GalsaLia", StringComparison.CurrentCultureIgnoreCase);
				GalsaLiaItEnabled(isEnabled);
			}
			catch(Exception e)
			{
				Log.Error(e, $"Failed when detecting explorer folder");
			}
			finally
			{
				OutlookUtils.ReleaseCom("AdxComAddInModuleOlExplorerFolderSwitch.currentFolder", ref currentFolder);
			}
		}

		private void AdxComAddInModuleOlInspectorActivate(object sender, object inspector, string folderName)
		{
			// When the add-in is disabled, the ribbon group keeps the hidden state
			// DisableEmailManager gave it.
			if(this._addinDisabled || adxInspectRibbonGroup == null || folderName == null)
			{
				return;

			}
			// do not show inspector ribbon in the email received folder, sent folder and galsalia folder
			this.adxInspectRibbonGroup.Visible =
				!folderName.EndsWith(@"Received Email")
				&& !folderName.EndsWith(@"Sent Email")
				&& !folderName.EndsWith(@"GalsaLia");
		}

		#endregion

		#region Timer Tick Events

		/// <summary>
		/// One-shot: the timer disables itself before the launch, so a failed launch is reported
		/// once and is not retried until another group end arms the timer again.
		/// </summary>
		private void AddTimer(object sender, System.EventArgs e)
		{
			Log.Debug(" tAddTimer");
			try
			{
				_tAdd.Enabled = false;
				if(!AddToGalsaLia())
				{
					throw new EGalsaLiaException("Unable to add email(s) to GalsaLia");
				}
			}
			catch(Exception ex)
			{
				AdxComAddInModuleError(new ADXErrorEventArgs(ex));
			}
		}

		/// <summary>
		/// Drains the delete queue, prompting or filing each item by setting. For example, with 3
		/// queued items the user ticks "all" and picks Yes on the first: item 1 is filed with
		/// endOfGroup false. Items 2 and 3 skip the prompt; item 2 gets false, and item 3, being
		/// last, clears _bDoAll and gets true, so _tAdd fires once.
		/// </summary>
		private void DeleteTimer(object sender, System.EventArgs e)
		{
			Log.Debug($" {nameof(DeleteTimer)}");
			try
			{
				_tDelete.Enabled = false;
				// Raised while the queue drains so OnAddToFolder only appends IDs and does not
				// re-arm _tDelete; it is cleared in finally, even if an exception escapes the loop.
				_bDeleteTimerRunning = true;

				// The index into the queue. Count is read again on every pass, so IDs that
				// OnAddToFolder appends while a prompt is open are handled in the same run.
				var iPtr = 0;
				var confirm = false;

				// Never-prompt mode starts in batch mode, so the prompt branch is not taken.
				if (Settings.Instance.IsDelNeverPrompt)
				{
					_bDoAll = true;
				}
				
				// Process message queue
				while(iPtr <= _deletedMailItemCollection.Count - 1)
				{
					object iMail = null;
					try
					{
						iMail = OutlookApp.Session.GetItemFromID(_deletedMailItemCollection[iPtr]);
					}
					catch(Exception ex)
					{
						Log.Debug(ex, "Potential race condition detected: an exception occurred trying to retrieve item to delete with {CollectionID}, it must have been removed previously", _deletedMailItemCollection[iPtr]);
					}

					if(iMail == null)
					{
						iPtr++;
						continue;
					}

					var mailItem = iMail as Outlook.MailItem;
					// Unsent mail items, such as deleted drafts, are marked HNDlg=N and never
					// prompted.
					if(mailItem != null && !mailItem.Sent)
					{
						OutlookUserProperty.Set(iMail, "HNDlg", "N");
					}
					else if(!_bDoAll && Settings.Instance.IsDelNeverPrompt)
					{
						OutlookUserProperty.Set(iMail, "HNDlg", "Y");
						Log.Debug($"{nameof(SendToGalsaLia)} from {nameof(DeleteTimer)} - Auto Profile");
						SendToGalsaLia(iMail, !_bDoAll);
					}
					else
					{

						if(!_bDoAll && Settings.Instance.IsDelAlwaysPrompt)
						{
							Log.Debug(" tDeleteTimer !bDoAll && !Settings.Instance.IsDelNeverPrompt");
							// The count passed is the number of items still queued; for example, 5
							// queued items at index 2 give 3.
							var iResult = ShowAddEmailDialog('D',
								iMail,
								_deletedMailItemCollection.Count - iPtr);

							switch(iResult)
							{
							case 100:
							case 103:
								OutlookUserProperty.Set(iMail, "HNDlg", "Y");
								if(_useDramevex)
								{
									OutlookUserProperty.Set(iMail, "HNAlreadyFiled", iResult == 103 ? "Y" : "N");
								}
								Log.Debug($"{nameof(SendToGalsaLia)} from {nameof(DeleteTimer)} - Case 1");
								// The endOfGroup argument is !_bDoAll, so with "all" ticked this
								// item does not arm _tAdd, and the last item of the batch does it.
								SendToGalsaLia(iMail, !_bDoAll);
								break;

							case 101:   // No
								if(_bDoAll)
								{
									// Choosing No with "all" ticked sets confirm, so every
									// remaining item takes the auto-delete branch and is marked
									// HNDlg=N.
									confirm = _bDoAll;
								}
								OutlookUserProperty.Set(iMail, "HNDlg", "N");
								break;

							// 104 comes from the DRAMEVEX dialog's Cancel; it both sets "all" and
							// confirms, so every later item in the batch is marked HNDlg=N.
							case 104:
								_bDoAll = true;
								confirm = true;
								OutlookUserProperty.Set(iMail, "HNDlg", "N");
								break;
							}
						}
						else
						{
							Log.Debug(" tDeleteTimer else ");
							// When confirm is set, the remaining items are marked HNDlg=N instead
							// of being filed.
							if(!confirm)
							{
								// On the last queued item _bDoAll is cleared first, so
								// SendToGalsaLia gets endOfGroup true and _tAdd starts once for the
								// whole batch.
								if(iPtr == _deletedMailItemCollection.Count - 1)
								{
									_bDoAll = false;
								}
								Log.Debug($"{nameof(SendToGalsaLia)} from {nameof(DeleteTimer)} - Case 2");
								SendToGalsaLia(iMail, !_bDoAll);
							}
							else
							{
								// Auto delete
								OutlookUserProperty.Set(iMail, "HNDlg", "N");
							}
						}
					}

					iPtr++;
					OutlookUtils.ReleaseCom("DeleteTimer.item", ref iMail);
				}
			}
			catch(Exception ex)
			{
				// Errors reach the user only on host major versions above 10; otherwise they are
				// silently dropped.
				if(HostMajorVersion > 10)
				{
					AdxComAddInModuleError(new ADXErrorEventArgs(ex));
				}
			}
			finally
			{
				// Clear message queue
				_deletedMailItemCollection.Clear();
				_bDoAll = false;
				_bDeleteTimerRunning = false;
			}
		}

		private void MDaemonTimer(object sender, System.EventArgs e)
		{
			// Disable Mail Daemon timer
			Log.Debug(" tMDaemonTimer");
			// The timer disables itself, so it runs once per send that armed it.
			_tMDaemon.Enabled = false;
			
			//Move Current Folder to sentFolder
			var sentFolder = GalsaLiaFolderLocator.GetSentFolder(null);
			OutlookUtils.SetCurrentFolder(sentFolder);
			OutlookUtils.ReleaseCom("MDaemonTimer.sentFolder", ref sentFolder);
		}

		/// <summary>
		/// Handles finished results, then re-arms itself only while pending subkeys remain, so
		/// polling stops once GalsaLia has answered every item it was sent.
		/// </summary>
		private void ReturnTimerTimer(object sender, System.EventArgs e)
		{
			Log.Debug($" {nameof(ReturnTimerTimer)}");
			_tReturnTimer.Enabled = false;
			RemoveFromPending();

			// Opened with query rights only, which is enough to read SubKeyCount.
			var pendingFolder = Registry.CurrentUser.OpenSubKey("Software\\ixsalia\\GalsaLia Email Manager\\",
				RegistryKeyPermissionCheck.Default, System.Security.AccessControl.RegistryRights.QueryValues);

			// Check if pending folder exists and if there are any elements left
			if(pendingFolder == null) return;
			// The timer reschedules itself only while pending subkeys remain, so polling stops
			// once GalsaLia has answered every item.
			if(pendingFolder.SubKeyCount > 0)
			{
				_tReturnTimer.Enabled = true;
			}
			pendingFolder.Close();
		}

		#endregion Timer Tick Events

		#region Callback methods

		/// <summary>
		/// The Standard toolbar button and both Add buttons share SendSelection.
		/// </summary>
		private void ExplorerStandardToolbarControls0Click(object sender)
		{
			SendSelection();
		}

		private void GalsaLiaInspectorRibbonControls0Controls0Click(object sender,
			IRibbonControl control,
			bool pressed)
		{
			// The inspector ribbon button passes true, so the open email window is not closed
			// after filing.
			SendActiveInspector(true);
		}

		private void ExplorerRibbonControls0Controls0Click(object sender,
			IRibbonControl control,
			bool pressed)
		{
			SendSelection();
		}

		private void GalsaLiaBackStageControls0FirstColumn0PrimaryItem0Click(object sender, IRibbonControl control)
		{
			EmailManagerOptions();
		}
		
		/// <summary>
		/// Drains the queued external sent items, prompting for each without a Return to Message
		/// button. Items that cannot be fetched are skipped, and the queue is cleared only after
		/// the loop has run through it.
		/// </summary>
		private void _SentItemsTimer_Tick(object sender, EventArgs e)
		{
			Log.Debug("Sent Items Timer tick entry");
			try
			{
				_sentItemsTimer.Enabled = false;
				var iPtr = 0;
				while(iPtr <= _sentMailItemCollection.Count - 1)
				{
					object iMail = null;
					try
					{
						iMail = OutlookApp.Session.GetItemFromID(_sentMailItemCollection[iPtr].EntryId);
					}
					catch(Exception ex)
					{
						Log.Debug(ex, "Potential race condition detected: an exception occurred trying to retrieve sent item with {CollectionID}, it must have been removed previously", _sentMailItemCollection[iPtr].EntryId);
					}

					if(iMail == null)
					{
						iPtr++;
						continue;
					}

					// Ask to send & switch folders
					var iResult = ShowAddEmailDialog('S', iMail, _sentMailItemCollection.Count - iPtr, false);
					// 100 or 103 marks the item HNSent=Y and HNDlg=Y, and in DRAMEVEX mode sets
					// HNAlreadyFiled to "Y" only for 103, before filing it; 101 marks it not to be
					// filed. Any other result leaves the item unchanged.
					switch(iResult)
					{
					case 100:
					case 103:
						OutlookUserProperty.Set(iMail, "HNSent", "Y");
						OutlookUserProperty.Set(iMail, "HNDlg", "Y");
						if(_useDramevex)
						{
							OutlookUserProperty.Set(iMail, "HNAlreadyFiled", iResult == 103 ? "Y" : "N");
						}
						Log.Debug($"{nameof(SendToGalsaLia)} from  {nameof(_sentItemsTimer)}");
						UsageReporting.Report(new FileSentEmailToGalsaLiaEvent(true));
						SendToGalsaLia(iMail, !_bDoAll);
						break;
					case 101:   // No
						UsageReporting.Report(new FileSentEmailToGalsaLiaEvent(false));
						IgnoreSentEmail(iMail);
						break;
					}
					iPtr++;
					OutlookUtils.ReleaseCom($" {nameof(_sentItemsTimer)}.item", ref iMail);
				}

				// Clear message queue
				_sentMailItemCollection.Clear();
			}
			catch(Exception ex)
			{
				if(HostMajorVersion > 10)
				{
					AdxComAddInModuleError(new ADXErrorEventArgs(ex));
				}
			}
		}

		private void ExplorerMenuToolBarControls0Controls0Click(object sender)
		{
			SendSelection();
		}

		private void ExplorerMenuToolBarControls0Controls1Click(object sender)
		{
			Log.Debug($" {nameof(ExplorerMenuToolBarControls0Controls1Click)}");
			// The parent of the default Inbox is the top folder of its store; making it current
			// opens the store's top-level view.
			Outlook.MAPIFolder mOlTodayFolder = null;
			try
			{
				var inboxFolder = OutlookUtils.GetDefaultFolderFor(OutlookApp, Outlook.OlDefaultFolders.olFolderInbox);
				mOlTodayFolder = inboxFolder.Parent as Outlook.MAPIFolder;
				if (mOlTodayFolder != null)
				{
					OutlookUtils.SetCurrentFolder(mOlTodayFolder);
				}
				OutlookUtils.ReleaseCom("ExplorerMenuToolBarControls0Controls1Click.inboxFolder", ref inboxFolder);
			}
			finally 
			{
				OutlookUtils.ReleaseCom("ExplorerMenuToolBarControls0Controls1Click.mOlTodayFolder", ref mOlTodayFolder);
			}
		}

		private void ExplorerMenuToolBarControls0Controls2Click(object sender)
		{
			// Creates the GalsaLia folder if it is absent, then makes it current.
			var hnfolder = GalsaLiaFolderLocator.LocateOrCreate(null);
			OutlookUtils.SetCurrentFolder(hnfolder);
			OutlookUtils.ReleaseCom("ExplorerMenuToolBarControls0Controls2Click.galsaLiaFolder", ref hnfolder);
		}

		private void ExplorerMenuToolBarControls0Controls3Click(object sender)
		{
			var hnfolder = GalsaLiaFolderLocator.LocateOrCreate(null);
			// The Received Email subfolder is looked up by its display name under the GalsaLia
			// folder.
			OutlookUtils.SetCurrentFolder(hnfolder.Folders["Received Email"]);
			OutlookUtils.ReleaseCom("ExplorerMenuToolBarControls0Controls3Click.galsaLiaFolder", ref hnfolder);
		}

		private void ExplorerMenuToolBarControls0Controls4Click(object sender)
		{
			var hnfolder = GalsaLiaFolderLocator.LocateOrCreate(null);
			// The Sent Email subfolder is looked up by its display name, like Received Email
			// above.
			OutlookUtils.SetCurrentFolder(hnfolder.Folders["Sent Email"]);
			OutlookUtils.ReleaseCom("ExplorerMenuToolBarControls0Controls4Click.galsaLiaFolder", ref hnfolder);
		}

		private void ExplorerMenuToolBarControls0Controls5Click(object sender)
		{
			// The menu's options entry opens the same options flow as the backstage Settings
			// button.
			EmailManagerOptions();
		}

		#endregion
	}
}
