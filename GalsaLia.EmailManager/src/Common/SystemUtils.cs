/*
 * Reports whether Windows is a server edition by reading ProductType from the registry; only the
 * workstation value WinNT counts as non-server.
 */
using Microsoft.Win32;
using Serilog;
using System;

namespace GalsaLia.EmailManager.Common
{
    class SystemUtils
    {
        internal static bool IsServer()
        {
            string productType = string.Empty;

            try
            {
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\ProductOptions", RegistryKeyPermissionCheck.ReadSubTree, System.Security.AccessControl.RegistryRights.ExecuteKey);
                if (rk != null)
                {
                    productType = (string)rk.GetValue("ProductType", string.Empty);
                    rk.Close();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An exception occurred when determining if current machine is server");
                // If we can't determine it, we should assume that it IS a server
                return true;
            }

            // A missing key or value leaves productType empty, which is not "WinNT", so that case
            // also counts as a server, the same bias the catch above applies.
            return !productType.Equals("WinNT");
        }
    }
}
