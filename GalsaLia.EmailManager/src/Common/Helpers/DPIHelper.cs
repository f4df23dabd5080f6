using System;
using System.Runtime.InteropServices;

namespace GalsaLia.EmailManager.Common.Helpers
{
    /// <summary>
    /// Switches the calling thread's DPI awareness context.
    /// </summary>
    internal static class DPIHelper
    {
        /// <summary>
        /// A DPI_AWARENESS_CONTEXT handle. The default value is a null handle, which
        /// SetThreadDpiAwarenessContext refuses without changing anything.
        /// </summary>
        internal struct DPI_AWARENESS_CONTEXT
        {
            internal IntPtr Value;

            internal DPI_AWARENESS_CONTEXT(IntPtr value)
            {
                Value = value;
            }
        }

        internal static readonly DPI_AWARENESS_CONTEXT DPI_AWARENESS_CONTEXT_SYSTEM_AWARE = new DPI_AWARENESS_CONTEXT(new IntPtr(-2));

        [DllImport("user32.dll")]
        private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr dpiContext);

        /// <summary>
        /// Sets the thread's context and returns the one it replaces, to be passed back later.
        /// </summary>
        internal static DPI_AWARENESS_CONTEXT SetThreadDpiAwareness(DPI_AWARENESS_CONTEXT dpiContext)
        {
            return new DPI_AWARENESS_CONTEXT(SetThreadDpiAwarenessContext(dpiContext.Value));
        }
    }
}
