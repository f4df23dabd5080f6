/*
 * Shows the WPF DRAMEVEX add control inside a WinForms dialog and closes the dialog when the
 * control raises any of its five outcome events: Completed gives OK, SendToDramevex gives Abort,
 * Skipped gives No, SkippedAll gives Cancel, and Returned gives Retry. The window owns a
 * cancellation source that it shares with the control and cancels when the dialog is disposed.
 */
using System.Threading;
using System.Windows.Forms;
using GalsaLia.EmailManager.Common.Forms;
using GalsaLia.EmailManager.Features.DramevexAddDetails;

namespace GalsaLia.EmailManager
{
	/// <summary>
	///   Hosts the WPF DRAMEVEX add panel in a DPI aware WinForms dialog. Each of the panel's
	///   outcomes closes the dialog with the DialogResult that ShowAddGalsaLiaXEmailDialog maps
	///   onto the Constants.csDramevexResult codes.
	/// </summary>
	public class DramevexAddWindow : DpiAwareForm
	{
		private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
		private readonly DramevexAddDetailsControl _control;

		public DramevexAddWindow(DramevexAddDetailsParameters parameters)
		{
			// The control receives this window's token source, so anything it ties to that token
			// is cancelled when the dialog is disposed.
			_control = new DramevexAddDetailsControl(parameters, _cancellationTokenSource);
			_control.Completed += (sender, args) => CloseWith(DialogResult.OK);
			_control.SendToDramevex += (sender, args) => CloseWith(DialogResult.Abort);
			_control.Skipped += (sender, args) => CloseWith(DialogResult.No);
			_control.SkippedAll += (sender, args) => CloseWith(DialogResult.Cancel);
			_control.Returned += (sender, args) => CloseWith(DialogResult.Retry);

			var elementHost = new System.Windows.Forms.Integration.ElementHost { Dock = DockStyle.Fill, Child = _control };
			Controls.Add(elementHost);
			ClientSize = new System.Drawing.Size(640, 480);
			MaximizeBox = false;
			MinimizeBox = false;
			ShowIcon = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "GalsaLia Email Manager";
			TopMost = true;
			// Runs after the host is added, so the control is scaled for the current DPI before
			// the dialog first appears.
			FixDpi();
		}

		internal override void FixDpi()
		{
			_control.FixDpi(DPI);
		}

		private void CloseWith(DialogResult result)
		{
			DialogResult = result;
			Close();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Cancel must come before Dispose, because calling Cancel on a disposed source
				// throws ObjectDisposedException.
				_cancellationTokenSource.Cancel();
				_cancellationTokenSource.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
