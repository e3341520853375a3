/*
 * End-to-end recordings on the X test display. A plain window or the root window is painted a
 * known colour and recorded to MP4 through Capture and its writers. Each file is then checked with
 * ffprobe and ffmpeg for codec, size, duration and the colour of its first frame's centre pixel.
 * Recording time is set with Thread.Sleep, so durations are checked loosely.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ALVIREL.MIDETEC.CrsVideo;
using Xunit;

namespace CrsVideo.Tests {
    /// <summary>One class, so the recordings never run at the same time.</summary>
    public class RecordingTests {
        // The test host keeps pool threads busy that the program would have to itself.
        static RecordingTests() => ThreadPool.SetMinThreads(16, 16);

        const uint Red = 0xC83232, Blue = 0x3264C8, Green = 0x32C850;

        /// <summary>
        /// Any file left by an earlier run is deleted, so Check reads only what this run wrote.
        /// </summary>
        static string File(string name) {
            var f = Path.Combine(Path.GetTempPath(), "crs-" + name + ".mp4");
            System.IO.File.Delete(f);
            return f;
        }

        [Fact] // A second writer attached later, and Dispose ending a Wait
        public void RecordsAWindow() {
            string first = File("first"), second = File("second");
            var window = Helpers.Window(Red);
            try {
                var capture = Capture.FromWindow(window, 720, 30, 4);
                var waiter = Task.Run(capture.Wait);
                var w1 = capture.AttachWriter(first);
                // The first writer runs about 2 + 0.5 + 2 = 4.5 s and starts red. The second joins
                // after the blue paint has had 0.5 s to show, so it lasts about 2 s and starts
                // blue.
                Thread.Sleep(2000);
                Helpers.Paint(window, Blue);
                Thread.Sleep(500);
                var w2 = capture.AttachWriter(second);
                Thread.Sleep(2000);
                capture.DetachWriter(w1);
                capture.DetachWriter(w2);
                // Detaching every writer does not end Wait; only Dispose does.
                Assert.False(waiter.IsCompleted);
                capture.Dispose();
                Assert.True(waiter.Wait(10000));
            } finally {
                // The window is destroyed even when an assertion above fails.
                Helpers.Destroy(window);
            }
            // The 320x240 window is recorded at 1280x720 for a requested 720.
            Helpers.Check(first, "h264,1280,720", 4.5, Red);
            Helpers.Check(second, "h264,1280,720", 2, Blue);
        }

        [Fact]
        public void MissingWindowThrows() {
            var window = Helpers.Window(Red);
            Helpers.Destroy(window);
            // The 10 s bound on the task makes a hang fail the test instead of blocking it.
            Assert.True(Task.Run(() => Assert.ThrowsAny<Exception>(() => Capture.FromWindow(window, 720, 30, 4))).Wait(10000));
        }

        [Fact]
        public void RecordsTheMonitor() {
            var file = File("monitor");
            Helpers.Paint(Helpers.Root, Green);
            using (var capture = Capture.FromMonitor(Helpers.Root, 1080, 30, 4)) {
                var w = capture.AttachWriter(file);
                Thread.Sleep(2000);
                capture.DetachWriter(w);
            }
            // A requested 1080 gives 1920x1080.
            Helpers.Check(file, "h264,1920,1080", 2, Green);
        }
    }
}
