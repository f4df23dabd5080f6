/*
 * Reads single values from an INI file through the Win32 GetPrivateProfileString call. The
 * constructor decides whether the file is optional: in DRAMEVEX mode a missing file is tolerated
 * and leaves the path empty, while otherwise a blank or missing path is logged and rethrown.
 */
using Serilog;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace GalsaLia.EmailManager.Common
{
    class IniFile
    {
        [DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileString", CharSet = CharSet.Unicode)]
        private static extern uint GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, StringBuilder lpReturnedString, uint nSize, string lpFileName);

        string filePath = "";

        public IniFile(string filePath, bool isDRAMEVEX)
        {
            if (isDRAMEVEX)
            {
                // With filePath left empty, every Read returns an empty string and ignores its
                // defaultValue.
                if (!File.Exists(filePath))
                    return;

                this.filePath = filePath;
            }
            else
            {
                Log.Debug("Opening GalsaLia ini path: {IniPath}", filePath);
                try
                {
                    if (string.IsNullOrWhiteSpace(filePath))
                    {
                        throw new ArgumentException();
                    }

                    if (!File.Exists(filePath))
                    {
                        throw new FileNotFoundException();
                    }

                    this.filePath = filePath;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error finding and reading GalsaLia ini file, please check your GalsaLia Smart Links are installed.");
                    throw;
                }
            }
        }

        public string Read(string section, string key, string defaultValue = "")
        {
            if (string.IsNullOrEmpty(filePath))
                return string.Empty;

            Path.GetDirectoryName(filePath);
            // The API returns lpDefault when the section or key is absent, and it truncates values
            // longer than the buffer to fit.
            StringBuilder returnedValue = new StringBuilder(Constants.csMaxPath);
            GetPrivateProfileString(section, key, defaultValue, returnedValue, Constants.csMaxPath, filePath);
            return returnedValue.ToString();
        }
    }
}
