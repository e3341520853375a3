/*
 * Tests of the command-line program. Main is called through reflection while its trace output is
 * collected, and the private nested Args class is built from an argument array to check how
 * options are parsed.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using ALVIREL.MIDETEC.CrsVideo;
using Xunit;

namespace CrsVideo.Tests {
    public class ProgramTests {
        static string Run(params string[] args) {
            using var log = new Log();
            // Main is non-public; whatever it writes through Debug or Trace lands in the Log until
            // the Log is disposed when this method returns.
            typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
            return log.ToString();
        }

        /// <summary>Program.Args's fields, comma separated.</summary>
        static string Args(params string[] args) {
            var a = Activator.CreateInstance(typeof(Program).GetNestedType("Args", BindingFlags.NonPublic), new object[] { args });
            // The result follows this field order; all defaults give "0,1080,30,4,,0,0".
            return string.Join(",", "pid res fps mbps file saveRequest cancelRequest".Split(' ').Select(n => a.GetType().GetField(n).GetValue(a)));
        }

        [Fact] // .NET on Linux reports no main windows, so the list is empty
        public void ListModeReturns() {
            Assert.DoesNotContain("hwnd = ", Run());
        }

        [Fact] // Without a main window record mode ends before capturing
        public void RecordModeEndsWithoutMainWindow() {
            var file = Path.Combine(Path.GetTempPath(), "crs-none.mp4");
            var log = Run("--pid=" + Environment.ProcessId, "--file=" + file, "--save_request=0x10", "--cancel_request=0x11");
            Assert.Contains("Actually using hwnd 0", log);
            Assert.DoesNotContain("capture closed", log);
            // Path.ChangeExtension turns crs-none.mp4 into crs-none.2.mp4, and the test expects no
            // such file to appear.
            Assert.False(File.Exists(Path.ChangeExtension(file, "2.mp4")));
            // A pid that no process has gives a "Cannot find process" log line.
            Assert.Contains("Cannot find process", Run("--pid=" + int.MaxValue));
        }

        [Fact]
        public void ArgumentRules() {
            Assert.Equal("0,1080,60,4,f.mp4,420,420",
                Args("--fps=60", "--fps=5", "--pidx=7", "--FILE=x", "--file=f.mp4", "--save_request=0X1A4", "--cancel_request=1a4"));
            // Unparsable request values fall back to 0.
            Assert.Equal("0,1080,30,4,,0,0", Args("--save_request=0xzz", "--cancel_request=-"));
            // A bad --mbps throws instead, and reflection wraps the FormatException in a
            // TargetInvocationException.
            var e = Assert.Throws<TargetInvocationException>(() => Args("--mbps=4m"));
            Assert.IsType<FormatException>(e.InnerException);
        }
    }
}
