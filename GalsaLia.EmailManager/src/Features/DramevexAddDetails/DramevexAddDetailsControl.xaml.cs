/*
 * Hosts a theme-aware view for a view model, passing the model's five outcome events on to
 * listeners and mapping single-key shortcuts on the client list to the same actions. The
 * constructor wires the view model first and then either saves at once or builds the themed view
 * and starts async initialization. A requested DPI goes through FixDpi: before the control is
 * loaded it is stored in Dpi for UserControl_Loaded to apply, and afterwards it is applied at
 * once.
 */
using System;
using System.CodeDom.Compiler;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using GalsaLia.EmailManager.Common.Commands;

namespace GalsaLia.EmailManager.Features.DramevexAddDetails
{
    public partial class DramevexAddDetailsControl
    {
        /// <summary>
        /// Zero means no DPI was requested before loading, so UserControl_Loaded leaves the layout
        /// unscaled.
        /// </summary>
        internal int Dpi;
        /// <summary>
        /// These three values are read from the view model once, at construction, and the key
        /// handler uses these copies.
        /// </summary>
        private readonly AsyncActionBase _saveCommand;
        private readonly bool _isMultipleDeleted;
        private readonly bool _isSent;

        /// <summary>
        /// Each event is raised with this control as sender and empty args, so listeners never
        /// receive the view model.
        /// </summary>
        public event EventHandler<EventArgs> Completed;
        public event EventHandler<EventArgs> SendToDramevex;
        public event EventHandler<EventArgs> Skipped;
        public event EventHandler<EventArgs> SkippedAll;
        public event EventHandler<EventArgs> Returned;

        /// <summary>
        /// Builds only the XAML, with no view model, so DataContext stays unset and no outcome
        /// events are wired.
        /// </summary>
        public DramevexAddDetailsControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// When parameters carry a DramevexCreateRecord, the save runs at once and the constructor
        /// returns before InitializeComponent, so no theme, list or DataContext is set up and the
        /// control is never meant to be shown.
        /// </summary>
        public DramevexAddDetailsControl(DramevexAddDetailsParameters parameters,
            CancellationTokenSource cancellationTokenSource)
        {
            var context = new DramevexAddDetailsViewModel(parameters, cancellationTokenSource);
            // Handlers are attached before the early-return save below, so outcomes of that save
            // still reach this control's events.
            context.Completed += DramevexAddCompleted;
            context.SendToDramevex += OpenInDramevex;
            context.Skipped += Skip;
            context.SkippedAll += SkipAll;
            context.Returned += Return;
            _saveCommand = context.SaveCommand;
            _isMultipleDeleted = context.IsMultipleDeleted;
            _isSent = context.IsSent;
            if (parameters.DramevexCreateRecord != null)
            {
                _saveCommand.Execute(null);
                return;
            }
            var themeUri = parameters.DarkMode 
                ? "Themes/DRAMEVEX.Dark.xaml" 
                : "Themes/DRAMEVEX.Light.xaml";
            var resources =
                Application.LoadComponent(new Uri($"/Local.WPFLibrary;component/{themeUri}", UriKind.Relative)) as
                    ResourceDictionary;
            // Clearing first leaves only the chosen theme merged, and it is loaded before
            // InitializeComponent so the XAML's resource lookups can find it.
            Resources.MergedDictionaries.Clear();
            Resources.MergedDictionaries.Add(resources);
            InitializeComponent();

            // DramevexClientsList exists only after InitializeComponent, so this subscription must
            // follow it.
            DramevexClientsList.ItemContainerGenerator.StatusChanged += ItemContainerGenerator_StatusChanged;

            DataContext = context;

            // DataContext is set before initialization starts, so bindings pick up whatever the
            // view model loads from the mail item.
            Caliburn.Micro.Execute.OnUIThreadAsync(async () =>
            {
                await context.Initialize(parameters.MailItem);
            });
        }

