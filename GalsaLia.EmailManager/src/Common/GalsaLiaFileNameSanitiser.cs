using System.Linq;

namespace GalsaLia.EmailManager.Common
{
    /// <summary>
    /// Makes text usable as a Windows file name.
    /// </summary>
    public static class GalsaLiaFileNameSanitiser
    {
        // The characters Windows refuses in a file name. Path.GetInvalidFileNameChars is not used
        // because it lists fewer characters on other platforms.
        private static readonly char[] InvalidFileNameChars =
            "\"<>|:*?\\/".Concat(Enumerable.Range(0, 32).Select(i => (char)i)).ToArray();

        /// <summary>
        /// Drops every character Windows refuses in a file name, e.g. "RE: a/b?" becomes "RE ab".
        /// Nothing else changes, so spaces typed at the end stay; null or empty comes back as is.
        /// </summary>
        public static string SanitiseFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return fileName;

            return new string(fileName.Where(c => !InvalidFileNameChars.Contains(c)).ToArray());
        }
    }
}
