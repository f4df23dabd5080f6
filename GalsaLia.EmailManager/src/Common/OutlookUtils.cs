/*
 * Static helpers around the Outlook object model that move mail, find folders, read subjects and
 * addresses, save messages to disk and release COM references. Most methods get COM objects from
 * the add-in module's Outlook application, use them, and release the intermediate objects through
 * ReleaseCom, which also nulls the caller's variable. Objects they return, such as folders and
 * items, are left for the caller to release. Exchange address entries are resolved to SMTP
 * addresses by GetSmtpAddress. Reading the current user and saving a message run with Outlook
 * object-model warnings switched off only for the duration of that call.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Outlook;
using Outlook = Microsoft.Office.Interop.Outlook;
using AddinExpress.Outlook;
using GalsaLia.EmailManager.Extensions;

namespace GalsaLia.EmailManager.Common
{
    public class OutlookUtils
    {
        /// <summary>
        /// Move the mail item to the specified folder
        /// </summary>
        /// <param name="item">the mail item to move</param>
        /// <param name="destFldr">the destination folder to move the item too</param>
        internal static Outlook._MailItem MailMove(Outlook._MailItem item, MAPIFolder destFldr)
        {
            Serilog.Log.Debug(" MailMove " + destFldr.Name);
            // Returns null without moving anything when the item is null or already sits in
            // destFldr (same EntryID, see isParent). Otherwise it returns the moved item from
            // Move, which the caller owns.
            if (item != null && !isParent(destFldr, item))
            {
                return (Outlook._MailItem)item.Move(destFldr);
            }
            return null;
        }


        /// <summary>
        /// Switches the active explorer to show folder and releases the explorer reference but not
        /// folder. It needs an active explorer to exist.
        /// </summary>
        internal static void SetCurrentFolder(Outlook.MAPIFolder folder)
        {
            Serilog.Log.Debug(" SetCurrentFolder " + folder.Name);

            var explorer = AddinModule.CurrentInstance.OutlookApp.ActiveExplorer();
            explorer.CurrentFolder = folder;
            ReleaseCom(nameof(SetCurrentFolder) + ".explorer", ref explorer);
        }

        /// <summary>
        /// Builds a one-line header. When the current user is not among the recipients it lists
        /// them after "To: "; otherwise it names the sender after "From: ". For an item with no
        /// recipients the list holds only ReceivedByName. Example: with recipients A and B and
        /// current user C, the result is "To: " plus the list joined by EmailAndSentence; with
        /// recipients A and C it is "From: " plus SenderName.
        /// </summary>
        internal static string GetRecipientNames(Outlook._MailItem mailItem)
        {
            Serilog.Log.Debug(" GetRecipientNames with Mailitem");
            GalsaLia.EmailManager.Features.Com.LandLord<Outlook.Recipient> currentUser = null;
            List<string> recipientList = new List<string>();

            // The current user is read with object-model warnings disabled, and DisableWarnings
            // turns them back on even if the lookup throws.
            OutlookApplication.SecurityManager.DisableWarnings(() =>
            {
                currentUser = Features.Users.UserContext.GetCurrentUser();
            });

            if (mailItem.Recipients.Count == 0)
            {
                recipientList.Add(mailItem.ReceivedByName);
            }
            else
            {
                foreach (Recipient recipient in mailItem.Recipients)
                {
                    recipientList.Add(recipient.Name);
                }
            }

            // Matching is by display name against currentUser.Tenant.Name, using exact,
            // case-sensitive string equality.
            if (!recipientList.Contains(currentUser.Tenant.Name))
            {
                return "To: " + recipientList.EmailAndSentence();
            }
            else
            {
                return $"From: {mailItem.SenderName}";
            }
        }

        /// <summary>
        /// Picks the address the mail is filed under. With no recipients it is the sender, and with
        /// knownSent it is the first recipient. Otherwise it is the first recipient only when the
        /// sender is the current user (compared as SMTP addresses), else the sender. Any exception
        /// is logged and turns into an empty string.
        /// </summary>
        internal static string GetFilingEmail(Outlook._MailItem mailItem, bool knownSent)
        {
            try
            {
                Serilog.Log.Debug(" GetSenderEmail with MailItem");

                if (mailItem.Recipients.Count == 0)
                {
                    return mailItem.SenderEmailAddress;
                }

                if (knownSent)
                {
                    // Outlook collections are 1-based, so Recipients[1] is the first recipient.
                    return GetSmtpAddress(mailItem.Recipients[1].AddressEntry);
                }

                string currentUserEmail = GetCurrentUserEmail();
                string senderEmail = GetSmtpAddress(mailItem.Sender);

                return senderEmail == currentUserEmail ? GetSmtpAddress(mailItem.Recipients[1].AddressEntry) : senderEmail;
            }
            catch (System.Exception e)
            {
                Serilog.Log.Error(e, "Failed to retrieve filing email address for email.");
                return string.Empty;
            }
        }

        internal static string GetSmtpAddress(Outlook.AddressEntry addressEntry)
        {
            // Entries of any type other than "EX" return Address as is. Exchange entries go
            // through GetExchangeUser and its PrimarySmtpAddress.
            if (addressEntry.Type != "EX")
            {
                return addressEntry.Address;
            }

            // Both calls are made late-bound through reflection on the COM object. An entry
            // without an Exchange user yields an empty string.
            object exchangeUser = addressEntry.GetType().InvokeMember(
                        "GetExchangeUser",
                         System.Reflection.BindingFlags.InvokeMethod,
                         null,
                         addressEntry,
                         new object[] { });
            if (exchangeUser == null)
            {
                return string.Empty;
            }
            try
            {
                return exchangeUser.GetType().InvokeMember("PrimarySmtpAddress", System.Reflection.BindingFlags.GetProperty, null, exchangeUser, new object[] { }).ToString();
            }
            finally
            {
                // The Exchange user is released whether or not reading the property throws.
                System.Runtime.InteropServices.Marshal.ReleaseComObject(exchangeUser);
            }
        }

        internal static string GetCurrentUserEmail()
        {
            string currentUserEmail = string.Empty;
            // The lookup runs inside DisableWarnings. The result stays empty when GetSmtpAddress
            // finds no Exchange user.
            OutlookApplication.SecurityManager.DisableWarnings(() =>
            {
                GalsaLia.EmailManager.Features.Com.LandLord<Outlook.Recipient> currentUser = Features.Users.UserContext.GetCurrentUser();
                currentUserEmail = GetSmtpAddress(currentUser.Tenant.AddressEntry); 
            });

            return currentUserEmail;
        }

        internal static string GetSubject(object iMail)
        {
            Serilog.Log.Debug(" GetSubject");
            // Any object that is not a mail item becomes null here and so gets "No Subject".
            return GetSubject(iMail as Outlook._MailItem);
        }

        internal static string GetSubject(Outlook._MailItem mailItem)
        {
            Serilog.Log.Debug(" GetSubject with Mailitem");
            if (mailItem != null)
            {
                if (mailItem.Subject != null)
                {
                    return mailItem.Subject;
                }
            }

            // Reached for a null item or a null Subject. An empty but non-null subject is returned
            // unchanged above.
            Serilog.Log.Debug(" Subject empty returning the default of: No Subject");
            return "No Subject";
        }

        /// <summary>
        /// Get a named subfolder from the supplied folder
        /// </summary>
        /// <param name="aFolder">folder to get subfolder from</param>
        /// <param name="folderName">name of the subfolder to retrieve</param>
        /// <returns>The subfolder; or null if it cannot be found</returns>
        internal static Outlook.MAPIFolder GetSubFolderFromName(Outlook.MAPIFolder aFolder, string folderName)
        {
            Serilog.Log.Debug(" GetSubFolderFromName aFolder=" + aFolder.Name);
            Outlook.MAPIFolder subFolder = null;
            Outlook.Folders folders = aFolder.Folders;
            // The Folders indexer throws when no subfolder has that name; the error is logged and
            // null is returned instead.
            try
            {
                subFolder = folders[folderName];
            }
            catch (System.Exception e)
            {
                Serilog.Log.Error(e, "An error occurred getting subfolder by name");
            }

            // Only the Folders collection is released, and the subfolder found is returned for the
            // caller to release.
            ReleaseCom(nameof(GetSubFolderFromName) + ".folders", ref folders);
            return subFolder;
        }

        internal static bool isParent(Outlook.MAPIFolder Folder, object iItem)
        {
            Serilog.Log.Debug(" isParent Folder=" + Folder.Name);
            object parentFolder = null;
            Outlook._MailItem MailItem = null;
            // Stays false for a non-mail item, a null parent or a parent that is not a MAPIFolder.
            // It is true only when the parent's EntryID equals Folder's.
            bool result = false;
            try
            {
                MailItem = iItem as Outlook._MailItem;
                if (MailItem != null)
                {
                    parentFolder = MailItem.Parent;
                    if (parentFolder != null)
                    {
                        if (parentFolder is Outlook.MAPIFolder)
                        {
                            result = (parentFolder as Outlook.MAPIFolder).EntryID == Folder.EntryID;
                        }
                    }
                }
                Serilog.Log.Debug(" isParent ok");
            }
            finally
            {
                // The parent is released even when reading it throws. For a non-mail item
                // parentFolder is still null, so ReleaseCom only logs that.
                ReleaseCom($"{nameof(isParent)}.{nameof(parentFolder)}", ref parentFolder);
            }

            Serilog.Log.Debug(" isParent Result=" + result.ToString());
            return result;
        }


        internal static Outlook.MAPIFolder GetCurrentFolder()
        {
            Serilog.Log.Debug(" GetCurrentFolder");
            Outlook.MAPIFolder vRetVal = null;
            Outlook.Explorer explorer = AddinModule.CurrentInstance.OutlookApp.ActiveExplorer();
            // Returns null when no explorer is active. The folder returned is the caller's to
            // release.
            if (explorer != null)
            {
                vRetVal = explorer.CurrentFolder;

                ReleaseCom(nameof(GetCurrentFolder) + ".explorer", ref explorer);
            }

            return vRetVal;
        }

        internal static void ActivateActiveExplorer()
        {
            Serilog.Log.Debug(" ActivateActiveExplorer");
            Outlook.Explorers explorers = AddinModule.CurrentInstance.OutlookApp.Explorers;
            // The active explorer is requested only when at least one explorer exists, and the
            // Explorers collection is released either way.
            if (explorers.Count > 0)
            {
                Outlook.Explorer explorer = AddinModule.CurrentInstance.OutlookApp.ActiveExplorer();
                explorer.Activate();
                System.Runtime.InteropServices.Marshal.ReleaseComObject(explorer);
            }
            System.Runtime.InteropServices.Marshal.ReleaseComObject(explorers);
        }

        internal static bool SaveMailFile(object iMail, string oFileName)
        {
            Serilog.Log.Debug(" SaveMailFile " + oFileName);
            bool result = false;
            Outlook._MailItem mailItem = iMail as Outlook._MailItem;
            // Returns false without saving when iMail is not a mail item. Otherwise it writes
            // Outlook .msg format to oFileName.
            if (mailItem != null)
            {
                AddinModule.CurrentInstance.SecurityManager.DisableOOMWarnings = true;
                // Warnings are disabled only around SaveAs and restored in finally. If SaveAs
                // throws, the exception reaches the caller.
                try
                {
                    mailItem.SaveAs(oFileName, Outlook.OlSaveAsType.olMSG);
                }
                finally
                {
                    AddinModule.CurrentInstance.SecurityManager.DisableOOMWarnings = false;
                }
                result = true;
            }

            return result;
        }

        internal static object GetItemFromActiveInspector()
        {
            Serilog.Log.Debug(" GetItemFromActiveInspector");

            Outlook.Inspector inspector = AddinModule.CurrentInstance.OutlookApp.ActiveInspector();
            object item = null;
            // Returns null when no inspector is open. The inspector is released, but its current
            // item is left to the caller.
            if (inspector != null)
            {
                item = inspector.CurrentItem;

                ReleaseCom(nameof(GetItemFromActiveInspector) + "." + nameof(inspector), ref inspector);
            }

            return item;
        }

        /// <summary>
        /// Release the supplied com object
        /// </summary>
        /// <typeparam name="T">Type inside the interop ref</typeparam>
        /// <param name="comName">name of the object as you want it to display in the logs</param>
        /// <param name="comObj">com object to release; it points to null afterwards</param>
        /// <param name="reportOnNulls">set to false to not log when a release is requested but the object is null or not a com object</param>
        /// <returns>The reference count left after the release</returns>
        internal static int ReleaseCom<T>(string comName, ref T comObj, bool reportOnNulls = true) where T : class
        {
            // Stays 0 when nothing is released, so a null or non-COM argument also returns 0.
            int comRefCountAfter = 0;
            if (comObj != null && System.Runtime.InteropServices.Marshal.IsComObject(comObj))
            {
                comRefCountAfter = System.Runtime.InteropServices.Marshal.ReleaseComObject(comObj);
                if (comRefCountAfter < 0)
                {
                    Serilog.Log.Debug("{ComName} com release id: {ComReferenceID} (zero means the object is totally released)", comName, comRefCountAfter);
                }
                else
                {
                    Serilog.Log.Debug("{ComName} com release id: {ComReferenceID} (zero means the object is totally released)", comName, comRefCountAfter);
                }
            }
            else if (reportOnNulls)
            {
                Serilog.Log.Debug("Cannot release com object {ComName} as its null or not a comobject.", comName);
            }
            // The caller's variable is set to null in every case, so it cannot be used after the
            // release.
            comObj = null;
            return comRefCountAfter;
        }

        internal static Outlook.MAPIFolder GetDefaultFolderFor(Outlook._Application app, Outlook.OlDefaultFolders defaultFolder)
        {
            // Gets the MAPI namespace, looks the folder up through the NameSpace overload, and
            // releases the namespace before returning the folder, which the caller owns.
            Outlook.NameSpace outlookNameSpace = app.GetNamespace("MAPI");
            Outlook.MAPIFolder folder = GetDefaultFolderFor(outlookNameSpace, defaultFolder);
            ReleaseCom("OutlookUtils.GetDefaultFolderFor.ns", ref outlookNameSpace);
            return folder;
        }

        internal static Outlook.MAPIFolder GetDefaultFolderFor(Outlook.NameSpace ns, Outlook.OlDefaultFolders defaultFolder)
        {
            return ns.GetDefaultFolder(defaultFolder);
        }

        internal static Outlook.NameSpace GetNameSpace(Outlook._Application app)
        {
            // Unlike the overloads beside it, this one does not release the namespace; it returns
            // the namespace to the caller.
            return app.GetNamespace("MAPI");
        }

        internal static Outlook.MAPIFolder GetFolderFromEntryId(Outlook._Application app, string entryId, string storeId)
        {
            // Follows the same pattern as GetDefaultFolderFor: the namespace is released, and the
            // folder found by entry and store id goes to the caller.
            Outlook.NameSpace outlookNameSpace = app.GetNamespace("MAPI");
            Outlook.MAPIFolder folder = GetFolderFromEntryId(outlookNameSpace, entryId, storeId);
            ReleaseCom("OutlookUtils.GetFolderFromEntryId.ns", ref outlookNameSpace);
            return folder;
        }

        internal static Outlook.MAPIFolder GetFolderFromEntryId(Outlook.NameSpace ns, string entryId, string storeId)
        {
            return ns.GetFolderFromID(entryId, storeId);
        }
    }
}
