using AddinExpress.Outlook;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace GalsaLia.EmailManager
{
	/// <summary>
	///   The running Outlook application and its security manager, set by AddinModule at startup
	///   and cleared at shutdown.
	/// </summary>
	internal static class OutlookApplication
	{
		internal static Outlook._Application Current { get; set; }

		internal static SecurityManager SecurityManager { get; set; }
	}
}
