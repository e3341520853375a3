/*
 * Stands in for SharpDX.MediaFoundation's DXGIDeviceManager (MFCreateDXGIDeviceManager). The
 * stand-in transforms work in CPU memory, so the manager only has to exist and have a pointer.
 */
using System;
using System.Runtime.InteropServices;
using SharpDX.Direct3D11;

namespace SharpDX.MediaFoundation {
    public class DXGIDeviceManager {
        public DXGIDeviceManager() {
            NativePointer = GCHandle.ToIntPtr(GCHandle.Alloc(this, GCHandleType.Weak));
        }

        public IntPtr NativePointer { get; }

        public void ResetDevice(Device device) {
        }
    }
}
