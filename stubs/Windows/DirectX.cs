/*
 * Stands in for WinRT's Windows.Graphics.DirectX(.Direct3D11) and the interop that the Windows
 * SDK gives native code (IDirect3DDxgiInterfaceAccess, d3d11.dll's
 * CreateDirect3D11DeviceFromDXGIDevice). A WinRT device or surface wraps a SharpDX stand-in
 * object; native pointers are the GCHandle IntPtrs those objects hand out.
 */
using System;
using System.Runtime.InteropServices;
using SharpDX.Direct3D11;

namespace Windows.Graphics.DirectX {
    public enum DirectXPixelFormat {
        B8G8R8A8UIntNormalized = 87,
    }
}

namespace Windows.Graphics.DirectX.Direct3D11 {
    public interface IDirect3DDevice : IDisposable {
    }

    public interface IDirect3DSurface : IDisposable {
    }

    public interface IDirect3DDxgiInterfaceAccess {
        IntPtr GetInterface(ref Guid iid);
    }

    public static class Direct3D11Interop {
        /// <summary>
        /// Returns an HRESULT, 0 here; the pointer is a Device's NativePointer.
        /// </summary>
        public static int CreateDirect3D11DeviceFromDXGIDevice(IntPtr dxgiDevice, out IDirect3DDevice graphicsDevice) {
            graphicsDevice = new Direct3DDevice { Device = (Device)GCHandle.FromIntPtr(dxgiDevice).Target };
            return 0;
        }
    }

    internal class Direct3DDevice : IDirect3DDevice {
        public Device Device;

        public void Dispose() => Device = null;
    }

    /// <summary>
    /// Owns its texture; GetInterface gives the texture's native pointer, whatever the iid.
    /// </summary>
    internal class Direct3DSurface : IDirect3DSurface, IDirect3DDxgiInterfaceAccess {
        public Texture2D Texture;

        public IntPtr GetInterface(ref Guid iid) => Texture.NativePointer;
        public void Dispose() => Texture.Dispose();
    }
}
