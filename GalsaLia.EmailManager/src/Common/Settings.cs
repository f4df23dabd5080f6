/*
 * Keeps the add-in's settings as user properties on one mail item in the folder returned by
 * GalsaLiaFolderLocator, and caches decoded flags in fields. The singleton constructor finds or
 * creates that item, then reads each setting property once so every backing field matches what is
 * stored. Each getter re-reads its stored value and refreshes its field. Each setter writes the
 * property on the item and updates the field. The Is* properties only return fields, so they show
 * the result of the last get or set.
 */
using System;
using System.Runtime.InteropServices;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace GalsaLia.EmailManager.Common
{
  class Settings
  {
    /// <summary>
    /// Settings item from GetSettingsMessage, or null when no folder was found; every Get/Set
    /// helper reads or writes user properties on it, so it must be assigned before any setting is
    /// touched.
    /// </summary>
    object iSettingsMessage;
    static Settings instance;

    /// <summary>
    /// Mode codes stored under HNDeleteOptions and HNSendOptions. A stored value outside 0..3
    /// matches no case in SetDeleteOptions/SetSendOptions, so all four flags of that group stay
    /// false.
    /// </summary>
    const int opAPrompt = 0;
    const int opCPrompt = 1;
    const int opNPrompt = 2;
    const int opDPrompt = 3;

    bool isDelAlwaysPrompt;
    bool isDelCtrlPrompt;
    bool isDelNeverPrompt;
    bool isDelDisabled;

    bool isSendAlwaysPrompt;
    bool isSendCtrlPrompt;
    bool isSendNeverPrompt;
    bool isSendDisabled;

    bool isOfflinePrompt;
    bool isMessageSend;

    bool isEMDisable;
    bool isEMDisableInspec;
    bool isEMOldDialog;
    bool isMDaemon;
    bool _scanSentEmailFromExternalDevice;

    /// <summary>
    /// Reads every setting only for its side effect of filling the cached fields. If any read
    /// throws, the rest are skipped and their fields keep their default of false. The error is
    /// logged and the instance is still published.
    /// </summary>
    Settings()
    {
      try
      {
        iSettingsMessage = GetSettingsMessage();
        // Must follow the assignment above, since each getter reads iSettingsMessage.
        var i = Delete;
        i = Send;
        var b = OfflinePrompt;
        i = SendMethod;
        b = Disable;
        b = DisableInspec;
        b = OldDialog;
        b = Daemon;
        i = DaemonDelay;
        b = ScanSentEmailFromExternalDevice;
      }
      catch (Exception e)
      {
        Serilog.Log.Error(e, "An error occurred constructing settings");
      }
      instance = this;
    }

    object GetSettingsMessage()
    { // get item with saved settings
      Outlook.Items itms = null;
      Outlook.MAPIFolder galsaLiaFolder = GalsaLiaFolderLocator.LocateOrCreate(null);

      try
      {
        if (galsaLiaFolder != null)
        {
          itms = galsaLiaFolder.Items;
          // Outlook Items collections are 1-based, hence 1..Count inclusive.
          for (int i = 1; i <= itms.Count; i++)
          {
            object itm = itms.Item(i);
            if (OutlookUtils.GetSubject(itm) == "GalsaLia Email Manager Settings Message")
            {
              // The match is returned unreleased because the caller keeps it. Items that do not
              // match are released below.
              return itm;
            }
            System.Runtime.InteropServices.Marshal.ReleaseComObject(itm);
          }
        }
        // If no item with the settings subject exists, a new one is created; without the folder
        // there is none.
        return galsaLiaFolder != null ? CreateSettingsMessage(galsaLiaFolder) : null;
      }
      finally
      {
        // Runs on every exit, including the early return, so the Items collection and folder are
        // always released.
        OutlookUtils.ReleaseCom(nameof(GetSettingsMessage) + ".items", ref itms, true);
        OutlookUtils.ReleaseCom(nameof(GetSettingsMessage) + ".galsaLiaFolder", ref galsaLiaFolder, true);
      }
    }

    /// <summary>
    /// Adds a mail item to hnFolder, marks it with the settings subject, HNDlg=Y and read state,
    /// then saves and closes it. It then looks in Drafts for items with that subject and moves each
    /// one into hnFolder. The last moved item is returned, or null if the add failed or nothing in
    /// Drafts matched.
    /// </summary>
    object CreateSettingsMessage(Outlook.MAPIFolder hnFolder)
    {
      object newItem = null;
      Outlook.MAPIFolder defaultFolder = null;
      object draftItem = null;
      object moved = null;

      Outlook.Items folderItems = hnFolder.Items;
      try
      {
        try
        {
          newItem = folderItems.Add(Outlook.OlItemType.olMailItem);
        }
        catch (Exception e)
        {
          // The add failure goes to the add-in error handler only when the host major version is
          // above 10; otherwise it is swallowed. Either way newItem stays null, the mail block is
          // skipped and null is returned.
          if (AddinModule.CurrentInstance.HostMajorVersion > 10)
          {
            AddinModule.CurrentInstance.AdxComAddInModuleError(new AddinExpress.MSO.ADXErrorEventArgs(e));
          }
        }
        finally
        {
          // Released here so the variable can be reused for the Drafts items at the step below.
          OutlookUtils.ReleaseCom(nameof(CreateSettingsMessage) + ".folderItems1", ref folderItems, true);
        }

        var mail = newItem as Outlook._MailItem;
        if (mail != null)
        {
          mail.Subject = "GalsaLia Email Manager Settings Message";
          mail.UnRead = false;
          OutlookUserProperty.Set(newItem, "HNDlg", "Y");
          mail.Save();
          mail.Close(Outlook.OlInspectorClose.olSave);

          // The freshly saved item is searched for in Drafts by subject rather than used directly.
          defaultFolder = OutlookUtils.GetDefaultFolderFor(AddinModule.CurrentInstance.OutlookApp, Outlook.OlDefaultFolders.olFolderDrafts);
          folderItems = defaultFolder.Items;
          if (folderItems.Count > 0)
          {
            for (int i = 1; i <= folderItems.Count; i++)
            {
              draftItem = folderItems.Item(i);
              if (OutlookUtils.GetSubject(draftItem) == "GalsaLia Email Manager Settings Message")
              {
                // When several drafts match, the earlier move result is released so that only the
                // last moved item is kept and returned.
                if (moved != null)
                  Marshal.ReleaseComObject(moved);
                moved = OutlookUtils.MailMove((Outlook._MailItem)draftItem, hnFolder);
              }
              OutlookUtils.ReleaseCom(nameof(CreateSettingsMessage) + ".item1", ref draftItem, true);
            }
          }
          OutlookUtils.ReleaseCom(nameof(CreateSettingsMessage) + ".mail", ref mail, true);
        }
      }
      finally
      {
        OutlookUtils.ReleaseCom(nameof(CreateSettingsMessage) + ".folder", ref defaultFolder, true);
        OutlookUtils.ReleaseCom(nameof(CreateSettingsMessage) + ".folderItems2", ref folderItems, true);
        OutlookUtils.ReleaseCom(nameof(CreateSettingsMessage) + ".item2", ref draftItem, true);
      }

      return moved;
    }

    // init settings instance
    public static Settings Instance
    {
      // The first access runs the private constructor, which also assigns instance itself; later
      // calls reuse it.
      get
      {
        if (instance == null)
        {
          instance = new Settings();
        }
        return instance;
      }
    }

    int GetIntValue(string code, int defaultValue)
    {
      // The default is passed both as the fallback string to Get and as the fallback to
      // StrToIntDef, so a missing or unparsable value gives the default. Example: HNMDaemonDelay
      // absent gives "1500", then 1500.
      return Utils.StrToIntDef(OutlookUserProperty.Get(iSettingsMessage, code, defaultValue.ToString()), defaultValue);
    }

    bool GetBooleanValue(string code, bool defaultValue)
    {
      // Same double fallback as GetIntValue. The default is turned into "True" or "False" before
      // parsing.
      return Utils.StrToBoolDef(OutlookUserProperty.Get(iSettingsMessage, code, defaultValue.ToString()), defaultValue);
    }

    void SetIntValue(string code, int value)
    {
      OutlookUserProperty.Set(iSettingsMessage, code, value.ToString());
    }

    void SetBooleanValue(string code, bool value)
    {
      OutlookUserProperty.Set(iSettingsMessage, code, value.ToString());
    }

    /// <summary>
    /// Clears all four delete flags, then sets the ones for iValue. Codes 0 and 1 set the same
    /// pair, so both make IsDelAlwaysPrompt true. Example: 2 sets only isDelNeverPrompt, and 3 sets
    /// only isDelDisabled.
    /// </summary>
    void SetDeleteOptions(int iValue)
    {
      isDelAlwaysPrompt = false;
      isDelCtrlPrompt = false;
      isDelNeverPrompt = false;
      isDelDisabled = false;

      switch (iValue)
      {
        case opAPrompt:
          isDelAlwaysPrompt = true;
          isDelCtrlPrompt = true;
          break;

        case opCPrompt:
          isDelAlwaysPrompt = true;
          isDelCtrlPrompt = true;
          break;

        case opNPrompt:
          isDelNeverPrompt = true;
          break;

        case opDPrompt:
          isDelDisabled = true;
          break;
      }
    }

    /// <summary>
    /// Same decoding as SetDeleteOptions, applied to the send flags.
    /// </summary>
    void SetSendOptions(int iValue)
    {
      isSendAlwaysPrompt = false;
      isSendCtrlPrompt = false;
      isSendNeverPrompt = false;
      isSendDisabled = false;

      switch (iValue)
      {
        case opAPrompt:
          isSendAlwaysPrompt = true;
          isSendCtrlPrompt = true;
          break;

        case opCPrompt:
          isSendAlwaysPrompt = true;
          isSendCtrlPrompt = true;
          break;

        case opNPrompt:
          isSendNeverPrompt = true;
          break;

        case opDPrompt:
          isSendDisabled = true;
          break;
      }
    }

    public object SettingsMessage { get { return iSettingsMessage; } } // returns settings item or null

    // delete mode access functions
    public bool IsDelAlwaysPrompt { get { return isDelAlwaysPrompt || isDelCtrlPrompt; } }
    /// <summary>
    /// These read only the cached flags. They stay false until Delete has been read or set, which
    /// the constructor does.
    /// </summary>
    public bool IsDelNeverPrompt { get { return isDelNeverPrompt; } }
    public bool IsDelDisabled { get { return isDelDisabled; } }

    // send mode access functions
    public bool IsSendAlwaysCtrlPrompt { get { return isSendAlwaysPrompt || isSendCtrlPrompt; } }
    public bool IsSendNeverPrompt { get { return isSendNeverPrompt; } }
    public bool IsSendDisabled { get { return isSendDisabled; } }
    public bool IsMessageSend { get { return isMessageSend; } }

    public bool IsOfflinePrompt { get { return isOfflinePrompt; } }
    public bool IsEMDisable { get { return isEMDisable; } }
    public bool IsEMDisableInspec { get { return isEMDisableInspec; } }
    public bool IsEMOldDialog { get { return isEMOldDialog; } }
    public bool IsMDaemon { get { return isMDaemon; } }

    /// <summary>
    /// The getter folds a stored 1 into 0 before decoding and returning it. The setter stores the
    /// raw value, so setting 1 reads back as 0 while giving the same flags.
    /// </summary>
    public int Delete
    {
      get
      {
        int value = GetIntValue("HNDeleteOptions", 0);
        if (value == opCPrompt)
        {
          value = opAPrompt; // maps ALWAYS WHEN DELETING opCPrompt onto ALWAYS opAPrompt
        }
        SetDeleteOptions(value);
        return value;
      }
      set
      {
        SetIntValue("HNDeleteOptions", value);
        SetDeleteOptions(value);
      }
    }

    /// <summary>
    /// Mirrors Delete, using HNSendOptions and the send flags.
    /// </summary>
    public int Send
    {
      get
      {
        int value = GetIntValue("HNSendOptions", 0);
        if (value == opCPrompt)
        {
          value = opAPrompt; // maps ALWAYS WHEN SENDING opCPrompt onto ALWAYS opAPrompt
        }
        SetSendOptions(value);
        return value;
      }
      set
      {
        SetIntValue("HNSendOptions", value);
        SetSendOptions(value);
      }
    }

    /// <summary>
    /// isMessageSend is true only for method 0; any other stored value, including one that fails to
    /// parse and falls back to 0, is handled by the same comparison.
    /// </summary>
    public int SendMethod
    {
      get
      {
        int value = GetIntValue("HNSendMethod", 0);
        isMessageSend = value == 0;
        return value;
      }
      set
      {
        SetIntValue("HNSendMethod", value);
        isMessageSend = value == 0;
      }
    }

    /// <summary>
    /// Has no cached field, so every read goes to the settings item. An absent or unparsable value
    /// gives 1500.
    /// </summary>
    public int DaemonDelay // delay in ms before performing action; default to 1.5sec
    {
      get { return GetIntValue("HNMDaemonDelay", 1500); }
      set { SetIntValue("HNMDaemonDelay", value); }
    }

    /// <summary>
    /// Like the other bool settings below, the getter reads the stored value with its default and
    /// refreshes the cached Is* field, and the setter writes the value and updates the field.
    /// </summary>
    public bool OfflinePrompt // if prompt needed when performing operation in offline mode. default to true
    {
      get
      {
        isOfflinePrompt = GetBooleanValue("HNOfflinePrompt", true);
        return isOfflinePrompt;
      }
      set
      {
        SetBooleanValue("HNOfflinePrompt", value);
        isOfflinePrompt = value;
      }
    }

    public bool Disable // disable all GalsaLia actions. default to false
    {
      get
      {
        isEMDisable = GetBooleanValue("HNDisable", false);
        return isEMDisable;
      }
      set
      {
        SetBooleanValue("HNDisable", value);
        isEMDisable = value;
      }
    }

    public bool DisableInspec // disable GalsaLia actions in Inspectors. default to false
    {
      get
      {
        isEMDisableInspec = GetBooleanValue("HNDisableInspec", false);
        return isEMDisableInspec;
      }
      set
      {
        SetBooleanValue("HNDisableInspec", value);
        isEMDisableInspec = value;
      }
    }

    public bool OldDialog // use old-style dialog
    {
      get
      {
        isEMOldDialog = GetBooleanValue("HNOldDialog", false);
        return isEMOldDialog;
      }
      set
      {
        SetBooleanValue("HNOldDialog", value);
        isEMOldDialog = value;
      }
    }

    public bool Daemon // use Daemon. default to false
    {
      get
      {
        isMDaemon = GetBooleanValue("HNMDaemon", false);
        return isMDaemon;
      }
      set
      {
        SetBooleanValue("HNMDaemon", value);
        isMDaemon = value;
      }
    }

    public bool ScanSentEmailFromExternalDevice // scan emails sent from external devices. default to true
    {
      get
      {
        _scanSentEmailFromExternalDevice = GetBooleanValue("HNScanEmail", true);
        return _scanSentEmailFromExternalDevice;
      }
      set
      {
        SetBooleanValue("HNScanEmail", value);
        _scanSentEmailFromExternalDevice = value;
      }
    }

    /// <summary>
    /// Returns true only when the options dialog closes with OK. The form is disposed in finally
    /// even if ShowDialog throws. The cached fields are not reloaded here.
    /// </summary>
    public bool ShowOptions()
    {
      bool result = false;
      GalsaLia.EmailManager.Views.TfOptions f = null;
      try
      {
        f = new GalsaLia.EmailManager.Views.TfOptions();
        if (f != null)
        {
          if (f.ShowDialog() == System.Windows.Forms.DialogResult.OK)
          {
            result = true;
          }
        }
      }
      finally
      {
        if (f != null)
        {
          f.Dispose();
        }
        f = null;
      }

      return result;
    }
  }
}
