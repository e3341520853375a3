/*
 * Decides which top-level windows can be offered for capture.
 */
using System;

namespace ALVIREL.MIDETEC.CrsVideo.Internal {
    static class WindowEnumerationHelper {
        /// <summary>
        /// A capturable window is visible, its own root ancestor, enabled, and not a tool window.
        /// </summary>
        public static bool IsWindowValidForCapture(IntPtr hwnd) {
            if (hwnd == IntPtr.Zero || !User32.IsWindowVisible(hwnd) || User32.GetAncestor(hwnd, User32.GA_ROOT) != hwnd) {
                return false;
            }
            long style = User32.GetWindowLongPtr(hwnd, User32.GWL_STYLE).ToInt64();
            long exStyle = User32.GetWindowLongPtr(hwnd, User32.GWL_EXSTYLE).ToInt64();
            return (style & User32.WS_DISABLED) == 0 && (exStyle & User32.WS_EX_TOOLWINDOW) == 0;
        }
    }
}
