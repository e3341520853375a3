/*
 * Declares the Desktop Window Manager call that reads a window attribute, and wraps it to read a
 * window's extended frame bounds into a User32.RECT.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace ALVIREL.MIDETEC.CrsVideo.Internal.utils {
    public static class DwmApi {
        public enum DwmWindowAttribute : int {
            DWMWA_NCRENDERING_ENABLED = 1,
            DWMWA_FLIP3D_POLICY = 8,
            DWMWA_EXTENDED_FRAME_BOUNDS = 9,
            DWMWA_DISALLOW_PEEK = 11,
            DWMWA_EXCLUDED_FROM_PEEK = 12,
        }

        [DllImport("Dwmapi.dll")]
        [SuppressUnmanagedCodeSecurity]
        public static extern int DwmGetWindowAttribute(IntPtr hwnd, DwmWindowAttribute attr, out User32.RECT pvAttribute, int cbAttribute);

        /// <summary>
        /// Returns true only when DwmGetWindowAttribute returns 0. The buffer size passed in is the
        /// marshaled size of User32.RECT.
        /// </summary>
        public static bool GetExtendedFrameBounds(IntPtr hwnd, out User32.RECT windowRect) {
            return DwmGetWindowAttribute(hwnd, DwmWindowAttribute.DWMWA_EXTENDED_FRAME_BOUNDS, out windowRect, Marshal.SizeOf(typeof(User32.RECT))) == 0;
        }
    }
}
