using System;
using System.Runtime.InteropServices;
using MediaFoundation;

namespace ALVIREL.MIDETEC.CrsVideo.Internal {
    /// <summary>
    /// HRESULT checks and reference release for the Media Foundation objects the pipeline holds.
    /// </summary>
    public static class COM {
        /// <summary>
        /// Throws a COMException carrying the HRESULT when it reports failure.
        /// </summary>
        public static void Check(HResult hr) {
            if (!Succeeded(hr)) {
                throw new COMException("HRESULT " + hr.ToString(), (int)hr);
            }
        }

        public static bool Succeeded(HResult hr) {
            return (int)hr >= 0;
        }

        /// <summary>
        /// Releases a runtime-callable wrapper; a managed object is left to the garbage collector.
        /// The reference is nulled either way.
        /// </summary>
        public static void Release<T>(ref T obj) where T : class {
            if (obj != null && Marshal.IsComObject(obj)) {
                Marshal.ReleaseComObject(obj);
            }
            obj = null;
        }
    }
}
