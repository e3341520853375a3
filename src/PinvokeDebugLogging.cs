/*
 * Sends Trace and Debug output to the system debug output through OutputDebugStringW.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ALVIREL.MIDETEC.CrsVideo.Internal {
    public static class PinvokeDebugLogging {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern void OutputDebugStringW(string lpOutputString);

        /// <summary>
        /// Overrides only the two text methods, so each message this listener receives goes
        /// straight to OutputDebugStringW unbuffered; WriteLine appends Environment.NewLine itself.
        /// </summary>
        private class DebugOutputListener : TraceListener {
            public override void Write(string message) => OutputDebugStringW(message);
            public override void WriteLine(string message) => OutputDebugStringW(message + Environment.NewLine);
        }

        /// <summary>
        /// Each call adds another listener, so calling it twice shows every message twice.
        /// </summary>
        public static void AttachListener() {
            Trace.Listeners.Add(new DebugOutputListener());
        }
    }
}
