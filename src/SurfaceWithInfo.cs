/*
 * SurfaceWithInfo pairs a captured Direct3D surface with its system-relative time and releases the
 * surface on disposal. MultithreadLock enters the device's multithread lock on construction and
 * leaves it on Dispose, for use in a using block.
 */
using Windows.Graphics.DirectX.Direct3D11;

using System;
using SharpDX.Direct3D11;
using Windows.Graphics.Capture;

using Device = SharpDX.Direct3D11.Device;
using SharpDX.DXGI;

namespace ALVIREL.MIDETEC.CrsVideo.Internal {
    class SurfaceWithInfo : IDisposable {
        public IDirect3DSurface Surface { get; internal set; }
        public TimeSpan SystemRelativeTime { get; internal set; }

        public void Dispose() {
            Surface?.Dispose();
            Surface = null;
        }
    }

    internal class MultithreadLock : IDisposable {
        private SharpDX.Direct3D11.Multithread _multithread;
        public MultithreadLock(SharpDX.Direct3D11.Multithread multithread) {
            _multithread = multithread;
            // A null Multithread makes the lock do nothing.
            _multithread?.Enter();
        }

        public void Dispose() {
            _multithread?.Leave();
            _multithread = null;
        }
    }
}
