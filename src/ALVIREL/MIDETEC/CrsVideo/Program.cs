/*
 * Command-line entry point. With no --pid it writes the capturable windows to debug output and
 * exits. Otherwise it finds the process's main window and starts a Capture on it. A segment thread
 * then rotates two MP4 files, and an optional waiter thread stops the rotation when the caller
 * signals a save or cancel handle. Main blocks on the capture session and disposes the capture at
 * the end.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;
using System.Linq;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using ALVIREL.MIDETEC.CrsVideo.Internal;
using ALVIREL.MIDETEC.CrsVideo.Internal.wmf;

namespace ALVIREL.MIDETEC.CrsVideo {
    class Program {
        /// <summary>
        /// Options use the form --name=value. Absent options keep their defaults: pid 0, 1080 for
        /// resolution, 30 fps and 4 Mbps.
        /// </summary>
        private class Args {
            public int pid = 0;
            public int res = 1080;
            public int fps = 30;
            public int mbps = 4;

            public string file = null;
            public IntPtr saveRequest;
            public IntPtr cancelRequest;

            public Args(string[] args) {
                pid = (int)getInt(args, "pid").GetValueOrDefault(0);
                res = (int)getInt(args, "res").GetValueOrDefault(1080);
                fps = (int)getInt(args, "fps").GetValueOrDefault(30);
                mbps = (int)getInt(args, "mbps").GetValueOrDefault(4);
                file = get(args, "file");
                saveRequest = getHandle(args, "save_request");
                cancelRequest = getHandle(args, "cancel_request");
            }

            private string get(string[] args, string name) {
                // Matching is a case-sensitive prefix test on "--name=" and the first match wins;
                // "--fps=60" yields "60".
                name = "--" + name + "=";
                for (int i = 0; i < args.Length; i++) {
                    if (args[i].StartsWith(name)) {
                        return args[i].Substring(name.Length);
                    }
                }
                return null;
            }

            private long? getInt(string[] args, string name) {
                var s = get(args, name);
                if (s != null) {
                    // long.Parse throws on non-numeric text, so a malformed number ends the
                    // program before capture starts.
                    return long.Parse(s);
                }
                return null;
            }

            /// <summary>
            /// Handles are hex with an optional 0x prefix; "--save_request=0x1A4" gives 420.
            /// Unparsable text gives IntPtr.Zero, which counts as not supplied.
            /// </summary>
            private IntPtr getHandle(string[] args, string name) {
                var s = get(args, name);

                if (s != null) {
                    if (s.StartsWith("0x", StringComparison.CurrentCultureIgnoreCase)) {
                        s = s.Substring(2);
                    }
                    var v = 0L;
                    if (!long.TryParse(s, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out v)) {
                        return IntPtr.Zero;
                    }
                    return new IntPtr(v);
                }
                return IntPtr.Zero;
            }
        }

        [DllImport("kernel32.dll")]
        private static extern uint WaitForSingleObject(IntPtr lpHandle, uint dwMilliseconds);
        [DllImport("kernel32.dll")]
        private static extern uint WaitForMultipleObjects(Int32 count, IntPtr[] lpHandles, bool waitAll, uint dwMilliseconds);

        [DllImport("Oleacc.dll")]
        private static extern IntPtr GetProcessHandleFromHwnd(IntPtr hwnd);

        public class ProcessInfo {
            public string name;
            public long pid;
            public IntPtr hwnd;
        }

        /// <summary>
        /// Keeps only processes whose main window title is not blank and whose main window passes
        /// IsWindowValidForCapture.
        /// </summary>
        private static ProcessInfo[] ListProcesses() {
            var processes =
                from process in Process.GetProcesses()
                where
                    !String.IsNullOrWhiteSpace(process.MainWindowTitle) &&
                     WindowEnumerationHelper.IsWindowValidForCapture(process.MainWindowHandle)
                    select new ProcessInfo {
                        name = process.MainWindowTitle,
                        hwnd = process.MainWindowHandle,
                        pid = process.Id
                    };
            return processes.ToArray();
        }

        static void Main(string[] args) {
            PinvokeDebugLogging.AttachListener();
            var argp = new Args(args);

            // A pid of 0, meaning the option was absent, selects list mode; nothing is recorded.
            if (argp.pid == 0) {
                var procs = ListProcesses();
                foreach (var proc in procs) {
                    Debug.WriteLine("name = " + proc.name + ", hwnd = " + proc.hwnd);
                }
                return;
            }

            var hwnd = IntPtr.Zero;
            // Returns IntPtr.Zero for an exited process, and Main then returns without capturing.
            IntPtr gethwnd() {
                var proc = Process.GetProcesses().FirstOrDefault(p => p.Id == argp.pid);
                if (proc == null) {
                    Debug.WriteLine("Cannot find process " + argp.pid);
                    return IntPtr.Zero;
                }

                if (proc.HasExited) {
                    Debug.WriteLine("Process " + argp.pid + " has exited");
                    return IntPtr.Zero;

                }

                Debug.WriteLine("Using hwnd {0:x}", proc.MainWindowHandle);
                var hwnd = proc.MainWindowHandle;
                Debug.WriteLine("Actually using hwnd {0:x}", hwnd);

                return hwnd;
            }

            hwnd = gethwnd();
            if (hwnd == IntPtr.Zero) {
                return;
            }

            var capture = Capture.FromWindow(hwnd, argp.res, argp.fps, argp.mbps);
            Thread segmenter = null;
            try {

                // For --file=C:\v\clip.mp4 this gives C:\v\clip.1.mp4 and C:\v\clip.2.mp4.
                string file1 = Path.ChangeExtension(argp.file, "1" + Path.GetExtension(argp.file));
                string file2 = Path.ChangeExtension(argp.file, "2" + Path.GetExtension(argp.file));
                var segmentDuration = TimeSpan.FromSeconds(15);
                var isRunning = true;
                var mutex = new object();
                // Without a save handle, each finished segment is moved over argp.file right away.
                // With one, segments stay in the .1 and .2 files for the caller.
                bool autoSave = argp.saveRequest == IntPtr.Zero;

                // Only nonzero handles are waited on; with none, no waiter thread is started.
                var validHandles = new List<IntPtr>();
                if (argp.saveRequest != IntPtr.Zero) {
                    validHandles.Add(argp.saveRequest);
                }
                if (argp.cancelRequest != IntPtr.Zero) {
                    validHandles.Add(argp.cancelRequest);
                }
                if (validHandles.Count > 0) {
                    // Blocks with an INFINITE timeout until any handle is signalled (waitAll is
                    // false), then clears isRunning. The loop tests isRunning only once per two
                    // segments, so a signal 5 s into an iteration lets about 25 s more run before
                    // it exits. It is a background thread, so a handle never signalled does not
                    // keep the process alive once the session has ended.
                    new Thread(() => {
                        int r = 0;
                        if (validHandles.Count == 1) {
                            r = (int)WaitForSingleObject(validHandles[0], 0xFFFFFFFF);
                        } else {
                            r = (int)WaitForMultipleObjects(validHandles.Count, validHandles.ToArray(), false, 0xFFFFFFFF);
                        }
                        Debug.WriteLine("WaitForMultipleObjects done = {0}", r);
                        isRunning = false;
                        lock (mutex) {
                            Monitor.PulseAll(mutex);
                        }
                    }) { IsBackground = true }.Start();
                }

                // Holds mutex for the whole loop. file2 starts at 0 s and file1 at 15 s; every 15
                // s one writer is closed and reopened. Each closed file therefore covers about 30
                // s, and the two files overlap by 15 s (0–30, 15–45, 30–60 and so on).
                segmenter = new Thread(() => {
                    MediaSinkWriter writer = null;
                    MediaSinkWriter writer2 = null;
                    try {
                        lock (mutex) {
                            writer2 = capture.AttachWriter(file2);
                            while (isRunning) {
                                Thread.Sleep(segmentDuration);
                                if (writer != null) {
                                    capture.DetachWriter(writer);
                                    writer = null;
                                    // The target is deleted first because File.Move fails when the
                                    // destination exists; File.Delete ignores a missing file.
                                    if (autoSave) {
                                        File.Delete(argp.file);
                                        File.Move(file1, argp.file);
                                    }
                                }
                                writer = capture.AttachWriter(file1);
                                Thread.Sleep(segmentDuration);
                                if(writer2 != null) {
                                    capture.DetachWriter(writer2);
                                    writer2 = null;
                                    if (autoSave) {
                                        File.Delete(argp.file);
                                        File.Move(file2, argp.file);
                                    }
                                }
                                writer2 = capture.AttachWriter(file2);
                            }
                        }
                    } catch (ThreadInterruptedException) {
                    } catch (Exception e) {
                        Debug.WriteLine("error: " + e.Message);
                    } finally {
                        // Writers still attached when the loop ends or fails are detached here,
                        // which closes their partial segments.
                        if (writer != null) {
                            capture.DetachWriter(writer);
                        }
                        if (writer2 != null) {
                            capture.DetachWriter(writer2);
                        }
                    }

                });
                segmenter.Start();

                // Main waits here for the media session to finish.
                capture.Wait();
            } catch (ThreadInterruptedException) {

            } catch (Exception e) {
                Debug.WriteLine("error: " + e.Message);
            }
            // Runs even after an exception was caught above, so the pipeline is always torn down.
            // The rotation is interrupted first, and its finally closes the partial segments while
            // the sink still exists.
            segmenter?.Interrupt();
            segmenter?.Join();
            capture.Dispose();
            Debug.WriteLine("capture closed");
        }
    }
}
