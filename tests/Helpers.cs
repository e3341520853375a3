/*
 * Test helpers used by the other test files. One X connection to the test display creates,
 * repaints and destroys plain windows for the capture code to record. Reflection reaches private
 * fields and constructors, ffprobe and ffmpeg check a recorded MP4, and three small classes
 * replace a capture, a sink writer and the program's trace output. FakeCapture hands samples to
 * whatever is subscribed to OnSample when Raise is called, and RecordingWriter only notes stream
 * indexes, so pipeline tests can watch routing and timestamps without encoding anything.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using ALVIREL.MIDETEC.CrsVideo.Internal;
using ALVIREL.MIDETEC.CrsVideo.Internal.wmf;
using MediaFoundation;
using Xunit;

namespace CrsVideo.Tests {
    /// <summary>Reflection, X11 windows of the test display, and checks of recorded files.</summary>
    static class Helpers {
        const string LibX11 = "libX11.so.6";
        [DllImport(LibX11)] static extern IntPtr XOpenDisplay(string name);
        [DllImport(LibX11)] static extern IntPtr XDefaultRootWindow(IntPtr d);
        [DllImport(LibX11)] static extern IntPtr XCreateSimpleWindow(IntPtr d, IntPtr parent, int x, int y, uint w, uint h, uint border, ulong borderPixel, ulong background);
        [DllImport(LibX11)] static extern int XMapWindow(IntPtr d, IntPtr w);
        [DllImport(LibX11)] static extern int XSync(IntPtr d, bool discard);
        [DllImport(LibX11)] static extern int XSetWindowBackground(IntPtr d, IntPtr w, ulong pixel);
        [DllImport(LibX11)] static extern int XClearWindow(IntPtr d, IntPtr w);
        [DllImport(LibX11)] static extern int XDestroyWindow(IntPtr d, IntPtr w);

        /// <summary>
        /// Opened once with a null name, so libX11 uses $DISPLAY; every helper below shares this
        /// connection and the root window of its default screen.
        /// </summary>
        static readonly IntPtr Display = XOpenDisplay(null);
        public static IntPtr Root => XDefaultRootWindow(Display);

        public static IntPtr Window(uint rgb) {
            // A 320x240 window at the root's top-left with no border, whose background pixel is
            // the given value; Check later compares recorded pixels with the same value read as
            // 0xRRGGBB.
            var w = XCreateSimpleWindow(Display, Root, 0, 0, 320, 240, 0, 0, rgb);
            XMapWindow(Display, w);
            // XSync waits until the server has handled the create and map requests, so the window
            // exists and is mapped before any capture looks for it.
            XSync(Display, false);
            return w;
        }

        public static void Paint(IntPtr w, uint rgb) {
            XSetWindowBackground(Display, w, rgb);
            // Setting the background alone does not redraw the window; clearing it repaints the
            // whole window in the new colour.
            XClearWindow(Display, w);
            XSync(Display, false);
        }

        public static void Destroy(IntPtr w) {
            XDestroyWindow(Display, w);
            XSync(Display, false);
        }

        public static object FieldValue(object o, string name) => Field(o, name).GetValue(o);
        public static void Set(object o, string name, object v) => Field(o, name).SetValue(o, v);
        /// <summary>
        /// Finds only fields declared on the object's own runtime type; an unknown name gives null,
        /// and the caller then fails with a NullReferenceException.
        /// </summary>
        static FieldInfo Field(object o, string name) => o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// Picks the non-public constructor whose parameters match the given arguments.
        /// </summary>
        public static T New<T>(params object[] a) => (T)Activator.CreateInstance(typeof(T), BindingFlags.NonPublic | BindingFlags.Instance, null, a, null);

        static byte[] Run(string exe, params string[] args) {
            var p = Process.Start(new ProcessStartInfo(exe, args) { RedirectStandardOutput = true });
            var o = new MemoryStream();
            // Standard output is read to its end before WaitForExit, so a child that fills the
            // pipe buffer cannot block both processes.
            p.StandardOutput.BaseStream.CopyTo(o);
            p.WaitForExit();
            return o.ToArray();
        }

        /// <summary>
        /// The file's video stream is "codec,width,height", it lasts about the given seconds, and
        /// its first frame's centre pixel is the colour 0xRRGGBB.
        /// </summary>
        public static void Check(string file, string stream, double seconds, uint rgb) {
            // With csv=p=0, the first line is the video stream's codec,width,height and the second
            // is the container duration in seconds.
            var p = Encoding.ASCII.GetString(Run("ffprobe", "-v", "error", "-select_streams", "v:0",
                "-show_entries", "stream=codec_name,width,height:format=duration", "-of", "csv=p=0", file)).Split('\n');
            Assert.Equal(stream, p[0]);
            // The duration may be up to 0.8 s short or 1 s long, which leaves room for the start
            // and end of a recording.
            Assert.InRange(double.Parse(p[1], CultureInfo.InvariantCulture), seconds - 0.8, seconds + 1);
            var s = stream.Split(',');
            // Byte offset of the centre pixel in the rgb24 frame, at three bytes per pixel; for
            // 1280x720 this is (360*1280+640)*3 = 1384320.
            int w = int.Parse(s[1]), h = int.Parse(s[2]), i = (h / 2 * w + w / 2) * 3;
            var px = Run("ffmpeg", "-v", "error", "-i", file, "-frames:v", "1", "-f", "rawvideo", "-pix_fmt", "rgb24", "-");
            for (int k = 0; k < 3; k++) {
                // Shift binds looser than subtraction, so k = 0, 1 and 2 take bits 16, 8 and 0:
                // red, green and blue. For 0xC83232, red is 200 and must decode to 176..224, which
                // allows for compression loss.
                int c = (int)(rgb >> 16 - 8 * k & 255);
                Assert.InRange(px[i + k], c - 24, c + 24);
            }
        }
    }

    /// <summary>Collects what the program writes through Debug.WriteLine.</summary>
    class Log : TraceListener {
        readonly StringBuilder m_text = new StringBuilder();
        public Log() { Trace.Listeners.Add(this); }
        /// <summary>
        /// Locked because the program may write from several threads at once.
        /// </summary>
        public override void Write(string m) { lock (m_text) m_text.Append(m); }
        public override void WriteLine(string m) => Write(m + "\n");
        public override string ToString() { lock (m_text) return m_text.ToString(); }
        /// <summary>
        /// Removing the listener on dispose keeps later tests' output from collecting here.
        /// </summary>
        protected override void Dispose(bool disposing) => Trace.Listeners.Remove(this);
    }

    /// <summary>A capture whose samples the test raises.</summary>
    class FakeCapture : ISampleCapture {
        readonly MediaType m_type;
        public FakeCapture(MediaType type) { m_type = type; }
        public MediaType GetMediaType() => m_type;
        public event ISampleCapture.SampleHandler OnSample;
        public void Dispose() { }

        public IMFSample Raise(long time) {
            MFExtern.MFCreateSample(out IMFSample s);
            s.SetSampleTime(time);
            // Handlers run synchronously on the caller's thread, and at least one must be
            // subscribed or this throws. The sample is returned so the test can read the time the
            // handler left on it.
            OnSample(s);
            return s;
        }
    }

    /// <summary>A sink writer that only notes the stream of each sample written.</summary>
    class RecordingWriter : IMFSinkWriter {
        public readonly System.Collections.Generic.List<int> Streams = new System.Collections.Generic.List<int>();
        public HResult AddStream(IMFMediaType t, out int i) { i = 0; return 0; }
        public HResult SetInputMediaType(int i, IMFMediaType t, IMFAttributes p) => 0;
        public HResult BeginWriting() => 0;
        /// <summary>
        /// Locked because grabber callbacks may arrive on other threads; the list keeps one index
        /// per written sample, in order.
        /// </summary>
        public HResult WriteSample(int i, IMFSample s) { lock (Streams) Streams.Add(i); return 0; }
        public HResult Finalize_() => 0;
    }
}
