/*
 * View model for the dialog that files an Outlook mail item to a chosen client. Its constructor
 * copies the request flags, builds one command per button and routes the SaveCommand's completion
 * into the Completed event. Initialize fetches the clients matching the mail's filing address and
 * the recent clients in parallel. It then merges the two lists, dropping recents already present,
 * into DramevexDestinations. The skip, return and send buttons all cancel the shared
 * CancellationTokenSource before raising their event. Cancelling stops pending loads, and
 * Initialize then ends quietly. Other load failures show an error box.
 */
using GalsaLia.EmailManager.Common.Api;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Input;
using Caliburn.Micro;
using GalsaLia.EmailManager.Common.Commands;
using GalsaLia.EmailManager.Features.Cache;
using Microsoft.Office.Interop.Outlook;
using GalsaLia.EmailManager.Common;
using Newtonsoft.Json;

namespace GalsaLia.EmailManager.Features.DramevexAddDetails
{
    public class DramevexAddDetailsViewModel : PropertyChangedBase
    {
        private readonly CancellationTokenSource _cancellationTokenSource;
        private string _title;
        private bool _isLoading;
        private DramevexClient _selectedDramevexClient;
        private BindableCollection<DramevexClient> _dramevexDestinations = new BindableCollection<DramevexClient>();

        public event EventHandler<EventArgs> Completed;
        public event EventHandler<EventArgs> SendToDramevex;
        public event EventHandler<EventArgs> Skipped;
        public event EventHandler<EventArgs> SkippedAll;
        public event EventHandler<EventArgs> Returned;

        /// <summary>
        /// Sets only the title. The full constructor chains here first, and everything else stays
        /// null or false when this one is used alone.
        /// </summary>
        public DramevexAddDetailsViewModel()
        {
            _title = "Add to GalsaLia";
        }

        public DramevexAddDetailsViewModel(DramevexAddDetailsParameters parameters, CancellationTokenSource cancellationTokenSource) : this()
        {
            // Built without predicates, so these four commands are always enabled.
            SendToDramevexCommand = new DelegateCommand(OpenInDramevex);
            SkipCommand = new DelegateCommand(Skip);
            SkipAllCommand = new DelegateCommand(SkipAll);
            ReturnCommand = new DelegateCommand(Return);

            Details = new DramevexAddDetailsModel(parameters.MailItem);
            IsSent = parameters.IsSent;
            IsDeleted = parameters.IsDeleted;
            IsMultiple = parameters.IsMultiple;
            CreateRecordOverride = parameters.DramevexCreateRecord;
            // SaveCommand subscribes to this view model's PropertyChanged to re-check whether a
            // save is allowed. Its SaveCompleted is forwarded as the Completed event.
            SaveCommand = new SaveCommand(parameters.MailItem, this);
            ((SaveCommand)SaveCommand).SaveCompleted += (sender, args) => this.Complete(args);
            
            _cancellationTokenSource = cancellationTokenSource;
        }

        public DramevexAddDetailsModel Details { get; }
        public DramevexCreateRecord CreateRecordOverride { get; }
        public bool IsSent { get; }
        public bool IsDeleted { get; }
        public bool IsMultiple { get; }
        /// <summary>
        /// True only for a deleted item that is part of a multiple selection.
        /// </summary>
        public bool IsMultipleDeleted => IsMultiple && IsDeleted;
        public AsyncActionBase SaveCommand { get; }
        public ICommand SendToDramevexCommand { get; }
        public ICommand SkipCommand { get; }
        public ICommand SkipAllCommand { get; }
        public ICommand ReturnCommand { get; }

        public string Title
        {
            get { return _title; }
            set
            {
                // Skips the notification when the value is unchanged, so bound views are not
                // refreshed needlessly.
                if (_title == value)
                {
                    return;
                }

                _title = value;
                NotifyOfPropertyChange(() => Title);
            }
        }

        public bool IsLoading
        {
            get { return _isLoading; }
            set
            {
                if (_isLoading == value)
                {
                    return;
                }

                _isLoading = value;
                NotifyOfPropertyChange(() => IsLoading);
            }
        }

