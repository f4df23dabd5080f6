/*
 * Resolves the Outlook folders used when filing mail: Outlook's default folders through a
 * namespace, and a GalsaLia folder tree that sits beside the default Inbox under the store root.
 * Every GalsaLia getter first makes sure the whole tree exists (the top folder, then its
 * csReceived and csSent subfolders), creating what is missing. Nothing is cached, so each call
 * repeats the lookups against Outlook.
 */
using Outlook = Microsoft.Office.Interop.Outlook;

namespace GalsaLia.EmailManager.Common
{
    /// <summary>
    /// Finds the GalsaLia folder (under the root of the default store) with its Received Email and
    /// Sent Email subfolders, creating any that are missing, and Outlook's own default folders. A
    /// null namespace means the current Outlook session's.
    /// </summary>
    internal static class GalsaLiaFolderLocator
    {
        internal static Outlook.MAPIFolder LocateOrCreate(Outlook.NameSpace nameSpace)
        {
            var inbox = GetDefaultFolder(nameSpace, Outlook.OlDefaultFolders.olFolderInbox);
            // The Inbox's parent is the top of the store holding it, so the GalsaLia folder is
            // created next to the Inbox rather than inside it.
            var root = (Outlook.MAPIFolder)inbox.Parent;
            var galsaLiaFolder = LocateOrCreate(root, Constants.csGalsaLia);
            // Both subfolders are ensured on every call, even when the caller wants only one, so
            // the tree is complete afterwards; the results are not needed here.
            LocateOrCreate(galsaLiaFolder, Constants.csReceived);
            LocateOrCreate(galsaLiaFolder, Constants.csSent);
            return galsaLiaFolder;
        }

        internal static Outlook.MAPIFolder GetGalsaLiaRecievedFolder(Outlook.NameSpace nameSpace)
        {
            // The subfolder is looked up twice: once inside LocateOrCreate(nameSpace) to make sure
            // it exists, and again here to return it.
            return LocateOrCreate(LocateOrCreate(nameSpace), Constants.csReceived);
        }

        internal static Outlook.MAPIFolder GetGalsaLiaSentFolder(Outlook.NameSpace nameSpace)
        {
            return LocateOrCreate(LocateOrCreate(nameSpace), Constants.csSent);
        }

        internal static Outlook.MAPIFolder GetSentFolder(Outlook.NameSpace nameSpace)
        {
            return GetDefaultFolder(nameSpace, Outlook.OlDefaultFolders.olFolderSentMail);
        }

        internal static Outlook.MAPIFolder GetDeletedFolder(Outlook.NameSpace nameSpace)
        {
            return GetDefaultFolder(nameSpace, Outlook.OlDefaultFolders.olFolderDeletedItems);
        }

        internal static Outlook.MAPIFolder GetOutboxFolder(Outlook.NameSpace nameSpace)
        {
            return GetDefaultFolder(nameSpace, Outlook.OlDefaultFolders.olFolderOutbox);
        }

        /// <summary>
        /// Passes no namespace, so this always resolves against the current Outlook session.
        /// </summary>
        internal static Outlook.MAPIFolder GetInboxFolder()
        {
            return GetDefaultFolder(null, Outlook.OlDefaultFolders.olFolderInbox);
        }

        private static Outlook.MAPIFolder GetDefaultFolder(Outlook.NameSpace nameSpace, Outlook.OlDefaultFolders defaultFolder)
        {
            // A null namespace falls back to the namespace of OutlookApplication.Current, which
            // must already be set.
            return OutlookUtils.GetDefaultFolderFor(nameSpace ?? OutlookUtils.GetNameSpace(OutlookApplication.Current), defaultFolder);
        }

        private static Outlook.MAPIFolder LocateOrCreate(Outlook.MAPIFolder parent, string name)
        {
            // A folder is added under the parent only when the lookup by name gives null, so
            // repeated calls reuse the existing folder.
            return OutlookUtils.GetSubFolderFromName(parent, name) ?? parent.Folders.Add(name);
        }
    }
}
