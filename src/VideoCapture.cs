/*
 * Captures a window or a monitor through Windows.Graphics.Capture. Each frame is copied, under the
 * device's multithread lock, through a CPU-readable staging texture into an ARGB32 Media
 * Foundation sample timed from the frame's system-relative time, and raised through OnSample.
 */
using System;
using System.Runtime.InteropServices;
using MediaFoundation;
using SharpDX;
using SharpDX.Direct3D11;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.UI;
using ALVIREL.MIDETEC.CrsVideo.Internal.utils;
using ALVIREL.MIDETEC.CrsVideo.Internal.wmf;

namespace ALVIREL.MIDETEC.CrsVideo.Internal {
    class VideoCapture : ISampleCapture {
        private const int                   FrameRate = 30;
        private Device                      m_device;
        private Multithread                 m_multithread;
        private Direct3D11CaptureFramePool  m_framePool;
        private GraphicsCaptureSession      m_session;
        /// <summary>
        /// The part of each frame that makes the samples: the whole item, or the window's bounds
        /// on its monitor for FromDisplayWindow.
        /// </summary>
        private User32.RECT                 m_crop;
        private MediaType                   m_videoType;
        /// <summary>
        /// Kept from frame to frame and made anew only when the frame size changes.
        /// </summary>
        private Texture2D                   m_staging;

        public static VideoCapture FromWindow(Device device, IntPtr hwnd) {
            return new VideoCapture(device, GraphicsCaptureItem.TryCreateFromWindowId(new WindowId { Value = (ulong)hwnd }), null);
        }

        public static VideoCapture FromMonitor(Device device, IntPtr hmon) {
            return new VideoCapture(device, GraphicsCaptureItem.TryCreateFromDisplayId(new DisplayId { Value = (ulong)hmon }), null);
        }

        /// <summary>
        /// Captures the monitor the window is on, cropped to the window's visible bounds at the
        /// time of the call, clipped to the monitor.
        /// </summary>
        public static VideoCapture FromDisplayWindow(Device device, IntPtr hwnd) {
            IntPtr hmon = User32.MonitorFromWindow(hwnd, User32.MONITOR_DEFAULTTONEAREST);
            var info = new User32.MONITORINFO { cbSize = Marshal.SizeOf<User32.MONITORINFO>() };
            if (!User32.GetMonitorInfo(hmon, ref info) || !DwmApi.GetExtendedFrameBounds(hwnd, out User32.RECT bounds)) {
                throw new ArgumentException("Cannot find the window's bounds on its monitor");
            }
            User32.RECT monitor = info.rcMonitor;
            var crop = new User32.RECT {
                Left = Math.Max(bounds.Left, monitor.Left) - monitor.Left,
                Top = Math.Max(bounds.Top, monitor.Top) - monitor.Top,
                Right = Math.Min(bounds.Right, monitor.Right) - monitor.Left,
                Bottom = Math.Min(bounds.Bottom, monitor.Bottom) - monitor.Top,
            };
            return new VideoCapture(device, GraphicsCaptureItem.TryCreateFromDisplayId(new DisplayId { Value = (ulong)hmon }), crop);
        }

        private VideoCapture(Device device, GraphicsCaptureItem item, User32.RECT? crop) {
            if (item == null) {
                throw new ArgumentException("Cannot capture this window or monitor");
            }
            m_device = device;
            m_multithread = device.QueryInterface<Multithread>();
            m_crop = crop ?? new User32.RECT { Right = item.Size.Width, Bottom = item.Size.Height };
            m_videoType = MediaType.ARGB32((uint)(m_crop.Right - m_crop.Left), (uint)(m_crop.Bottom - m_crop.Top), FrameRate);
            m_framePool = Direct3D11CaptureFramePool.CreateFreeThreaded(Direct3D11Helper.CreateDirect3DDeviceFromSharpDXDevice(device), DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, item.Size);
            m_framePool.FrameArrived += OnFrameArrived;
            m_session = m_framePool.CreateCaptureSession(item);
            m_session.StartCapture();
        }

