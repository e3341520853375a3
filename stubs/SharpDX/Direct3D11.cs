/*
 * Stands in for SharpDX.Direct3D11 (Direct3D 11): a device whose textures keep their pixels in
 * CPU memory (4 bytes per pixel, B8G8R8A8), the multithread lock, and the context calls the
 * project makes. Native pointers are GCHandle IntPtrs naming the managed objects.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using SharpDX.Direct3D;
using SharpDX.DXGI;

namespace SharpDX.Direct3D11 {
    [Flags]
    public enum DeviceCreationFlags {
        BgraSupport = 32,
    }

    public enum ResourceUsage {
        Staging = 3,
    }

    [Flags]
    public enum BindFlags {
        None = 0,
    }

    [Flags]
    public enum CpuAccessFlags {
        Read = 131072,
    }

    [Flags]
    public enum ResourceOptionFlags {
        None = 0,
    }

    public enum MapMode {
        Read = 1,
        Write = 2,
    }

    [Flags]
    public enum MapFlags {
        None = 0,
    }

    public struct Texture2DDescription {
        public int Width;
        public int Height;
        public Format Format;
        public ResourceUsage Usage;
        public BindFlags BindFlags;
        public CpuAccessFlags CpuAccessFlags;
        public ResourceOptionFlags OptionFlags;
    }

    public class Device : IDisposable {
        private GCHandle m_handle;
        private Multithread m_multithread = new Multithread();

        public Device(DriverType driverType, DeviceCreationFlags flags) {
            m_handle = GCHandle.Alloc(this);
        }

        public DeviceContext ImmediateContext { get; } = new DeviceContext();
        public IntPtr NativePointer => GCHandle.ToIntPtr(m_handle);

        /// <summary>
        /// The only interface asked of a device here is its Multithread.
        /// </summary>
        public T QueryInterface<T>() => (T)(object)m_multithread;

        public void Dispose() {
            if (m_handle.IsAllocated) {
                m_handle.Free();
            }
        }
    }

    public class Multithread : IDisposable {
        private object m_lock = new object();

        /// <summary>
        /// The lock works whether or not protection is on.
        /// </summary>
        public void SetMultithreadProtected(bool protect) {
        }

        public void Enter() => Monitor.Enter(m_lock);
        public void Leave() => Monitor.Exit(m_lock);

        /// <summary>
        /// Releases the interface reference only; the device keeps its own.
        /// </summary>
        public void Dispose() {
        }
    }

    public class Texture2D : IDisposable {
        /// <summary>
        /// Allocated only by the texture that created the pixels; wrappers made from a native
        /// pointer share the pixels and free nothing.
        /// </summary>
        private GCHandle m_handle;
        internal byte[] m_pixels;

        public Texture2D(Device device, Texture2DDescription description) {
            Description = description;
            m_pixels = GC.AllocateArray<byte>(description.Width * description.Height * 4, true);
            m_handle = GCHandle.Alloc(this);
            NativePointer = GCHandle.ToIntPtr(m_handle);
        }

        public Texture2D(IntPtr nativePointer) {
            var texture = (Texture2D)GCHandle.FromIntPtr(nativePointer).Target;
            Description = texture.Description;
            m_pixels = texture.m_pixels;
            NativePointer = nativePointer;
        }

        public Texture2DDescription Description { get; }
        public IntPtr NativePointer { get; }

        public void Dispose() {
            if (m_handle.IsAllocated) {
                m_handle.Free();
            }
        }
    }

    public class DeviceContext {
        public void CopyResource(Texture2D source, Texture2D destination) {
            Array.Copy(source.m_pixels, destination.m_pixels, Math.Min(source.m_pixels.Length, destination.m_pixels.Length));
        }

        /// <summary>
        /// The pixels are pinned, so mapping hands out their address; rows are packed.
        /// </summary>
        public DataBox MapSubresource(Texture2D texture, int subresource, MapMode mode, MapFlags flags) {
            int rowPitch = texture.Description.Width * 4;
            return new DataBox(Marshal.UnsafeAddrOfPinnedArrayElement(texture.m_pixels, 0), rowPitch, rowPitch * texture.Description.Height);
        }

        public void UnmapSubresource(Texture2D texture, int subresource) {
        }
    }
}