        /// <summary>
        /// Once list containers exist, the selected row gets keyboard focus so the shortcut keys
        /// reach DramevexClientsList_PreviewKeyUp; with no selection nothing is focused.
        /// </summary>
        private void ItemContainerGenerator_StatusChanged(object sender, EventArgs e)
        {
            if (DramevexClientsList.ItemContainerGenerator.Status != GeneratorStatus.ContainersGenerated ||
                DramevexClientsList.SelectedIndex < 0)
            {
                return;
            }

            var lvi = DramevexClientsList.ItemContainerGenerator.ContainerFromIndex(DramevexClientsList.SelectedIndex) as
                ListViewItem;
            lvi?.Focus();
        }

        /// <summary>
        /// If the control is loaded, the scale is applied now; otherwise the value waits in Dpi
        /// until UserControl_Loaded.
        /// </summary>
        internal void FixDpi(int dpi)
        {
            if (IsLoaded)
            {
                ApplyScale(dpi);
                return;
            }

            Dpi = dpi;
        }

        private void ApplyScale(int dpi)
        {
            var hwndSource = (HwndSource) PresentationSource.FromVisual(this);
            if (hwndSource == null)
            {
                return;
            }

            // M11 is the device scale the window already applies, so effectiveDpi is the window's
            // DPI; at 150% it is 144, and a requested dpi of 96 gives scale 96 / 144 ≈ 0.667.
            var effectiveDpi = (96.0d * hwndSource.CompositionTarget.TransformToDevice.M11);
            var scale = dpi / effectiveDpi;
            ScaleTransform scaleTransform = null;
            // A scale within 0.001 of 1, such as dpi 144 on a 144 window, leaves the transform
            // null, which also clears any earlier scale.
            if (Math.Abs(scale - 1) >= 0.001)
            {
                scaleTransform = new ScaleTransform(
                    scale,
                    scale);
            }

            // scale in X and y direction
            SetValue(LayoutTransformProperty, scaleTransform);
        }

        private void DramevexAddCompleted(object sender, EventArgs e)
        {
            Completed?.Invoke(this, EventArgs.Empty);
        }

        private void OpenInDramevex(object sender, EventArgs e)
        {
            SendToDramevex?.Invoke(this, EventArgs.Empty);
        }

        private void Skip(object sender, EventArgs e)
        {
            Skipped?.Invoke(this, EventArgs.Empty);
        }

        private void SkipAll(object sender, EventArgs e)
        {
            SkippedAll?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Unlike the other relays, this one is public, so it can be called directly as well as
        /// from the view model or the R key.
        /// </summary>
        public void Return(object sender, EventArgs e)
        {
            Returned?.Invoke(this, EventArgs.Empty);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Zero means FixDpi was not called before loading, or was called only after loading
            // and has already applied its scale.
            if (Dpi == 0)
            {
                return;
            }

            ApplyScale(Dpi);
        }

        private void DramevexClientsList_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            // Keys are marked handled up front, and that is undone for unmapped keys and for A or
            // R when their condition is false, so those presses still reach other handlers.
            e.Handled = true;
            switch (e.Key)
            {
                case Key.A:
                    if (_isMultipleDeleted)
                    {
                        SkipAll(null, EventArgs.Empty);
                    }
                    else
                    {
                        e.Handled = false;
                    }

                    break;
                case Key.R:
                    if (_isSent)
                    {
                        Return(null, EventArgs.Empty);
                    }
                    else
                    {
                        e.Handled = false;
                    }

                    break;
                case Key.P:
                    OpenInDramevex(null, EventArgs.Empty);
                    break;
                case Key.N:
                    Skip(null, EventArgs.Empty);
                    break;
                case Key.Y:
                    // Runs the same save command the constructor runs when a create record is
                    // supplied.
                    _saveCommand.Execute(null);
                    break;
                default:
                    e.Handled = false;
                    break;
            }
        }
    }
}
