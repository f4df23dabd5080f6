/*
 * Small conversion and path helpers. They parse strings to bool or int with a fallback default,
 * add a trailing backslash to a path, and read a file's version string.
 */
using System.Diagnostics;
using Serilog;

namespace GalsaLia.EmailManager.Common
{
    class Utils
    {
        internal static bool StrToBoolDef(string s, bool defaultValue)
        {
            bool result;

            // bool.TryParse accepts "true" or "false" in any case; anything else, including null,
            // gives defaultValue.
            if (!bool.TryParse(s, out result))
            {
                result = defaultValue;
            }
            return result;
        }

        internal static int StrToIntDef(string s, int defaultValue)
        {
            int result;

            if (!int.TryParse(s, out result))
            {
                result = defaultValue;
            }
            return result;
        }

        internal static int StrToIntDef(char s, int defaultValue)
        {
            // Parses one digit character: '7' gives 7, and 'x' gives defaultValue.
            return StrToIntDef(s.ToString(), defaultValue);
        }

        internal static string IncludeTrailingPathDelimiter(string path)
        {
            Log.Debug("!!! IncludeTrailingPathDelimiter");
            // Appends a backslash only when the last character is not one, so "dir" becomes "dir\"
            // and "dir\" is unchanged. An empty string makes Substring throw.
            if (path.Substring(path.Length - 1, 1) != @"\")
            {
                path += @"\";
            }

            return path;
        }

        internal static string GetAllFileVersionInfo(string filename)
        {
            Log.Debug("!!! GetAllFileVersionInfo");

            // Returns only the FileVersion string from the file's version resource.
            return FileVersionInfo.GetVersionInfo(filename).FileVersion;
        }

        /// <summary>
        /// Is this is running in debug mode? printing to console is useful to start with
        /// </summary>
        /// <returns>returns true if dubug mode</returns>
        internal static bool DebugMode()
        {
            return false;
        }
    }
}
