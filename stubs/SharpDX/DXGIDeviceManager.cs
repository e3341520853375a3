/*
 * Stands in for SharpDX.MediaFoundation's DXGIDeviceManager (MFCreateDXGIDeviceManager). The
 * stand-in transforms work in CPU memory, so the manager only has to exist and have a pointer.
 */
using System;
using System.Runtime.InteropServices;
using SharpDX.Direct3D11;

namespace SharpDX.MediaFoundation {
    public class DXGIDeviceManager : IDisposable {
        private GCHandle m_handle;

        public DXGIDeviceManager() {
            m_handle = GCHandle.Alloc(this, GCHandleType.Weak);
            NativePointer = GCHandle.ToIntPtr(m_handle);
        }

        public IntPtr NativePointer { get; }

        public void Dispose() {
            if (m_handle.IsAllocated) {
                m_handle.Free();
            }
        }

        public void ResetDevice(Device device) {
        }
    }
}
