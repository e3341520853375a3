/*
 * Stand-in for the MediaFoundation.NET binding's MFExtern (the Media Foundation platform
 * functions) and its helper extension methods. What Linux has no counterpart for (source
 * resolver, capture devices, aggregate source, file byte streams and the MPEG-4 media sink)
 * answers as Media Foundation does when it has nothing to offer: no devices, or not implemented.
 */
using System;
using System.IO;
using System.Linq;
using MediaFoundation.Transform;

namespace MediaFoundation {
    public static class MFExtern {
        /// <summary>
        /// Ignores the version and flags and always succeeds, while the platform call fails on a
        /// version it does not support.
        /// </summary>
        public static HResult MFStartup(int Version, MFStartup dwFlags) => HResult.S_OK;

        public static HResult MFCreateAttributes(out IMFAttributes ppMFAttributes, int cInitialSize) {
            ppMFAttributes = new Attributes();
            return HResult.S_OK;
        }

        public static HResult MFCreateMediaType(out IMFMediaType ppMFType) {
            ppMFType = new MediaTypeObject();
            return HResult.S_OK;
        }

        public static HResult MFCreateSample(out IMFSample ppIMFSample) {
            ppIMFSample = new Sample();
            return HResult.S_OK;
        }

        public static HResult MFCreateMemoryBuffer(int cbMaxLength, out IMFMediaBuffer ppBuffer) {
            ppBuffer = new MemoryBuffer(cbMaxLength);
            return HResult.S_OK;
        }

        /// <summary>
        /// The alignment flags are ignored, whereas the platform function aligns the start of the
        /// buffer to the requested boundary.
        /// </summary>
        public static HResult MFCreateAlignedMemoryBuffer(int cbMaxLength, int fAlignmentFlags, out IMFMediaBuffer ppBuffer) =>
            MFCreateMemoryBuffer(cbMaxLength, out ppBuffer);

        public static HResult MFCreateEventQueue(out IMFMediaEventQueue ppMediaEventQueue) {
            ppMediaEventQueue = new EventQueue();
            return HResult.S_OK;
        }

        public static HResult MFCreateStreamDescriptor(int dwStreamIdentifier, int cMediaTypes, IMFMediaType[] apMediaTypes, out IMFStreamDescriptor ppDescriptor) {
            ppDescriptor = new StreamDescriptor(dwStreamIdentifier, apMediaTypes.Take(cMediaTypes).ToArray());
            return HResult.S_OK;
        }

        public static HResult MFCreatePresentationDescriptor(int cStreamDescriptors, IMFStreamDescriptor[] apStreamDescriptors, out IMFPresentationDescriptor ppPresentationDescriptor) {
            ppPresentationDescriptor = new PresentationDescriptor(apStreamDescriptors.Take(cStreamDescriptors).ToArray(), new bool[cStreamDescriptors]);
            return HResult.S_OK;
        }

        public static HResult MFCreateTopologyNode(MFTopologyType NodeType, out IMFTopologyNode ppNode) {
            ppNode = new TopologyNode(NodeType);
            return HResult.S_OK;
        }

        public static HResult MFCreateTopology(out IMFTopology ppTopo) {
            ppTopo = new Topology();
            return HResult.S_OK;
        }

        /// <summary>
        /// The configuration attributes are ignored here; the platform function reads them to set
        /// up the session.
        /// </summary>
        public static HResult MFCreateMediaSession(IMFAttributes pConfiguration, out IMFMediaSession ppMediaSession) {
            ppMediaSession = new MediaSession();
            return HResult.S_OK;
        }

        public static HResult MFCreateSampleGrabberSinkActivate(IMFMediaType pIMFMediaType, IMFSampleGrabberSinkCallback pIMFSampleGrabberSinkCallback, out IMFActivate ppIActivate) {
            ppIActivate = new Activate(() => new SampleGrabberSink(pIMFMediaType, pIMFSampleGrabberSinkCallback));
            return HResult.S_OK;
        }

        /// <summary>
        /// The byte stream and attributes are ignored, so the MPEG-4 container type and throttling
        /// setting given by MediaSinkWriter.Mp4File change nothing here, while the platform sink
        /// writer uses both.
        /// </summary>
        public static HResult MFCreateSinkWriterFromURL(string pwszOutputURL, IMFByteStream pByteStream, IMFAttributes pAttributes, out IMFSinkWriter ppSinkWriter) {
            ppSinkWriter = new SinkWriter(pwszOutputURL);
            return HResult.S_OK;
        }

