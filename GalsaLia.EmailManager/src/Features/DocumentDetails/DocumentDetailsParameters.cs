/*
 * Carries the Outlook mail item into the details view model, which builds its save command,
 * filename and description from it.
 */
using Outlook = Microsoft.Office.Interop.Outlook;

namespace GalsaLia.EmailManager.Features.DocumentDetails
{
	public class DocumentDetailsParameters
	{
		public Outlook._MailItem MailItem { get; set; }

		public DocumentDetailsParameters(Outlook._MailItem mailItem)
		{
			this.MailItem = mailItem;
		}
	}
}
