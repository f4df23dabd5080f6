/*
 * Builds default text for a mail being filed. GenerateName looks up the current user through the
 * security manager's DisableWarnings wrapper. It compares the user's name with the first
 * recipient, or with ReceivedByName when there are no recipients, to tell whether the mail was
 * received or sent. It then formats "From sender subject" or "To recipient subject" and sanitises
 * the result as a file name. GenerateDescription lists every recipient's name, or returns an empty
 * string when there are none.
 */
using GalsaLia.EmailManager.Features.Com;
using GalsaLia.EmailManager.Features.Users;
using Microsoft.Office.Interop.Outlook;
using GalsaLia.EmailManager.Common;

namespace GalsaLia.EmailManager.Features.DramevexAddDetails
{
    public static class DramevexAddNameGenerator
    {
        #region Constants and Fields

        /// <summary>
        /// The placeholders take the direction word, the other party's name and the subject,
        /// separated by single spaces.
        /// </summary>
        private const string DocumentNameFormat = "{0} {1} {2}";

        #endregion

        #region Methods

        public static string GenerateName(_MailItem mail)
        {
            LandLord<Recipient> currentUser = null;

            try
            {
                OutlookApplication.SecurityManager.DisableWarnings(() => currentUser = UserContext.GetCurrentUser());

                // Outlook collections are 1-based, so index 1 is the first recipient.
                var recipient = mail.Recipients.Count > 0 ? mail.Recipients[1].Name : mail.ReceivedByName;

                // The mail was sent to the current user when the first recipient's name equals
                // the current user's name.
                var isToMe = recipient == currentUser.Tenant.Name;

                // A mail sent to "Accounts" with subject "Invoice" gives "To Accounts Invoice"
                // before sanitising. Trim removes single quotes only from the ends, so
                // "'Accounts'" becomes "Accounts".
                var documentName =
                    GalsaLiaFileNameSanitiser.SanitiseFileName(string.Format(DocumentNameFormat,
                                                                           isToMe ? "From" : "To",
                                                                           isToMe
                                                                               ? mail.SenderName
                                                                               : recipient.Trim('\''),
                                                                           OutlookUtils.GetSubject(mail)));
                
                // Disposed and nulled on success so the finally block does not release it a second
                // time. The finally block handles the paths that throw.
                currentUser.Dispose();
                currentUser = null;

                return documentName;
            }
            finally
            {
                currentUser?.Dispose();
            }
        }

        public static string GenerateDescription(_MailItem mail)
        {
            var description = string.Empty;

            if (mail.Recipients.Count > 0)
            {
                description += "Recipients: ";

                // The loop is 1-based to match Outlook. Three recipients A, B and C give
                // "Recipients: A, B, C", with no separator after the last name.
                for (var i = 1; i <= mail.Recipients.Count; i++)
                {
                    description += mail.Recipients[i].Name;

                    if (i < mail.Recipients.Count)
                    {
                        description += ", ";
                    }
                }
            }

            return description;
        }

        #endregion
    }
}
