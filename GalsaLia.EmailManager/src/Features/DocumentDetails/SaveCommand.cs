/*
 * Uploads an Outlook email as a document. It saves the mail item to a .msg file, creates document
 * records through the API for the selected client, team and filter, then uploads the file once for
 * each returned record. All uploads run at the same time and must finish before any result is
 * checked. The item is moved and SaveCompleted is raised only if every upload succeeds. CanExecute
 * follows the validity of the view model's Details and is rechecked on each of its property
 * changes.
 */
using GalsaLia.EmailManager.Common;
using GalsaLia.EmailManager.Common.Api;
using GalsaLia.EmailManager.Common.Commands;
using GalsaLia.EmailManager.Features.Cache;
using Microsoft.Office.Interop.Outlook;
using Serilog;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace GalsaLia.EmailManager.Features.DocumentDetails
{
    public class SaveCommand : AsyncActionBase
    {
        public event EventHandler<EventArgs> SaveCompleted;

        private readonly DocumentDetailsViewModel _viewModel;
        private readonly _MailItem _mailItem;

        public SaveCommand(_MailItem mailItem, DocumentDetailsViewModel viewModel)
        {
            _mailItem = mailItem;
            _viewModel = viewModel;
            // Re-raises CanExecuteChanged whenever any detail changes, so the command's enabled
            // state keeps up with Details.IsValid.
            _viewModel.Details.PropertyChanged += DetailsChanged;
        }

        private void DetailsChanged(object sender, PropertyChangedEventArgs e)
        {
            RaiseCanExecuteChanged();
        }

        public override bool CanExecute => _viewModel.Details.IsValid;

        protected override async Task ExecuteAsync(object parameter)
        {
            // Disposing at the end of the method releases the persistence object on every exit
            // path, including the early return and the thrown exceptions.
            using var mailItemPersistence = new GalsaLiaMailItemPersistence(_mailItem, true);
            // The email is written to disk before any API call; a null or empty path stops the
            // save here, before anything is created remotely.
            var filePath = mailItemPersistence.SaveItemToMsgFile(_viewModel.Details.Filename);
            if (string.IsNullOrEmpty(filePath))
            {
                throw new EGalsaLiaException("Cannot save email for upload");
            }

            var firmSettings = await ServiceCache.ApiAccess.GetUsersFirmSettingsAsync();
            // Each id array holds zero or one id, e.g. a client with Id 7 gives [7]. Team and
            // filter count only when their nullable Id has a value.
            var clientIds = _viewModel.Details.Client != null ? new[] { _viewModel.Details.Client.Id } : Array.Empty<int>();
            var userTeamIds = _viewModel.Details.Team?.Id != null ? new[] { _viewModel.Details.Team.Id.Value } : Array.Empty<int>();
            var userFilterIds = _viewModel.Details.Filter?.Id != null ? new[] { _viewModel.Details.Filter.Id.Value } : Array.Empty<int>();

            // This ends the save without an exception, so no document is created and the item is
            // not moved, though the .msg file has already been written.
            if (firmSettings.ForceClientSelection && !clientIds.Any())
            {
                MessageBox.Show("A client must be selected before the document can be saved");
                return;
            }

            // This is null when no status named "Final" exists, and the request then carries no
            // status id.
            var finalStatusId = await GetFinalStatusId();
            var request = new CreateDocumentRequest
            {
                Name = Path.GetFileName(filePath),
                Description = _viewModel.Details.Description,
                Size = new FileInfo(filePath).Length,
                ClientIds = clientIds,
                TeamIds = userTeamIds,
                FilterIds = userFilterIds,
                DocumentStatusId = finalStatusId
            };
            // The API can return several records for one request, and each one gets its own upload
            // below.
            var createDocumentRequestResponses = await ServiceCache.ApiAccess.CreateDocumentAsync(request);
            // The async lambda starts an upload as each response is projected. ToList enumerates
            // once, so each upload starts exactly once and all of them run concurrently.
            var backupAndSaveTasks = createDocumentRequestResponses
                                     .Select(async r =>
                                     {
                                         var fileInformation = new FileInformation
                                             {
                                                 fileName = Path.GetFileName(filePath),
                                                 fullPath = filePath,
                                                 fileId = r.Id,
                                                 fileTypeId = 2,
                                                 clientId = _viewModel.Details.Client?.Id,
                                                 authToken = await AppState.RetrieveExistingTokenAsync(true)
                                             };

                                         var task = new SaveTask(fileInformation);
                                         await task.Save();

                                         // Deal with successes and failures from calling back to DramevexOnline.
                                         if (task.SuccessfulResult)
                                         {
                                             await ServiceCache.ApiAccess.RecordDocumentUploadSuccessAsync(r.Id);
                                         }
                                         else
                                         {
                                             // A failed upload deletes its just-created record, so
                                             // it does not stay on the server without a file.
                                             await ServiceCache.ApiAccess.RemoveDocumentAsync(r.Id);
                                             Log.Warning("Unable to upload email to GalsaLia Online. Please try again. {ResultMessage}", task.ResultMessage);
                                         }

                                         return task;
                                     })
                                     .ToList();

            // One failing upload does not cancel the others, because failures are recorded in each
            // task's result rather than thrown.
            var results = await Task.WhenAll(backupAndSaveTasks);
            var failedResults = results.Where(t => !t.SuccessfulResult).ToList();
            if (failedResults.Any())
            {
                // For example, two failures with messages "A" and "B" produce the header line,
                // "Response(s):", then "A" and "B" on separate lines.
                var message = @"Unable to upload email to GalsaLia Online. Please try again." + Environment.NewLine +
                              "Response(s):" + Environment.NewLine +
                              string.Join(Environment.NewLine, failedResults.Select(t => t.ResultMessage));
                MessageBox.Show(message);
                // Throwing here skips the move and SaveCompleted, so the email stays where it was
                // and can be saved again.
                throw new EGalsaLiaException(message);
            }

            mailItemPersistence.MoveItemToGalsaLiaFolder();
            SaveCompleted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Picks the first status named "Final", ignoring case, or null if none matches.
        /// </summary>
        private static async Task<int?> GetFinalStatusId()
        {
            var documentStatuses = await ServiceCache.StatusService.GetAvailableDocumentStatuses(false);
            return documentStatuses.FirstOrDefault(s => s.Name.Equals("Final", StringComparison.InvariantCultureIgnoreCase))?.Id;
        }
    }
}
