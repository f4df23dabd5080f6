using System;
using System.IO;
using System.Reflection;
using Serilog;

namespace GalsaLia.EmailManager.Common
{
    /// <summary>
    /// Points the static Serilog logger at a daily log file under the user's local app data.
    /// </summary>
    internal static class LogBootstrapper
    {
        /// <summary>
        /// Writes debug and above to %LOCALAPPDATA%\GalsaLia Email Manager\Logs\EmailManager-yyyyMMdd.log,
        /// each event carrying the Outlook version.
        /// </summary>
        internal static void Bootstrap(string outlookVersion)
        {
            var logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GalsaLia Email Manager", "Logs");

            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .Enrich.WithProperty("OutlookVersion", outlookVersion)
                .WriteTo.File(Path.Combine(logFolder, "EmailManager-.log"), rollingInterval: RollingInterval.Day)
                .CreateLogger();

            Log.Information("GalsaLia Email Manager {AddinVersion} started in Outlook {OutlookVersion}",
                Assembly.GetExecutingAssembly().GetName().Version, outlookVersion);
        }
    }
}
