/*
 * Backs the document-details view. It holds the DocumentDetailsModel, the client, team and filter
 * lists that fill its pickers, and the save and cancel commands. The parameter constructor wires
 * SaveCommand's SaveCompleted event and CancelCommand to Complete, which raises Completed, and
 * prefills the filename and description from the mail item. Initialize loads the lists from
 * ServiceCache and selects placeholder entries, keeping IsLoading true while it runs.
 */
using Caliburn.Micro;
using GalsaLia.EmailManager.Common;
using GalsaLia.EmailManager.Common.Api;
using GalsaLia.EmailManager.Common.Commands;
using GalsaLia.EmailManager.Features.Cache;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace GalsaLia.EmailManager.Features.DocumentDetails
{
	public class DocumentDetailsViewModel : PropertyChangedBase
	{
		private readonly DocumentDetailsModel _details;
		private readonly AsyncActionBase _saveCommand;
		private readonly ICommand _cancelCommand;

		private string _title;
		private bool _isLoading;
		private bool _canEditFilename;
		private BindableCollection<Client> _clients = new BindableCollection<Client>();
		private BindableCollection<Team> _teams = new BindableCollection<Team>();
		private BindableCollection<Filter> _filters = new BindableCollection<Filter>();

		/// <summary>
		/// Sets up state only; with this constructor alone, SaveCommand and CancelCommand stay
		/// null.
		/// </summary>
		public DocumentDetailsViewModel()
		{
			_title = "Document Details";
			_details = new DocumentDetailsModel();
			_details.TeamChanged += DetailsTeamChanged;
		}

		public DocumentDetailsViewModel(DocumentDetailsParameters parameters) : this()
		{
			_saveCommand = new SaveCommand(parameters.MailItem, this);
			((SaveCommand)_saveCommand).SaveCompleted += (sender, args) => this.Complete(args);
			// Complete takes an object, so it fits Action<object> directly, and with no predicate,
			// cancel is always enabled.
			_cancelCommand = new DelegateCommand(this.Complete);
			_details.BuildFilename(parameters.MailItem);
			_details.BuildDescription(parameters.MailItem);
		}

		public event EventHandler<EventArgs> Completed;

		public DocumentDetailsModel Details => _details;

		public AsyncActionBase SaveCommand => _saveCommand;

		public ICommand CancelCommand => _cancelCommand;

		public string Title
		{
			get => _title;
			set
			{
				// Skips the change notification when the value is unchanged.
				if (_title == value)
				{
					return;
				}

				_title = value;
				this.NotifyOfPropertyChange(() => Title);
			}
		}

		public bool IsLoading
		{
			get => _isLoading;
			set
			{
				if (_isLoading == value)
				{
					return;
				}

				_isLoading = value;
				this.NotifyOfPropertyChange(() => IsLoading);
			}
		}

		public BindableCollection<Client> Clients
		{
			get => _clients;
			set
			{
				// Unlike the scalar properties, the list setters notify even when the same
				// collection is assigned again.
				_clients = value;
				this.NotifyOfPropertyChange(() => Clients);
			}
		}

		public BindableCollection<Team> Teams
		{
			get => _teams;
			set
			{
				_teams = value;
				this.NotifyOfPropertyChange(() => Teams);
			}
		}

		public BindableCollection<Filter> Filters
		{
			get => _filters;
			set
			{
				_filters = value;
				this.NotifyOfPropertyChange(() => Filters);
			}
		}

		public bool CanEditFilename
		{
			get => _canEditFilename;
			set
			{
				if (_canEditFilename == value)
				{
					return;
				}

				_canEditFilename = value;
				this.NotifyOfPropertyChange(() => CanEditFilename);
			}
		}

		/// <summary>
		/// Reads cached service data (forceServerFetch false), while the view's refresh buttons go
		/// to the server. Clients and teams are appended without clearing, so each further call
		/// adds them again; only filters are cleared first.
		/// </summary>
		public async Task Initialize()
		{
			this.IsLoading = true;

			try
			{
				var clients = await ServiceCache.ClientService.GetAll(forceServerFetch: false);
				_clients.AddRange(clients);

				var teams = await ServiceCache.TeamService.GetAll(forceServerFetch: false);
				_teams.Add(new Team { Name = "Please select a Team..." });
				_teams.AddRange(teams);

				// The placeholder is first, so the initial team selection is the placeholder
				// rather than a real team.
				_details.Team = _teams.First();

				_details.SetIsValid();

				_filters.Clear();

				// Filters are requested for the placeholder team's Id, because that team is the
				// current selection.
				int? teamId = _details.Team?.Id;
				var filters = await ServiceCache.FilterService.GetAllForDocuments(teamId, forceServerFetch: false);

				_filters.Add(new Filter { Name = "Please select a Filter..." });
				_filters.AddRange(filters);

				_details.Filter = _filters.First();
			}
			finally
			{
				this.IsLoading = false;
			}
		}

		/// <summary>
		/// Subscribed in the parameterless constructor; its body is empty, so a team change does
		/// not reload filters here.
		/// </summary>
		private void DetailsTeamChanged(object sender, EventArgs e)
		{
		}

		public void Complete(object args)
		{
			this.Completed?.Invoke(this, EventArgs.Empty);
		}
	}
}
