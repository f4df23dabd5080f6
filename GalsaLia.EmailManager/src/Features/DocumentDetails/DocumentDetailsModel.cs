/*
 * Holds the user's choices for filing a mail as a document. Each setter returns early on an equal
 * value and otherwise raises a property change notification. The Team setter also raises
 * TeamChanged. The two Build methods write fields straight from the mail item, so they must run
 * before the view binds.
 */
using GalsaLia.EmailManager.Common.Api;
using GalsaLia.EmailManager.Common.Validation;
using System;
using System.ComponentModel.DataAnnotations;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace GalsaLia.EmailManager.Features.DocumentDetails
{
	/// <summary>
	/// Holds the user's selections; Filename is required for validation.
	/// </summary>
	public class DocumentDetailsModel : ValidatableViewModel
	{
		/// <summary>
		/// Raised only when Team actually takes a different value, since the setter returns early
		/// on equality.
		/// </summary>
		public event EventHandler<EventArgs> TeamChanged;

		private Client _client;
		private Team _team;
		private Filter _filter;
		private string _description;
		private string _filename;

		public Client Client
		{
			get => _client;
			set
			{
				if (_client == value)
				{
					return;
				}

				_client = value;
				this.NotifyOfPropertyChange(() => Client);
			}
		}

		public Team Team
		{
			get => _team;
			set
			{
				if (_team == value)
				{
					return;
				}

				_team = value;
				this.NotifyOfPropertyChange(() => Team);
				// Raised after the change notification so listeners see the new team.
				this.TeamChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		public Filter Filter
		{
			get => _filter;
			set
			{
				if (_filter == value)
				{
					return;
				}

				_filter = value;
				this.NotifyOfPropertyChange(() => Filter);
			}
		}

		public string Description
		{
			get => _description;
			set
			{
				if (_description == value)
				{
					return;
				}

				_description = value;
				this.NotifyOfPropertyChange(() => Description);
			}
		}

		/// <summary>
		/// With default settings, a null, empty or whitespace-only filename fails this attribute.
		/// </summary>
		[Required]
		public string Filename
		{
			get => _filename;
			set
			{
				if (_filename == value)
				{
					return;
				}

				_filename = value;
				this.NotifyOfPropertyChange(() => Filename);
			}
		}

		/// <summary>
		/// Writes the field directly, so no change notification is raised; call before binding.
		/// </summary>
		public void BuildFilename(Outlook._MailItem mailItem)
		{
			_filename = DocumentNameGenerator.GenerateName(mailItem);
		}

		public void BuildDescription(Outlook._MailItem mailItem)
		{
			// Like BuildFilename, this raises no notification; a mail with no recipients leaves
			// the description empty.
			_description = DocumentNameGenerator.GenerateDescription(mailItem);
		}
	}
}
