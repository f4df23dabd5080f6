/*
 * Reads and writes named text user properties on Outlook mail items through COM interop. Set
 * creates the property when it is absent, writes the value and saves the item. Get returns the
 * stored value as text or a caller default, and the HasValue helpers compare that text with the Y
 * and N flags from Constants. Set returns false and Get returns the default for items that are not
 * _MailItem objects. Each UserProperties and UserProperty reference taken is released in a finally
 * block or right after use.
 */
using Serilog;
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace GalsaLia.EmailManager.Common
{
    class OutlookUserProperty
    {
        internal static bool Set(object item, string sPropName, string sPropValue = Constants.csTrue)
        {
            Outlook._MailItem mailItem;
            Outlook.UserProperties userProps = null;
            Outlook.UserProperty userProp = null;

            // Empty names and non-mail items return false without touching COM.
            if (!string.IsNullOrEmpty(sPropName)                                              // Must have a Property
                && (mailItem = item as Outlook._MailItem) != null)   // and the Item is a _MailItem.
            {
                try
                {
                    userProps = mailItem.UserProperties;

                    // Item(name) gives null when no property of that name exists. In that case a
                    // text property is added, without adding it to the folder fields.
                    userProp = userProps.Item(sPropName) ?? userProps.Add(sPropName, Outlook.OlUserPropertyType.olText, false, Outlook.OlUserPropertyType.olText);

                    if (userProp != null)
                    {
                        HideCustomPropertiesWhenPrinting(userProp);
                        userProp.Value = sPropValue;
                        // The value only persists once the item is saved. True is returned only
                        // after Save succeeds; any COM error is logged and yields false.
                        mailItem.Save();
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Failed to save changes to mail item. Property: {Property} Value: {Value}.", sPropName, sPropValue);
                }
                finally
                {
                    OutlookUtils.ReleaseCom<Outlook.UserProperty>("OutlookUserProperty.Set.userProp", ref userProp);
                    OutlookUtils.ReleaseCom<Outlook.UserProperties>("OutlookUserProperty.Set.userProps", ref userProps);
                }
            }

            return false;
        }

        internal static void HideCustomPropertiesWhenPrinting(object customProperty)
        {
            const int PR_ATTR_HIDDEN = 0x00000004;
            Type t = customProperty.GetType();
            // DispID 107 is read late-bound through reflection and parsed as a long. Bit 0x4 is
            // then cleared and the result is written back through the same DispID: for example, a
            // flags value of 6 becomes 2, and 2 stays 2.
            long Flags = long.Parse(t.InvokeMember("[DispID=107]", BindingFlags.GetProperty, null, customProperty, null).ToString());
            Flags = Flags & ~PR_ATTR_HIDDEN;   //PR_ATTR_HIDDEN = 0x00000004
            object[] oParam1 = { Flags };
            t.InvokeMember("[DispID=107]", BindingFlags.SetProperty, null, customProperty, oParam1);
        }

        internal static bool HasValueTrue(object Item, string sPropName)
        {
            // Exact, case-sensitive match with "Y"; a missing property, "y" or "true" all give
            // false.
            return Get(Item, sPropName, "").Equals(Constants.csTrue);
        }

        internal static bool HasValueFalse(object Item, string sPropName)
        {
            return Get(Item, sPropName, "").Equals(Constants.csFalse);
        }

        internal static bool HasValue(object Item, string sPropName)
        {
            // True for any non-empty stored value, including "N".
            return !string.IsNullOrEmpty(Get(Item, sPropName, ""));
        }

        internal static string Get(object Item, string sPropName, string defaultValue = "")
        {
            Log.Debug(" OutlookUserProperty.Get " + sPropName);

            string sUserValue = defaultValue;

            try
            {
                Outlook.UserProperties userProps = null;
                Outlook.UserProperty userProp = null;

                if (!(Item is Outlook._MailItem))
                {
                    Log.Debug("OutlookUserProperty.Get " + sPropName + " failed because Item is not a _MailItem");
                    return sUserValue;
                }

                try
                {
                    userProps = (Item as Outlook._MailItem).UserProperties;
                    userProp = userProps.Item(sPropName);
                    if (userProp != null)
                    {
                        try
                        {
                            // A null Value throws here. The error goes to the add-in module's
                            // error handler and the default is kept.
                            sUserValue = userProp.Value.ToString();
                        }
                        catch (Exception ex)
                        {
                            AddinModule.CurrentInstance.AdxComAddInModuleError(new AddinExpress.MSO.ADXErrorEventArgs(ex));
                        }
                    }
                }
                finally
                {
                    OutlookUtils.ReleaseCom<Outlook.UserProperties>("OutlookUserProperty.Get.userProps", ref userProps);
                    OutlookUtils.ReleaseCom<Outlook.UserProperty>("OutlookUserProperty.Get.userProp: " + sPropName, ref userProp, false);
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, " OutlookUserProperty.Get.");
            }

            return sUserValue;
        }

        internal static string ShowUserProperties(object Item)
        {
            string propList = "";

            Log.Debug(" OutlookUserProperty.ShowUserProperties ");
            try
            {
                StringBuilder combined = new StringBuilder();

                // A non-mail item makes MI null, so the next line throws and the outer catch
                // returns an empty string.
                Outlook._MailItem MI = Item as Outlook._MailItem;
                Outlook.UserProperties UserProps = null;
                Outlook.UserProperty UserProp = null;

                UserProps = MI.UserProperties;

                try
                {
                    // Outlook collections are indexed from 1, so the loop runs from 1 to Count
                    // inclusive.
                    for (int i = 1; i <= UserProps.Count; i++)
                    {
                        UserProp = UserProps.Item(i);
                        if (UserProp != null)
                        {
                            combined.AppendFormat("Name: {0} \tValue: {1} \n\r", UserProp.Name, UserProp.Value);

                            // Each entry is released and nulled inside the loop, so the finally
                            // block only releases an entry left over by an exception.
                            Marshal.ReleaseComObject(UserProp);
                            UserProp = null;
                        }
                    }

                    if (combined.Length > 0)
                    {
                        propList = combined.ToString();
                    }
                }
                finally
                {
                    if (UserProps != null)
                        Marshal.ReleaseComObject(UserProps);

                    if (UserProp != null)
                        Marshal.ReleaseComObject(UserProp);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred showing user properties");
            }

            return propList;
        }
    }
}
