/*
 * Holds the editable details for an email being added, with change notification for bindings.
 * Recipients and subject are read once from the mail item and never change. Client, description,
 * filename and keywords raise property changes, and their data annotations limit length and
 * require a filename.
 */
using GalsaLia.EmailManager.Common;
using GalsaLia.EmailManager.Common.Api;
using GalsaLia.EmailManager.Common.Validation;
using Microsoft.Office.Interop.Outlook;
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text.RegularExpressions;

namespace GalsaLia.EmailManager.Features.DramevexAddDetails
{
    public class DramevexAddDetailsModel : ValidatableViewModel
    {
        public DramevexAddDetailsModel(_MailItem mailItem)
        {
            // The mail item is used only here. Later changes to the email are not reflected in
            // these values.
            Recipients = OutlookUtils.GetRecipientNames(mailItem);
            Subject    = "Subject: " + OutlookUtils.GetSubject(mailItem);
            Filename   = DramevexAddNameGenerator.GenerateName(mailItem);
            Description = DramevexAddNameGenerator.GenerateDescription(mailItem);
        }

        public string Recipients { get; }
        public string Subject { get; }

        private Client _client;
        public Client Client
        {
            get => _client;
            set
            {
                // Reference equality means a different Client object with the same data still
                // counts as a change and raises a notification.
                if (ReferenceEquals(_client, value)) return;

                _client = value;
                NotifyOfPropertyChange(() => Client);
            }
        }

        private string _description;
        [MaxLength(256)]
        public string Description
        {
            get => _description;
            set
            {
                if (_description == value) return;

                _description = value;
                NotifyOfPropertyChange(() => Description);
            }
        }

        private string _filename;
        [Required]
        [MaxLength(80)]
        public string Filename
        {
            get => _filename;
            set
            {
                if (_filename == value) return;

                // The value is sanitised before it is stored, so the getter always returns the
                // sanitised form rather than the raw input.
                _filename = GalsaLiaFileNameSanitiser.SanitiseFileName(value);
                NotifyOfPropertyChange(() => Filename);
            }
        }

        private string[] _keywords;
        [MaxLength(256)]
        public string Keywords
        {
            // Keywords are stored as an array and joined back with single spaces. A null array
            // reads as an empty string.
            get => string.Join(" ", _keywords ?? Array.Empty<string>());
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    _keywords = Array.Empty<string>();
                    return;
                }

                // Runs of whitespace collapse to one space before splitting, e.g. "tax
                // 2023\tfinal" is stored as ["tax", "2023", "final"].
                var collapsedWhitespace = Regex.Replace(value, @"\s+", " ");
                _keywords = collapsedWhitespace.Split(' ');
                NotifyOfPropertyChange(nameof(Keywords));
            }
        }
    }
}
