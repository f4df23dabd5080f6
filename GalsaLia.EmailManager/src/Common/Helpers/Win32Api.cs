using System.Runtime.InteropServices;

namespace GalsaLia.EmailManager.Common.Helpers
{
    /// <summary>
    /// The user32 DPI calls and the WM_DPICHANGED message used by the DPI-aware forms.
    /// </summary>
    internal static class Win32Api
    {
        /// <summary>
        /// Sent to a window when its DPI changes; LParam points at the suggested RECT.
        /// </summary>
        internal const int WM_DPICHANGED = 0x02E0;

        [StructLayout(LayoutKind.Sequential)]
        internal struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll")]
        internal static extern int GetDpiForSystem();

        [DllImport("user32.dll")]
        internal static extern int GetDpiForWindow(System.IntPtr hwnd);
    }
}
