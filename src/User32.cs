/*
 * user32.dll calls for window state, window styles and monitors.
 */
using System;
using System.Runtime.InteropServices;

namespace ALVIREL.MIDETEC.CrsVideo.Internal {
    public static class User32 {
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// GetMonitorInfo needs cbSize set to the structure's size first, as FromDisplayWindow does
        /// with Marshal.SizeOf; rcMonitor covers the whole monitor and rcWork leaves out taskbars,
        /// both in virtual-screen coordinates.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MONITORINFO {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
        }

        public const int SW_RESTORE = 9;
        public const int GWL_STYLE = -16;
        public const int GWL_EXSTYLE = -20;
        /// <summary>
        /// With GA_ROOT, GetAncestor returns the root of the parent chain, so a top-level window
        /// returns itself, which is what IsWindowValidForCapture tests.
        /// </summary>
        public const uint GA_ROOT = 2;
        /// <summary>
        /// Makes MonitorFromWindow return the nearest monitor instead of zero when the window lies
        /// on none.
        /// </summary>
        public const uint MONITOR_DEFAULTTONEAREST = 2;
        public const long WS_DISABLED = 0x08000000;
        public const long WS_EX_TOOLWINDOW = 0x00000080;

        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll")]
        public static extern bool IsIconic(IntPtr hwnd);
        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hwnd, int nCmdShow);
        [DllImport("user32.dll")]
        public static extern IntPtr GetAncestor(IntPtr hwnd, uint gaFlags);
        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
        public static extern IntPtr GetWindowLongPtr(IntPtr hwnd, int nIndex);
        [DllImport("user32.dll")]
        public static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);
        [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")]
        public static extern bool GetMonitorInfo(IntPtr hmon, ref MONITORINFO lpmi);

        /// <summary>
        /// Restores a minimised or hidden window; a zero handle is left alone.
        /// </summary>
        public static void EnsureWindowVisible(IntPtr hwnd) {
            // A minimised window and a hidden one both get SW_RESTORE, which shows the window at
            // its former size and place; a visible, normal window is left as it is.
            if (hwnd != IntPtr.Zero && (IsIconic(hwnd) || !IsWindowVisible(hwnd))) {
                ShowWindow(hwnd, SW_RESTORE);
            }
        }
    }
}
