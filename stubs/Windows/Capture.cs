/*
 * Stands in for WinRT's Windows.Graphics.Capture. It captures this machine's X11 display through
 * libX11: a window id is an X11 window id, a display id the default screen's root window. Once the
 * session starts, the frame pool's own thread grabs the item 30 times a second into a B8G8R8A8
 * texture and raises FrameArrived; a frame nobody takes is dropped.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using SharpDX;
using SharpDX.Direct3D11;
using Format = SharpDX.DXGI.Format;
using Windows.Foundation;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.UI;

namespace Windows.Graphics.Capture {
    public class GraphicsCaptureItem {
        internal IntPtr m_window;

        public SizeInt32 Size { get; private set; }

        public static GraphicsCaptureItem TryCreateFromWindowId(WindowId windowId) => TryCreate((IntPtr)windowId.Value, false);
        public static GraphicsCaptureItem TryCreateFromDisplayId(DisplayId displayId) => TryCreate((IntPtr)displayId.Value, true);

        /// <summary>
        /// Null when there is no display, the id names no window, or a display id is not the
        /// root window.
        /// </summary>
        private static GraphicsCaptureItem TryCreate(IntPtr window, bool root) {
            IntPtr display = Xlib.XOpenDisplay(null);
            if (display == IntPtr.Zero) {
                return null;
            }
            try {
                if (root && window != Xlib.XDefaultRootWindow(display) || !Xlib.GetSize(display, window, out SizeInt32 size)) {
                    return null;
                }
                return new GraphicsCaptureItem { m_window = window, Size = size };
            } finally {
                Xlib.XCloseDisplay(display);
            }
        }
    }

    public class Direct3D11CaptureFramePool : IDisposable {
        private static readonly TimeSpan    FramePeriod = TimeSpan.FromTicks(10_000_000 / 30);
        private Device                      m_device;
        private IntPtr                      m_window;
        private Thread                      m_thread;
        private ManualResetEventSlim        m_stop = new ManualResetEventSlim();
        private Direct3D11CaptureFrame      m_frame;

        /// <summary>
        /// Frames take the window's size at each grab, whatever the size and buffer count given.
        /// </summary>
        public static Direct3D11CaptureFramePool CreateFreeThreaded(IDirect3DDevice device, DirectXPixelFormat pixelFormat, int numberOfBuffers, SizeInt32 size) {
            return new Direct3D11CaptureFramePool { m_device = ((Direct3DDevice)device).Device };
        }

        public event TypedEventHandler<Direct3D11CaptureFramePool, object> FrameArrived;

        public GraphicsCaptureSession CreateCaptureSession(GraphicsCaptureItem item) => new GraphicsCaptureSession { m_framePool = this, m_item = item };

        /// <summary>
        /// Hands out the frame being announced, once; null at any other time.
        /// </summary>
        public Direct3D11CaptureFrame TryGetNextFrame() {
            var frame = m_frame;
            m_frame = null;
            return frame;
        }

        public void Dispose() {
            m_stop.Set();
            if (m_thread != null && m_thread != Thread.CurrentThread) {
                m_thread.Join();
            }
        }

        internal void Start(IntPtr window) {
            m_window = window;
            m_thread = new Thread(Run) { IsBackground = true, Name = "Capture frame pool" };
            m_thread.Start();
        }

        /// <summary>
        /// Ticks that pass while a grab or a handler is still busy are skipped. A handler's
        /// exception is swallowed, as the system does with a failed WinRT event handler.
        /// </summary>
        private void Run() {
            IntPtr display = Xlib.XOpenDisplay(null);
            TimeSpan next = Stopwatch.GetElapsedTime(0);
            TimeSpan now;
            do {
                m_frame = Grab(display);
                if (m_frame != null) {
                    try {
                        FrameArrived?.Invoke(this, null);
                    } catch (Exception) {
                    }
                    TryGetNextFrame()?.Dispose();
                }
                next += FramePeriod;
                now = Stopwatch.GetElapsedTime(0);
                if (next < now) {
                    next = now;
                }
            } while (!m_stop.Wait(next - now));
            Xlib.XCloseDisplay(display);
        }

        /// <summary>
        /// Null while the window is gone, unmapped or not wholly on screen. ZPixmap pixels of a
        /// 24/32-bit TrueColor display are B, G, R and an unused byte, which becomes opaque alpha.
        /// XImage keeps data at byte 16 and bytes_per_line at byte 44 on 64-bit.
        /// </summary>
        private unsafe Direct3D11CaptureFrame Grab(IntPtr display) {
            if (!Xlib.GetSize(display, m_window, out SizeInt32 size)) {
                return null;
            }
            IntPtr image = Xlib.XGetImage(display, m_window, 0, 0, (uint)size.Width, (uint)size.Height, (IntPtr)(-1), Xlib.ZPixmap);
            if (image == IntPtr.Zero) {
                return null;
            }
            TimeSpan time = Stopwatch.GetElapsedTime(0);
            var texture = new Texture2D(m_device, new Texture2DDescription { Width = size.Width, Height = size.Height, Format = Format.B8G8R8A8_UNorm });
            DataBox box = m_device.ImmediateContext.MapSubresource(texture, 0, MapMode.Write, MapFlags.None);
            byte* data = (byte*)Marshal.ReadIntPtr(image, 16);
            int bytesPerLine = Marshal.ReadInt32(image, 44);
            for (int y = 0; y < size.Height; y++) {
                uint* source = (uint*)(data + y * bytesPerLine);
                uint* destination = (uint*)((byte*)box.DataPointer + y * box.RowPitch);
                for (int x = 0; x < size.Width; x++) {
                    destination[x] = source[x] | 0xFF000000;
                }
            }
            m_device.ImmediateContext.UnmapSubresource(texture, 0);
            Xlib.XDestroyImage(image);
            return new Direct3D11CaptureFrame(new Direct3DSurface { Texture = texture }, time, size);
        }
    }

    public class Direct3D11CaptureFrame : IDisposable {
        internal Direct3D11CaptureFrame(IDirect3DSurface surface, TimeSpan systemRelativeTime, SizeInt32 contentSize) {
            Surface = surface;
            SystemRelativeTime = systemRelativeTime;
            ContentSize = contentSize;
        }

        public IDirect3DSurface Surface { get; }
        public TimeSpan SystemRelativeTime { get; }
        public SizeInt32 ContentSize { get; }

        public void Dispose() => Surface.Dispose();
    }

    public class GraphicsCaptureSession : IDisposable {
        internal Direct3D11CaptureFramePool m_framePool;
        internal GraphicsCaptureItem m_item;

        public void StartCapture() => m_framePool.Start(m_item.m_window);
        public void Dispose() => m_framePool.Dispose();
    }
}
