using System;
using System.IO;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace GalsaLia.EmailManager.Common
{
    /// <summary>
    /// Files one mail item: moves it into the GalsaLia Received Email or Sent Email folder, saves
    /// it as a .msg file in the temp GALSALIA EMAIL FILES folder and, for the GalsaLia desktop
    /// program (not in cloud mode), records it in the registry for GalsaLia to pick up.
    /// </summary>
    internal class GalsaLiaMailItemPersistence : IDisposable
    {
        private Outlook._MailItem _mailItem;
        private readonly bool _isCloud;

        internal GalsaLiaMailItemPersistence(Outlook._MailItem mailItem, bool isCloud)
        {
            _mailItem = mailItem;
            _isCloud = isCloud;
        }

        /// <summary>
        /// Sent mail (marked HNSent or still in Sent Items) goes to Sent Email, the rest to
        /// Received Email; from here on the moved item is the one that is saved and recorded.
        /// </summary>
        internal void MoveItemToGalsaLiaFolder()
        {
            var nameSpace = OutlookUtils.GetNameSpace(OutlookApplication.Current);
            var isSent = OutlookUserProperty.HasValueTrue(_mailItem, Constants.csHNSent)
                || OutlookUtils.isParent(GalsaLiaFolderLocator.GetSentFolder(nameSpace), _mailItem);
            var folder = isSent
                ? GalsaLiaFolderLocator.GetGalsaLiaSentFolder(nameSpace)
                : GalsaLiaFolderLocator.GetGalsaLiaRecievedFolder(nameSpace);
            _mailItem = OutlookUtils.MailMove(_mailItem, folder) ?? _mailItem;
        }

        internal string SaveItemToMsgFile()
        {
            return SaveItemToMsgFile(Guid.NewGuid().ToString("N"));
        }

        internal string SaveItemToMsgFile(string fileName)
        {
            var folder = Path.Combine(Path.GetTempPath(), Constants.csGalsaLiaTempFiles.TrimEnd('\\'));
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, GalsaLiaFileNameSanitiser.SanitiseFileName(fileName) + ".msg");
            return OutlookUtils.SaveMailFile(_mailItem, path) ? path : null;
        }

        internal void AddItemToRegistryForHnop(string path)
        {
            if (_isCloud) return;
            var folder = _mailItem.Parent as Outlook.MAPIFolder;
            GalsaLiaUtils.AddRegistyEntry(_mailItem.EntryID, path, folder?.EntryID ?? string.Empty);
        }

        public void Dispose()
        {
            _mailItem = null;
        }
    }
}
