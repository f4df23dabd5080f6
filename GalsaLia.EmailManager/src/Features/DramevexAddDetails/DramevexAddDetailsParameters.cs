/*
 * Bundles the mail item with its sent, deleted, multiple-selection and dark-mode flags for the
 * add-details feature. Only DramevexCreateRecord can be set after construction, and the rest stay
 * as passed in.
 */
using GalsaLia.EmailManager.Common.Api;
using Microsoft.Office.Interop.Outlook;

namespace GalsaLia.EmailManager.Features.DramevexAddDetails
{
    public class DramevexAddDetailsParameters
    {
        public _MailItem MailItem { get; }
        public bool IsSent { get; }
        public bool IsDeleted { get; }
        public bool IsMultiple { get; }
        public bool DarkMode { get; }
        public DramevexCreateRecord DramevexCreateRecord { get; set; }

        public DramevexAddDetailsParameters(_MailItem mailItem, bool isSent, bool isDeleted, bool isMultiple, bool darkMode)
        {
            MailItem = mailItem;
            IsSent = isSent;
            IsDeleted = isDeleted;
            IsMultiple = isMultiple;
            DarkMode = darkMode;
        }
    }
}
