using Microsoft.Win32;
using Serilog;
using System;

namespace GalsaLia.EmailManager.Common
{
    class GalsaLiaUtils
    {
        /// <summary>
        /// The DefaultIcon value of the galsalia URL class holds the path to the executable. It
        /// returns the folder ending in a backslash, or null if the key is missing.
        /// </summary>
        internal static string GetGalsaLiaPath()
        {
            string sGalsaLiaPath = null;

            try
            {
                RegistryKey rkBFGalsaLiaShellKey = Registry.ClassesRoot.OpenSubKey(@"galsalia\DefaultIcon", RegistryKeyPermissionCheck.ReadSubTree, System.Security.AccessControl.RegistryRights.ExecuteKey);
                if (rkBFGalsaLiaShellKey != null)
                {
                    sGalsaLiaPath = ((string)rkBFGalsaLiaShellKey.GetValue("", ""));
                    rkBFGalsaLiaShellKey.Close();
                }

                if (sGalsaLiaPath != null)
                {
                    sGalsaLiaPath = sGalsaLiaPath.Replace("\"", "");

                    // The value must end in GALSALIA.EXE, case-insensitively. A value shorter than
                    // 12 characters throws ArgumentOutOfRangeException, which is logged and
                    // rethrown like the custom exception.
                    if ((sGalsaLiaPath.Substring(sGalsaLiaPath.Length - 12, 12)).ToUpper() == "GALSALIA.EXE")
                    {
                        sGalsaLiaPath = sGalsaLiaPath.Substring(0, (sGalsaLiaPath.Length - 12));
                    }
                    else
                    {
                        throw new EGalsaLiaException(@"GalsaLia Smart Links\n\nThe Smart Links are not configured correctly or not installed.");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An exception occurred during determining the GalsaLia installation path");
                throw;
            }
            return sGalsaLiaPath;
        }

        /// <summary>
        /// Adds a numbered subkey that records an email ID, its temp file path and its folder.
        /// Failures are not caught here, and the keys are always closed.
        /// </summary>
        internal static void AddRegistyEntry(string sEmailID, string sFilePath, string sFolderID)
        {
            Log.Debug(" AddRegistyEntry");

            int index = 0;
            RegistryKey rk = null;
            RegistryKey rk2 = null;

            try
            {
                rk = Registry.CurrentUser.CreateSubKey(Constants.csEmailManagerRegistry);

                if (rk != null)
                {
                    Log.Debug(" AddRegistyEntry Reg != null");

                    // Find one that's not already in use.
                    foreach (String subKeyName in rk.GetSubKeyNames())
                    {
                        // Subkey names that are not numbers parse as 0, so they never raise the
                        // index.
                        int lIndex = Utils.StrToIntDef(subKeyName, 0);
                        if (index < lIndex)
                        {
                            index = lIndex;
                        }
                    }

                    // Go one past the highest -- safer than filling in the gaps if
                    // something goes wrong
                    index++;

                    // Create the pair of key-values the new entry.
                    Log.Debug(" AddRegistyEntry opening or creating the subkey " + index.ToString());
                    rk2 = rk.CreateSubKey(index.ToString());

                    if (rk2 != null)
                    {
                        Log.Debug(" AddRegistyEntry the subkey gets created. Setting values");
                        rk2.SetValue(Constants.csEmailID, sEmailID, RegistryValueKind.String);
                        rk2.SetValue(Constants.csEmailFilePath, sFilePath, RegistryValueKind.String);
                        rk2.SetValue(Constants.csEmailFolder, sFolderID, RegistryValueKind.String);
                    }
                }

                Log.Debug(" AddRegistyEntry. success");
            }
            finally
            {
                if (rk2 != null)
                {
                    rk2.Close();
                }

                if (rk != null)
                {
                    rk.Close();
                }
            }
        }
    }
}
