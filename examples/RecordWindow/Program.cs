/*
 * Records one window, or a whole monitor, for some seconds into an MP4 file through Capture, the
 * way Program does for a process's main window. Options use Program's --name=value form:
 *   --window=ID or --monitor=ID   the handle (hex with 0x, or decimal); on Linux an X11 window id,
 *                                 and for a monitor the root window's id (xwininfo -root)
 *   --seconds=5 --file=capture.mp4 --res=1080 --fps=30 --mbps=4
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using ALVIREL.MIDETEC.CrsVideo;

string Arg(string name, string fallback) =>
    args.FirstOrDefault(a => a.StartsWith("--" + name + "="))?.Substring(name.Length + 3) ?? fallback;

IntPtr Handle(string s) => new IntPtr(s.StartsWith("0x")
    ? long.Parse(s.Substring(2), NumberStyles.HexNumber)
    : long.Parse(s));

int res = int.Parse(Arg("res", "1080"));
int fps = int.Parse(Arg("fps", "30"));
int mbps = int.Parse(Arg("mbps", "4"));
string file = Arg("file", "capture.mp4");
string window = Arg("window", null);

using (var capture = window != null
    ? Capture.FromWindow(Handle(window), res, fps, mbps)
    : Capture.FromMonitor(Handle(Arg("monitor", "0")), res, fps, mbps)) {
    var writer = capture.AttachWriter(file);
    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(Arg("seconds", "5"), CultureInfo.InvariantCulture)));
    capture.DetachWriter(writer);
}
Console.WriteLine("wrote " + file);
