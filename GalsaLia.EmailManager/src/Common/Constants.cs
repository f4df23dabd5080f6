/*
 * Shared string, character and integer constants: registry value names, user-property names and
 * flag values, link markup, Hub API paths, theme resource paths, dialog result codes and a few
 * Win32 identifiers. Their meaning lies in how other code uses them. For example,
 * OutlookUserProperty stores csTrue and csFalse as property values, and GalsaLiaUtils builds
 * numbered registry entries under csEmailManagerRegistry.
 */
namespace GalsaLia.EmailManager.Common
{
    public class Constants
    {
        // Registry constants
        public const string csHNDelete = "HNDeleteOptions";
        public const string csHNSend = "HNSendOptions";
        public const string csHNOfflinePrompt = "HNOfflinePrompt";
        public const string csHNSendMethod = "HNSendMethod";
        public const string csHNDisable = "HNDisable";
        public const string csHNDisableInspec = "HNDisableInspec";
        public const string csHNOldDialog = "HNOldDialog";
        public const string csHNMDaemon = "HNMDaemon";
        public const string csHNScanEmail = "HNScanEmail";
        public const string ciHNMDaemon = "HNMDaemonDelay";
        public const string csHNDlg = "HNDlg";
        public const string csHNAlreadyFiled = "HNAlreadyFiled";
        public const string csDoNotFileToHN = "HNDoNotFile";
        public const string csDramevexEmailProperties = "DRAMEVEXEmailProperties";

        // GalsaLia management constants
        public const string csSubject = "GalsaLia Email Manager Settings Message";
        /// <summary>
        /// OutlookUserProperty writes "Y" by default and compares stored values against these two
        /// strings exactly. Changing them would stop values already saved on mail items from
        /// matching.
        /// </summary>
        public const string csTrue = "Y";
        public const string csFalse = "N";
        public const char csDeleteMode = 'D';
        public const char csSentMode = 'S';
        public const string csHtmlOpen = "<a href=\"O\">Click here to open in GalsaLia®</a>";
        public const string csHtmlSend = "<a href=\"S\">Add to GalsaLia®</a>";
        public const string csHNTitle = "HNTitle";
        public const string csHNDesc = "HNDesc";
        public const string csDlgSubject = "Subject: ";
        public const string csTitle = "GalsaLia Email Manager Add-in";
        public const string csGalsaLiaTempFiles = @"GALSALIA EMAIL FILES\";
        public const string csHNSent = "HNSent";
        public const string FormatStr = "%s%.4x%.4x\\%s%s";

        // Windows errors
        public const string cE_obtain = "Could not obtain version information.";
        public const string cE_error = "Error";

        // Exchange constants
        public const string csExchangeAddressType = "EX";

        // Version Info Constants
        public const string cTransString = @"\VarFileInfo\Translation";
        public const string cStringInfor = @"\StringFileInfo\";

        // Other constants
        public const string csReceived = "Received Email";
        public const string csSent = "Sent Email";
        public const string csGalsaLia = "GalsaLia";
        public const string csHNID = "HNID";
        public const string csHNPending = "HNPending";
        public const string csHNUpdateComp = "HNUpdateComp";
        public const string csSupport = "Please Contact Globex Support on 1800 000 000";
        /// <summary>
        /// Relative to HKEY_CURRENT_USER. GalsaLiaUtils.AddRegistyEntry creates a numbered subkey
        /// here, one past the highest existing number, and stores the csEmailID, csEmailFilePath
        /// and csEmailFolder values in it.
        /// </summary>
        public const string csEmailManagerRegistry = @"Software\ixsalia\GalsaLia Email Manager\";
        public const string csEmailID = "Original Email ID";
        public const string csEmailFilePath = "Temp File Path";
        public const string csEmailReturnValue = "Return Value";
        public const string csEmailFolder = "Original Folder";

        public const string csNoSubjectDefault = "No Subject";
        /// <summary>
        /// Hub API paths are relative, and csDramevexHubClientsByEmailEndpoint needs string.Format to
        /// fill in the email.
        /// </summary>
        public const string csDramevexHubDefaultLocationEndpoint = @"v2/records/defaultlocation";
        public const string csDramevexHubClientsByEmailEndpoint = @"v2/client/byemail/{0}";
        public const string csDramevexHubClientsByRecentEndpoint = @"v2/client/byrecent";
        public const string csDramevexHubCreateRecordEndpoint = @"v2/records/createrecord";
        public const string csDramevexHubUploadFileEndpoint = @"v2/records/uploadfile";

        /// <summary>
        /// WPF pack URIs of the light and dark resource dictionaries in the Local.WPFLibrary
        /// assembly.
        /// </summary>
        public const string csDramevexLightPack = @"/Local.WPFLibrary;component/Themes/DRAMEVEX.Light.xaml";
        public const string csDramevexDarkPack = @"/Local.WPFLibrary;component/Themes/DRAMEVEX.Dark.xaml";

        /// <summary>
        /// Integer result codes from 100 to 104. Each value is distinct, so a caller can tell every
        /// outcome apart.
        /// </summary>
        public const int csDramevexResultProfileInDRAMEVEX = 100;
        public const int csDramevexResultSkip = 101;
        public const int csDramevexResultCancelSend = 102;
        public const int csDramevexResultAddedToDRAMEVEX = 103;
        public const int csDramevexResultSkipAll = 104;

        // Windows Title Bar Dark Mode
        public const int DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1 = 19;
        public const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

        // Windows CSIDL
        public const int CSIDL_COMMON_APPDATA = 0x0023;
        public const int ciDebugID1 = 1;
        public const int ciDebugID2 = 2;
        /// <summary>
        /// IniFile.Read uses this as both the StringBuilder capacity and the size passed to
        /// GetPrivateProfileString, so longer INI values are cut short.
        /// </summary>
        public const int csMaxPath = 255;
    }
}
