/*
 * Switches the calling thread's DPI awareness for a scope, remembering the context it replaced and
 * restoring it on Dispose, so it fits a using block; on servers the constructor makes no switch.
 */
using System;
using System.Windows.Forms;
using static GalsaLia.EmailManager.Common.Helpers.Win32Api;

namespace GalsaLia.EmailManager.Common.Helpers
{
    internal class DPIContextBlock : IDisposable
    {
        private DPIHelper.DPI_AWARENESS_CONTEXT resetContext;
        private bool disposed = false;
        /// <summary>
        /// Change the thread's DPI awareness context.
        /// </summary>
        public DPIContextBlock(DPIHelper.DPI_AWARENESS_CONTEXT contextSwitchTo)
        {
            if (!SystemUtils.IsServer())
                resetContext = DPIHelper.SetThreadDpiAwareness(contextSwitchTo);
        }

        /// <summary>
        /// Restore the thread's DPI awareness context.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    DPIHelper.SetThreadDpiAwareness(resetContext);
                }
            }
            // Set outside the check so any later Dispose call restores nothing a second time.
            disposed = true;
        }

    }
}
