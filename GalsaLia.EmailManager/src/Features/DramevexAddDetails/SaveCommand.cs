/*
 * Command behind the dialog's Add button. It is enabled when the view model has a selected client
 * or a preset record from its parameters, and re-checks this whenever SelectedDramevexClient
 * changes. On execution it either takes the preset record or builds one from the selected client
 * and the entered details. For a sent mail, the record is stored on the mail as a JSON user
 * property and nothing is uploaded. Otherwise the mail is saved to a .msg file and uploaded
 * through the shared ApiAccess. SaveCompleted is raised after storing or uploading, but not after
 * a failed upload.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using GalsaLia.EmailManager.Common;
using GalsaLia.EmailManager.Common.Api;
using GalsaLia.EmailManager.Common.Commands;
using GalsaLia.EmailManager.Features.Cache;
using GalsaLia.EmailManager.Features.Com;
using GalsaLia.EmailManager.Features.Users;
using Microsoft.Office.Interop.Outlook;
using Newtonsoft.Json;
using Serilog;

namespace GalsaLia.EmailManager.Features.DramevexAddDetails
{
    public class SaveCommand : AsyncActionBase
    {
        #region Constructors

        public SaveCommand(object iMail, DramevexAddDetailsViewModel viewModel)
        {
            // Cast with as, so an argument that is not a _MailItem leaves _mailItem null.
            _mailItem = iMail as _MailItem;
            _viewModel = viewModel;
            _viewModel.PropertyChanged += DetailsChanged;
        }

        #endregion

        #region Public Events

        public event EventHandler<EventArgs> SaveCompleted;

        #endregion

        #region Public Overrides

        /// <summary>
        /// Either condition enables the command; the preset record alone is enough even with no
        /// selection.
        /// </summary>
        public override bool CanExecute => _viewModel.SelectedDramevexClient != null || _viewModel.CreateRecordOverride != null;

        #endregion

        #region Private Methods

        private void DetailsChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only SelectedDramevexClient affects CanExecute, since the override is fixed at
            // construction.
            if (e.PropertyName == nameof(DramevexAddDetailsViewModel.SelectedDramevexClient))
            {
                RaiseCanExecuteChanged();
            }
        }

        protected override async Task ExecuteAsync(object parameter)
        {
            // The using block disposes the persistence object on every path, including the early
            // returns and the throw below.
            using (var persistence = new GalsaLiaMailItemPersistence(_mailItem, true))
            {
                var createRecord = _viewModel.CreateRecordOverride;
                // A preset record is used as it is, ignoring the selection and the Details fields.
                if (createRecord == null)
                {
                    int? clientId = _viewModel.SelectedDramevexClient?.ClientId;

                    if (!clientId.HasValue && _viewModel.CreateRecordOverride == null)
                    {
                        // No record is built or saved and SaveCompleted is not raised.
                        System.Windows.MessageBox.Show("A client must be selected before the document can be saved.");
                        return;
                    }

                    int? locationId = _viewModel.SelectedDramevexClient?.LastLocationId;

                    // ClientId goes into SubLocationId and the client's LastLocationId into
                    // LocationId, which may be null.
                    createRecord = new DramevexCreateRecord
                    {
                        SubLocationId = clientId,
                        LocationId = locationId
                    };

                    // A ClientId of 0 leaves ContactCode and ContactName unset. Any other id
                    // copies the client's code and name.
                    if (clientId != 0)
                    {
                        createRecord.ContactCode = _viewModel.SelectedDramevexClient?.ClientCode;
                        createRecord.ContactName = _viewModel.SelectedDramevexClient?.EntityName;
                    }

                    // This title also becomes the .msg file name on the upload path.
                    createRecord.Title = _viewModel.Details.Filename;
                    createRecord.Description = _viewModel.Details.Description;
                    createRecord.Keywords = _viewModel.Details.Keywords;
                }

                if (_viewModel.IsSent)
                {
                    // Sent mail is not uploaded here. The built record is kept with the sender's
                    // address so it can be read back from the mail later.
                    var properties = new DramevexEmailProperties
                    {
                        SentByEmail = OutlookUtils.GetCurrentUserEmail(),
                        DramevexCreateRecord = createRecord
                    };
                    // Save the email's details for later
                    OutlookUserProperty.Set(_mailItem, "DRAMEVEXEmailProperties", JsonConvert.SerializeObject(properties, Formatting.None));

                    // Raised before returning, so the dialog completes without any upload.
                    this.SaveCompleted?.Invoke(this, EventArgs.Empty);
                    return;
                }

                // The record's title is used as the name of the saved .msg file.
                var filePath = persistence.SaveItemToMsgFile(createRecord.Title);

                if (string.IsNullOrEmpty(filePath))
                {
                    // This throw leaves ExecuteAsync, unlike API failures, which are caught below.
                    throw new EGalsaLiaException("Cannot save email for upload");
                }

                // The upload needs the local file path of the saved message.
                createRecord.FilePath = filePath;

                try
                {
                    await ServiceCache.ApiAccess.CreateDramevexRecordAsync(createRecord);

                    // Raised only after the API call succeeds; a failure skips it and the catch
                    // reports the error.
                    this.SaveCompleted?.Invoke(this, EventArgs.Empty);
                }
                catch (System.Exception ex)
                {
                    // An exception with message "Timeout" produces the intro line, a blank line
                    // and "Reason: Timeout". An empty message asks the user to contact the
                    // administrator instead.
                    var message = "Failed to upload email to GalsaLia." + Environment.NewLine + Environment.NewLine + (string.IsNullOrEmpty(ex.Message) ? "Please contact your GalsaLia Administrator." : "Reason: " + ex.Message);

                    Log.Error(ex, message);

                    System.Windows.MessageBox.Show(message, "GalsaLia Email Manager", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }

        #endregion

        #region Constants and Fields

        private readonly _MailItem _mailItem;
        private readonly DramevexAddDetailsViewModel _viewModel;

        #endregion
    }
}