        public static HResult MFTEnumEx(Guid guidCategory, MFT_EnumFlag Flags, MFTRegisterTypeInfo pInputType, MFTRegisterTypeInfo pOutputType, out IMFActivate[] pppMFTActivate, out int pcMFTActivate) =>
            Transforms.Enum(guidCategory, Flags, pInputType, pOutputType, out pppMFTActivate, out pcMFTActivate);

        public static HResult MFGetAttributeSize(IMFAttributes pAttributes, Guid guidKey, out int punWidth, out int punHeight) =>
            MFGetAttributeRatio(pAttributes, guidKey, out punWidth, out punHeight);

        public static HResult MFGetAttributeRatio(IMFAttributes pAttributes, Guid guidKey, out int punNumerator, out int punDenominator) {
            HResult hr = pAttributes.GetUINT64(guidKey, out long packed);
            punNumerator = (int)(packed >> 32);
            punDenominator = (int)packed;
            return hr;
        }

        public static HResult MFCreateCollection(out IMFCollection ppIMFCollection) {
            ppIMFCollection = new Collection();
            return HResult.S_OK;
        }

        public static HResult MFEnumDeviceSources(IMFAttributes pAttributes, out IMFActivate[] pppSourceActivate, out int pcSourceActivate) {
            pppSourceActivate = new IMFActivate[0];
            pcSourceActivate = 0;
            return HResult.S_OK;
        }

        public static HResult MFCreateSourceResolver(out IMFSourceResolver ppISourceResolver) {
            ppISourceResolver = null;
            return HResult.E_NOTIMPL;
        }

        public static HResult MFCreateAggregateSource(IMFCollection pSourceCollection, out IMFMediaSource ppAggSource) {
            ppAggSource = null;
            return HResult.E_NOTIMPL;
        }

        public static HResult MFCreateFile(MFFileAccessMode AccessMode, MFFileOpenMode OpenMode, MFFileFlags fFlags, string pwszFileURL, out IMFByteStream ppIByteStream) {
            ppIByteStream = null;
            return HResult.E_NOTIMPL;
        }

        public static HResult MFCreateMPEG4MediaSink(IMFByteStream pIByteStream, IMFMediaType pVideoMediaType, IMFMediaType pAudioMediaType, out IMFMediaSink ppIMediaSink) {
            ppIMediaSink = null;
            return HResult.E_NOTIMPL;
        }
    }

    public static class IMFActivateExtensions {
        public static HResult ActivateObject<T>(this IMFActivate activate, out T ppv) {
            HResult hr = activate.ActivateObject(typeof(T).GUID, out object obj);
            ppv = (T)obj;
            return hr;
        }
    }

    public static class IMFAttributesHelpers {
        public static HResult GetUINT32(this IMFAttributes attributes, Guid guidKey, out uint punValue) {
            HResult hr = attributes.GetUINT32(guidKey, out int value);
            punValue = (uint)value;
            return hr;
        }

        public static HResult SetUINT32(this IMFAttributes attributes, Guid guidKey, uint unValue) =>
            attributes.SetUINT32(guidKey, (int)unValue);

        /// <summary>Sizes and ratios are packed into one UINT64, the high half first.</summary>
        public static HResult SetRatio(this IMFAttributes attributes, Guid guidKey, uint numerator, uint denominator) =>
            attributes.SetUINT64(guidKey, ((long)numerator << 32) | denominator);

        public static HResult SetSize(this IMFAttributes attributes, Guid guidKey, uint width, uint height) =>
            SetRatio(attributes, guidKey, width, height);
    }

    public static class IMFMediaBufferExtensions {
        /// <summary>Gives a stream over a locked buffer's valid bytes; Unlock after closing it.</summary>
        public static unsafe HResult Lock(this IMFMediaBuffer buffer, out UnmanagedMemoryStream stream) {
            HResult hr = buffer.Lock(out IntPtr data, out int max, out int current);
            stream = new UnmanagedMemoryStream((byte*)data, current, max, FileAccess.ReadWrite);
            return hr;
        }
    }
}

namespace MediaFoundation.Extension {
    public static class IMFAttributesExtensions {
        public static HResult GetRatio(this IMFAttributes attributes, Guid guidKey, ref uint numerator, ref uint denominator) {
            HResult hr = MFExtern.MFGetAttributeRatio(attributes, guidKey, out int n, out int d);
            numerator = (uint)n;
            denominator = (uint)d;
            return hr;
        }

        public static HResult GetSize(this IMFAttributes attributes, Guid guidKey, ref uint width, ref uint height) =>
            GetRatio(attributes, guidKey, ref width, ref height);
    }
}
