namespace GalsaLia.EmailManager.Common.Reporting
{
    /// <summary>
    /// The data sent with every usage report: the Outlook version, the filing mode and, once known,
    /// the firm.
    /// </summary>
    public static class ReportBaseData
    {
        internal static string Version { get; private set; }
        internal static bool UseCloud { get; private set; }
        /// <summary>
        /// Null until AddFirmDetails is called; only cloud users have a firm.
        /// </summary>
        internal static int? FirmId { get; private set; }

        public static void Bootstrap(string version, bool useCloud)
        {
            Version = version;
            UseCloud = useCloud;
            FirmId = null;
        }

        public static void AddFirmDetails(int firmId)
        {
            FirmId = firmId;
        }
    }
}
