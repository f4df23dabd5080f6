/*
 * Code-behind for the document-details view. The constructor builds the view model from the
 * parameters, forwards its Completed event as this control's own, and queues Initialize on the UI
 * thread through Caliburn.Micro. The three refresh handlers follow one pattern: start a spinner,
 * set IsLoading, disable the button and its box, and refetch from the server with forceServerFetch
 * true. They then replace the bound list on the view model. In finally they re-enable the controls
 * and stop the spinner, even when the fetch throws.
 */
using GalsaLia.EmailManager.Common.Api;
using GalsaLia.EmailManager.Features.Cache;
using System;
using System.Windows;
using System.Windows.Controls;

namespace GalsaLia.EmailManager.Features.DocumentDetails
{
	public partial class DocumentDetailsControl
	{
		public event EventHandler<EventArgs> Completed;

		public DocumentDetailsControl(DocumentDetailsParameters parameters)
		{
			InitializeComponent();
			var context = new DocumentDetailsViewModel(parameters);
			context.Completed += DocumentDetailsCompleted;
			DataContext = context;

			Caliburn.Micro.Execute.OnUIThreadAsync(async () => await context.Initialize());
		}

		private void DocumentDetailsCompleted(object sender, EventArgs e)
		{
			// Re-raised with the control as sender, so listeners see the control rather than the
			// view model.
			this.Completed?.Invoke(this, EventArgs.Empty);
		}

		private async void ClientRefreshBtn_Click(object sender, RoutedEventArgs e)
		{
			ClientSpinner.Spin = true;

			var viewModel = this.DataContext as DocumentDetailsViewModel;

			if (viewModel != null)
			{
				viewModel.IsLoading = true;
			}

			ClientRefreshBtn.IsEnabled = false;
			ClientBox.IsEnabled = false;

			try
			{
				var context = DataContext as DocumentDetailsViewModel;
				var clients = await ServiceCache.ClientService.GetAll(forceServerFetch: true);

				// This check comes after the await, so the server fetch still runs when
				// DataContext is not the view model, and its result is then dropped.
				if (context == null)
				{
					return;
				}

				ClientBox.Text = string.Empty;
				context.Clients.Clear();
				context.Clients.AddRange(clients);
			}
			finally
			{
				ClientRefreshBtn.IsEnabled = true;
				ClientBox.IsEnabled = true;

				if (viewModel != null)
				{
					viewModel.IsLoading = false;
				}

				ClientSpinner.Spin = false;
			}
		}

		private async void TeamRefreshBtn_Click(object sender, RoutedEventArgs e)
		{
			TeamSpinner.Spin = true;

			var viewModel = this.DataContext as DocumentDetailsViewModel;

			if (viewModel != null)
			{
				viewModel.IsLoading = true;
			}

			TeamRefreshBtn.IsEnabled = false;
			TeamBox.IsEnabled = false;

			try
			{
				var context = DataContext as DocumentDetailsViewModel;
				var teams = await ServiceCache.TeamService.GetAll(forceServerFetch: true);

				if (context == null)
				{
					return;
				}

				context.Teams.Clear();
				// The placeholder goes back in first, as in Initialize, so index 0 stays the
				// "please select" entry after a refresh.
				context.Teams.Add(new Team { Name = "Please select a Team..." });
				context.Teams.AddRange(teams);
			}
			finally
			{
				TeamRefreshBtn.IsEnabled = true;
				TeamBox.IsEnabled = true;

				if (viewModel != null)
				{
					viewModel.IsLoading = false;
				}

				TeamSpinner.Spin = false;
			}
		}

		private async void FiltersRefreshBtn_Click(object sender, RoutedEventArgs e)
		{
			FilterSpinner.Spin = true;

			var viewModel = this.DataContext as DocumentDetailsViewModel;

			if (viewModel != null)
			{
				viewModel.IsLoading = true;
			}

			FiltersRefreshBtn.IsEnabled = false;
			FilterBox.IsEnabled = false;

			try
			{
				var context = DataContext as DocumentDetailsViewModel;
				// Filters are fetched for the team currently chosen in Details; a null Team gives
				// a null teamId.
				int? teamId = context.Details.Team?.Id;
				var filters = await ServiceCache.FilterService.GetAllForDocuments(teamId, forceServerFetch: true);

				if (context == null)
				{
					return;
				}

				context.Filters.Clear();
				// Unlike Initialize, no placeholder filter is added here, so after a refresh the
				// list holds only fetched filters.
				context.Filters.AddRange(filters);
			}
			finally
			{
				FiltersRefreshBtn.IsEnabled = true;
				FilterBox.IsEnabled = true;

				if (viewModel != null)
				{
					viewModel.IsLoading = false;
				}

				FilterSpinner.Spin = false;
			}
		}
	}
}