        public void Dispose() {
            m_session?.Dispose();
            m_session = null;
            m_framePool?.Dispose();
            m_framePool = null;
            m_staging?.Dispose();
            m_staging = null;
            m_multithread?.Dispose();
            m_multithread = null;
        }

        public MediaType GetMediaType() => m_videoType;

        public event ISampleCapture.SampleHandler OnSample;

        private void OnFrameArrived(Direct3D11CaptureFramePool sender, object args) {
            IMFMediaBuffer buffer = null;
            IMFSample sample = null;
            try {
                using (var frame = sender.TryGetNextFrame()) {
                    if (frame == null) {
                        return;
                    }
                    using (new MultithreadLock(m_multithread))
                    using (var surface = new SurfaceWithInfo { Surface = frame.Surface, SystemRelativeTime = frame.SystemRelativeTime }) {
                        buffer = CopyToBuffer(surface);
                        COM.Check(MFExtern.MFCreateSample(out sample));
                        COM.Check(sample.AddBuffer(buffer));
                        // TimeSpan ticks are 100-ns units, as Media Foundation times are.
                        COM.Check(sample.SetSampleTime(surface.SystemRelativeTime.Ticks));
                        COM.Check(sample.SetSampleDuration(10_000_000 / FrameRate));
                    }
                }
                OnSample?.Invoke(sample);
            } finally {
                COM.Release(ref sample);
                COM.Release(ref buffer);
            }
        }

        /// <summary>
        /// Copies the crop of the frame row by row into a buffer of the sample's size. Whatever
        /// the frame does not cover (it got smaller than the sample) is cleared to zero.
        /// </summary>
        private IMFMediaBuffer CopyToBuffer(SurfaceWithInfo surface) {
            int width = m_crop.Right - m_crop.Left;
            int height = m_crop.Bottom - m_crop.Top;
            COM.Check(MFExtern.MFCreateMemoryBuffer(width * height * 4, out IMFMediaBuffer buffer));
            using (var texture = Direct3D11Helper.CreateSharpDXTexture2D(surface.Surface)) {
                Texture2DDescription description = texture.Description;
                description.Usage = ResourceUsage.Staging;
                description.CpuAccessFlags = CpuAccessFlags.Read;
                description.BindFlags = BindFlags.None;
                description.OptionFlags = ResourceOptionFlags.None;
                if (m_staging == null || m_staging.Description.Width != description.Width || m_staging.Description.Height != description.Height) {
                    m_staging?.Dispose();
                    m_staging = new Texture2D(m_device, description);
                }
                m_device.ImmediateContext.CopyResource(texture, m_staging);
                DataBox box = m_device.ImmediateContext.MapSubresource(m_staging, 0, MapMode.Read, MapFlags.None);
                COM.Check(buffer.Lock(out IntPtr data, out int maxLength, out int currentLength));
                int rows = Math.Clamp(description.Height - m_crop.Top, 0, height);
                int rowBytes = Math.Clamp(description.Width - m_crop.Left, 0, width) * 4;
                for (int y = 0; y < rows; y++) {
                    IntPtr row = data + y * width * 4;
                    Kernel32.RtlCopyMemory(row, box.DataPointer + (m_crop.Top + y) * box.RowPitch + m_crop.Left * 4, rowBytes);
                    Kernel32.FillMemory(row + rowBytes, width * 4 - rowBytes, 0);
                }
                Kernel32.FillMemory(data + rows * width * 4, (height - rows) * width * 4, 0);
                m_device.ImmediateContext.UnmapSubresource(m_staging, 0);
                COM.Check(buffer.Unlock());
                COM.Check(buffer.SetCurrentLength(width * height * 4));
            }
            return buffer;
        }
    }
}
