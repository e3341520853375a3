/*
 * The parts of libX11 that the capture stand-in uses. Each thread opens its own connection to
 * $DISPLAY; X errors (such as a bad window id) make the failing call return 0 instead of ending
 * the process.
 */
using System;
using System.Runtime.InteropServices;
using Windows.Graphics;

namespace Windows {
    internal static class Xlib {
        private const string Lib = "libX11.so.6";
        public const int ZPixmap = 2;

        private delegate int ErrorHandler(IntPtr display, IntPtr errorEvent);
        private static readonly ErrorHandler s_ignoreErrors = (display, errorEvent) => 0;

        static Xlib() {
            XSetErrorHandler(s_ignoreErrors);
        }

        [DllImport(Lib)]
        private static extern IntPtr XSetErrorHandler(ErrorHandler handler);
        [DllImport(Lib)]
        public static extern IntPtr XOpenDisplay(string name);
        [DllImport(Lib)]
        public static extern int XCloseDisplay(IntPtr display);
        [DllImport(Lib)]
        public static extern IntPtr XDefaultRootWindow(IntPtr display);
        [DllImport(Lib)]
        private static extern int XGetWindowAttributes(IntPtr display, IntPtr window, int[] attributes);
        [DllImport(Lib)]
        public static extern IntPtr XGetImage(IntPtr display, IntPtr window, int x, int y, uint width, uint height, IntPtr planeMask, int format);
        [DllImport(Lib)]
        public static extern int XDestroyImage(IntPtr image);

        /// <summary>
        /// False when the window does not exist. XWindowAttributes is 136 bytes on 64-bit, with
        /// width and height its third and fourth ints.
        /// </summary>
        public static bool GetSize(IntPtr display, IntPtr window, out SizeInt32 size) {
            var attributes = new int[34];
            bool exists = XGetWindowAttributes(display, window, attributes) != 0;
            size = new SizeInt32 { Width = attributes[2], Height = attributes[3] };
            return exists;
        }
    }
}
