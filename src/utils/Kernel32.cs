/*
 * Declares two kernel32 memory routines. RtlCopyMemory copies Length bytes from Source to
 * Destination, and FillMemory sets len bytes at destination to val; neither checks the regions.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace ALVIREL.MIDETEC.CrsVideo.Internal.utils {
    public static class Kernel32 {
        [DllImport("kernel32.dll")]
        [SuppressUnmanagedCodeSecurity]
        public static extern
            void RtlCopyMemory(IntPtr Destination, IntPtr Source, int Length);

        [DllImport("kernel32.dll")]
        [SuppressUnmanagedCodeSecurity]
        public static extern
            void FillMemory(IntPtr destination, int len, byte val);
    }
}
