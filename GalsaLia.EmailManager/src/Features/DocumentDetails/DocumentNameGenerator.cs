/*
 * Builds a default document name and a recipients description from an Outlook mail.
 */
using GalsaLia.EmailManager.Common;
using GalsaLia.EmailManager.Features.Com;
using GalsaLia.EmailManager.Features.Users;
using System;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace GalsaLia.EmailManager.Features.DocumentDetails
{
	public static class DocumentNameGenerator
	{
		private const string DocumentNameFormat = "{0} {1} {2}";

		/// <summary>
		/// Gives "From sender subject" when the first recipient's name equals the current user's,
		/// or "To recipient subject" otherwise. For example, a mail to Sales Team with subject "Q3
		/// report" gives "To Sales Team Q3 report". The subject is sanitised and cut to 56
		/// characters.
		/// </summary>
		public static string GenerateName(Outlook._MailItem mail)
		{
			LandLord<Outlook.Recipient> currentUser = null;

			try
			{
				OutlookApplication.SecurityManager.DisableWarnings(() =>
				{
					currentUser = UserContext.GetCurrentUser();
				});

				// Outlook's Recipients collection is 1-based; with no recipients, ReceivedByName
				// is used.
				var recipient = mail.Recipients.Count > 0 ? mail.Recipients.Item(1).Name : mail.ReceivedByName;
				var isToMe = recipient == currentUser.Tenant.Name;
				var subject = GalsaLiaFileNameSanitiser.SanitiseFileName(OutlookUtils.GetSubject(mail));

				return string.Format(
					DocumentNameFormat,
					isToMe ? "From" : "To",
					isToMe ? mail.SenderName : recipient,
					subject.Length > 56 ? subject.Substring(0, 56) : subject);
			}
			finally
			{
				// Disposes the LandLord wrapper for the current user, even if building the name
				// throws.
				currentUser?.Dispose();
			}
		}

		/// <summary>
		/// Returns "Recipients: A, B" for two recipients, or an empty string when there are none.
		/// </summary>
		public static string GenerateDescription(Outlook._MailItem mail)
		{
			var recipients = string.Empty;

			if (mail.Recipients.Count > 0)
			{
				recipients += "Recipients: ";
				for (var i = 0; i < mail.Recipients.Count; i++)
				{
					recipients += mail.Recipients.Item(i + 1).Name;
					if ((i + 1) < mail.Recipients.Count)
					{
						recipients += ", ";
					}
				}
			}

			return recipients;
		}
	}
}
