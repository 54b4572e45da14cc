/*
 * Reads and restores the Win32 placement of a WPF window: its position, size and show state. It
 * calls the user32 functions GetWindowPlacement and SetWindowPlacement on the HWND taken from
 * WindowInteropHelper. The restore path normalises the structure before passing it on and ignores
 * failures.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Telmevio.Mitano.Configuration.DataAccess
{
    /// <summary>
    /// Workaround (http://stackoverflow.com/questions/29680469/call-activate-sets-owned-window-as-topmost-when-reopened-first-time-a-bug-th, 22.08.2015).
    /// </summary>
    public class WindowPlacement
    {
        private const int SW_SHOWNORMAL = 1;
        private const int SW_SHOWMINIMIZED = 2;

        private readonly Window _window;

        /// <summary>
        /// Конструктор.
        /// </summary>
        public WindowPlacement(Window window)
        {
            _window = window;
        }

        [DllImport("user32.dll")]
        private static extern bool SetWindowPlacement(IntPtr hWnd, [In] ref WINDOWPLACEMENT lpwndpl);

        /// <summary>
        /// Set placement.
        /// </summary>
        public void SetWindowPlacement(WINDOWPLACEMENT placement)
        {
            try
            {
                var placement2 = placement;
                // Win32 requires length to hold the structure's marshaled size before the call.
                placement2.length = Marshal.SizeOf(typeof(WINDOWPLACEMENT));
                placement2.flags = 0;
                // A window saved while minimized comes back in normal state: SW_SHOWMINIMIZED (2)
                // becomes SW_SHOWNORMAL (1), and other show commands pass through.
                placement2.showCmd = (placement2.showCmd == SW_SHOWMINIMIZED ? SW_SHOWNORMAL : placement2.showCmd);
                // The handle is zero if the window has no HWND yet. The Win32 result is not
                // checked and exceptions are swallowed, so failure is silent.
                var handle = new WindowInteropHelper(_window).Handle;
                SetWindowPlacement(handle, ref placement2);
            }
            catch
            {
                // Тихо
            }
        }

        [DllImport("user32.dll")]
        private static extern bool GetWindowPlacement(IntPtr hWnd, out WINDOWPLACEMENT lpwndpl);

        /// <summary>
        /// Get placement.
        /// </summary>
        public WINDOWPLACEMENT GetWindowPlacement()
        {
            var result = new WINDOWPLACEMENT();
            var handle = new WindowInteropHelper(_window).Handle;
            GetWindowPlacement(handle, out result);
            return result;
        }
    }
}