        public string SaveText => "_Add";
        /// <summary>
        /// The underscore marks the access-key letter in the WPF label. An unsent, undeleted item
        /// shows "Cancel" with access key n; otherwise the label reads "Don't Add".
        /// </summary>
        public string CancelText => !IsSent && !IsDeleted ? "Ca_ncel" : "Do_n't Add";
        /// <summary>
        /// The longer "Don't Add" label gets 90 units of width instead of 80.
        /// </summary>
        public int CancelTextWidth => !IsSent && !IsDeleted ? 80 : 90;


        public BindableCollection<DramevexClient> DramevexDestinations
        {
            get => _dramevexDestinations;

            set
            {
                _dramevexDestinations = value;
                // Notifies even when the same collection is assigned, and replacing the whole
                // collection refreshes the bound list.
                NotifyOfPropertyChange(() => DramevexDestinations);
            }
        }

        public DramevexClient SelectedDramevexClient
        {
            get => _selectedDramevexClient;

            set
            {
                // Always notifies. SaveCommand listens for this property name to re-evaluate
                // CanExecute.
                _selectedDramevexClient = value;
                NotifyOfPropertyChange(() => SelectedDramevexClient);
            }
        }

        public async Task Initialize(_MailItem mailItem)
        {
            // IsLoading stays true until the finally block, whether the loads succeed, are
            // cancelled or fail.
            IsLoading = true;

            try
            {
                // The arrays must be assigned before the lambdas capture them, because the
                // compiler cannot see that the lambdas assign them. The empty arrays are replaced
                // once both tasks finish.
                DramevexClient[] emailClients = Array.Empty<DramevexClient>();
                DramevexClient[] recentClients = Array.Empty<DramevexClient>();

                await Task.WhenAll(new List<Task>
                               {
                                   Task.Run(async () =>
                                            {
                                                // The email lookup may come from the cache. A null
                                                // or empty filing address yields an empty array.
                                                emailClients = await ServiceCache.DramevexClientService.GetEmails(OutlookUtils.GetFilingEmail(mailItem, IsSent), _cancellationTokenSource.Token);
                                            }),
                                   Task.Run(async () =>
                                            {
                                                // Recent clients are always fetched from the server
                                                // here, which also refreshes their cached copy.
                                                recentClients = await ServiceCache.DramevexClientService.GetRecents(_cancellationTokenSource.Token, true);
                                            })
                               });

                var dramevexDestinations = new List<DramevexClient>(emailClients);
                // A recent client is dropped when the list already holds one with the same
                // EntityName and Email. A recent client with the same name but a different email
                // is kept.
                dramevexDestinations.AddRange(recentClients.Where(r => !dramevexDestinations.Any(d => d.EntityName == r.EntityName && d.Email == r.Email)));

                DramevexDestinations = new BindableCollection<DramevexClient>(dramevexDestinations);
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
                // Any failure other than cancellation lands here. The hidden TopMost form owns the
                // message box so it appears above other windows, and the using disposes the form
                // afterwards.
                using (var owner = new Form { TopMost = true })
                    MessageBox.Show(owner, "Failed to communicate with GalsaLia API.\n\nPlease contact your GalsaLia Administrator.", "Login", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            finally
            {
                IsLoading = false;
            }
        }

        public void Complete(object args)
        {
            Completed?.Invoke(this, EventArgs.Empty);
        }

        public void OpenInDramevex(object args)
        {
            // Cancelling first stops any Initialize loads still in flight before listeners react.
            // The token source is shared with the caller, so the caller sees the cancellation too.
            _cancellationTokenSource.Cancel();
            SendToDramevex?.Invoke(this, EventArgs.Empty);
        }

        public void Skip(object args)
        {
            // Same order as OpenInDramevex: cancel pending loads, then raise Skipped.
            _cancellationTokenSource.Cancel();
            Skipped?.Invoke(this, EventArgs.Empty);
        }

        public void SkipAll(object args)
        {
            // Cancels pending loads before raising SkippedAll.
            _cancellationTokenSource.Cancel();
            SkippedAll?.Invoke(this, EventArgs.Empty);
        }

        public void Return(object args)
        {
            // Cancels pending loads before raising Returned.
            _cancellationTokenSource.Cancel();
            Returned?.Invoke(this, EventArgs.Empty);
        }
    }
}
