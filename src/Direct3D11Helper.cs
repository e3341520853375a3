/*
 * Interop between SharpDX Direct3D 11 objects and the WinRT Direct3D types that
 * Windows.Graphics.Capture uses.
 */
using System;
using System.Runtime.InteropServices;
using SharpDX.Direct3D11;
using Windows.Graphics.DirectX.Direct3D11;

namespace ALVIREL.MIDETEC.CrsVideo.Internal {
    static class Direct3D11Helper {
        private static Guid ID3D11Texture2D = new Guid("6f15aaf2-d208-4e89-9ab4-489535d34f9c");

        public static IDirect3DDevice CreateDirect3DDeviceFromSharpDXDevice(Device d3dDevice) {
            Marshal.ThrowExceptionForHR(Direct3D11Interop.CreateDirect3D11DeviceFromDXGIDevice(d3dDevice.NativePointer, out IDirect3DDevice device));
            return device;
        }

        /// <summary>
        /// The caller disposes the texture; the surface stays valid.
        /// </summary>
        public static Texture2D CreateSharpDXTexture2D(IDirect3DSurface surface) {
            var access = (IDirect3DDxgiInterfaceAccess)surface;
            return new Texture2D(access.GetInterface(ref ID3D11Texture2D));
        }
    }
}
