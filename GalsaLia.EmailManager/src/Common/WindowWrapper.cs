using System;
using System.Windows.Forms;

namespace GalsaLia.EmailManager.Common
{
    /// <summary>
    /// Lets a raw window handle, such as an Outlook window, act as the owner of Windows Forms
    /// dialogs.
    /// </summary>
    public class WindowWrapper : System.Windows.Forms.IWin32Window
    {
        private IntPtr _hwnd;

        /// <summary>

        /// Constructor.

        /// </summary>

        /// <param name="handle">Handle to wrap.</param>

        public WindowWrapper(IntPtr handle)
        {
            _hwnd = handle;
        }

        /// <summary>

        /// Original ptr accessor.

        /// </summary>

        public IntPtr Handle
        {
            get { return _hwnd; }

        }
    }
}
