using Serilog;

namespace GalsaLia.EmailManager.Common.Reporting
{
    /// <summary>
    /// Reports usage events as structured log events carrying the base data.
    /// </summary>
    public static class UsageReporting
    {
        /// <summary>
        /// Events whose ValidEvent is false are dropped.
        /// </summary>
        public static void Report(IReportEvent reportEvent)
        {
            if (!reportEvent.ValidEvent)
                return;

            Log.Information("Usage event {EventName}: {@ReportEvent} {@ReportBaseData}", reportEvent.EventName, reportEvent,
                new { ReportBaseData.Version, ReportBaseData.UseCloud, ReportBaseData.FirmId });
        }
    }
}
