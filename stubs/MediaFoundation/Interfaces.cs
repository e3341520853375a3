/*
 * Stand-in for the MediaFoundation.NET binding: the Media Foundation interfaces, with only the
 * members that the project calls or implements.
 */
using System;
using MediaFoundation.Misc;
using MediaFoundation.Transform;

namespace MediaFoundation {
    /// <summary>
    /// Unlike the binding, where these are ComImport COM interfaces with their GUIDs and every
    /// method in vtable order, these are plain managed interfaces holding a subset; objects
    /// implementing them are not COM objects, so COM.Release only nulls references to them.
    /// </summary>
    public interface IMFAttributes {
        HResult GetItemByIndex(int unIndex, out Guid pguidKey, PropVariant pValue);
        HResult GetGUID(Guid guidKey, out Guid pguidValue);
        HResult SetGUID(Guid guidKey, Guid guidValue);
        HResult GetUINT32(Guid guidKey, out int punValue);
        HResult SetUINT32(Guid guidKey, int unValue);
        HResult GetUINT64(Guid guidKey, out long punValue);
        HResult SetUINT64(Guid guidKey, long unValue);
        HResult GetUnknown(Guid guidKey, out object ppv);
        HResult SetUnknown(Guid guidKey, object pUnknown);
        HResult CopyAllItems(IMFAttributes pDest);
    }

    public interface IMFMediaType : IMFAttributes {
        HResult GetMajorType(out Guid pguidMajorType);
    }

    /// <summary>
    /// The binding's IMFMediaBuffer also has GetCurrentLength and GetMaxLength, missing here.
    /// </summary>
    public interface IMFMediaBuffer {
        HResult Lock(out IntPtr ppbBuffer, out int pcbMaxLength, out int pcbCurrentLength);
        HResult Unlock();
        HResult SetCurrentLength(int cbCurrentLength);
    }

    /// <summary>
    /// The binding's IMFSample also reads buffers back, through GetBufferCount, GetBufferByIndex
    /// and ConvertToContiguousBuffer, none of which exist here.
    /// </summary>
    public interface IMFSample : IMFAttributes {
        HResult GetSampleTime(out long phnsSampleTime);
        HResult SetSampleTime(long hnsSampleTime);
        HResult GetSampleDuration(out long phnsSampleDuration);
        HResult SetSampleDuration(long hnsSampleDuration);
        HResult AddBuffer(IMFMediaBuffer pBuffer);
    }

    public interface IMFMediaEvent : IMFAttributes {
        HResult GetType(out MediaEventType pmet);
        HResult GetStatus(out HResult phrStatus);
    }

    /// <summary>Handed from BeginGetEvent to the callback and back to EndGetEvent.</summary>
    public interface IMFAsyncResult {
    }

    public interface IMFAsyncCallback {
        HResult GetParameters(out MFASync pdwFlags, out MFAsyncCallbackQueue pdwQueue);
        HResult Invoke(IMFAsyncResult pAsyncResult);
    }

    public interface IMFMediaEventGenerator {
        HResult GetEvent(MFEventFlag dwFlags, out IMFMediaEvent ppEvent);
        HResult BeginGetEvent(IMFAsyncCallback pCallback, object o);
        HResult EndGetEvent(IMFAsyncResult pResult, out IMFMediaEvent ppEvent);
        HResult QueueEvent(MediaEventType met, Guid guidExtendedType, HResult hrStatus, ConstPropVariant pvValue);
    }

    public interface IMFMediaEventQueue {
        HResult GetEvent(MFEventFlag dwFlags, out IMFMediaEvent ppEvent);
        HResult BeginGetEvent(IMFAsyncCallback pCallback, object o);
        HResult EndGetEvent(IMFAsyncResult pResult, out IMFMediaEvent ppEvent);
        HResult QueueEventParamVar(MediaEventType met, Guid guidExtendedType, HResult hrStatus, ConstPropVariant pvValue);
        HResult QueueEventParamUnk(MediaEventType met, Guid guidExtendedType, HResult hrStatus, object pUnk);
        HResult Shutdown();
    }

    public interface IMFMediaTypeHandler {
        HResult GetMediaTypeCount(out int pdwTypeCount);
        HResult GetMediaTypeByIndex(int dwIndex, out IMFMediaType ppType);
        HResult SetCurrentMediaType(IMFMediaType pMediaType);
        HResult GetCurrentMediaType(out IMFMediaType ppMediaType);
    }

    public interface IMFStreamDescriptor : IMFAttributes {
        HResult GetStreamIdentifier(out int pdwStreamIdentifier);
        HResult GetMediaTypeHandler(out IMFMediaTypeHandler ppMediaTypeHandler);
    }

    public interface IMFPresentationDescriptor : IMFAttributes {
        HResult GetStreamDescriptorCount(out int pdwDescriptorCount);
        HResult GetStreamDescriptorByIndex(int dwIndex, out bool pfSelected, out IMFStreamDescriptor ppDescriptor);
        HResult SelectStream(int dwDescriptorIndex);
        HResult Clone(out IMFPresentationDescriptor ppPresentationDescriptor);
    }

    public interface IMFMediaSource : IMFMediaEventGenerator {
        HResult GetCharacteristics(out MFMediaSourceCharacteristics pdwCharacteristics);
        HResult CreatePresentationDescriptor(out IMFPresentationDescriptor ppPresentationDescriptor);
        HResult Start(IMFPresentationDescriptor pPresentationDescriptor, Guid pguidTimeFormat, ConstPropVariant pvarStartPosition);
        HResult Stop();
        HResult Pause();
        HResult Shutdown();
    }

    public interface IMFMediaStream : IMFMediaEventGenerator {
        HResult GetMediaSource(out IMFMediaSource ppMediaSource);
        HResult GetStreamDescriptor(out IMFStreamDescriptor ppStreamDescriptor);
        HResult RequestSample(object pToken);
    }

    public interface IMFActivate : IMFAttributes {
        HResult ActivateObject(Guid riid, out object ppv);
    }

    public interface IMFTopologyNode : IMFAttributes {
        HResult SetObject(object pObject);
        HResult GetObject(out object ppObject);
        HResult GetNodeType(out MFTopologyType pType);
        HResult ConnectOutput(int dwOutputIndex, IMFTopologyNode pDownstreamNode, int dwInputIndexOnDownstreamNode);
        HResult GetOutput(int dwOutputIndex, out IMFTopologyNode ppDownstreamNode, out int pdwInputIndexOnDownstreamNode);
    }

    public interface IMFTopology : IMFAttributes {
        HResult AddNode(IMFTopologyNode pNode);
        HResult GetNodeCount(out short pwNodes);
        HResult GetNode(short wIndex, out IMFTopologyNode ppNode);
    }

    public interface IMFMediaSession : IMFMediaEventGenerator {
        HResult SetTopology(MFSessionSetTopologyFlags dwSetTopologyFlags, IMFTopology pTopology);
        HResult Start(Guid pguidTimeFormat = default, ConstPropVariant pvarStartPosition = null);
        HResult Close();
        HResult Shutdown();
    }

    public interface IMFTransform {
        HResult GetAttributes(out IMFAttributes pAttributes);
        HResult SetInputType(int dwInputStreamID, IMFMediaType pType, MFTSetTypeFlags dwFlags);
        HResult SetOutputType(int dwOutputStreamID, IMFMediaType pType, MFTSetTypeFlags dwFlags);
        HResult ProcessMessage(MFTMessageType eMessage, IntPtr ulParam);
        HResult ProcessInput(int dwInputStreamID, IMFSample pSample, int dwFlags);
        HResult ProcessOutput(int dwFlags, int cOutputBufferCount, MFTOutputDataBuffer[] pOutputSamples, out int pdwStatus);
    }

    public interface IMFVideoProcessorControl {
        HResult SetConstrictionSize(MFSize pConstrictionSize);
    }

    public interface IMFSampleGrabberSinkCallback {
        HResult OnProcessSample(Guid guidMajorMediaType, int dwSampleFlags, long llSampleTime, long llSampleDuration, IntPtr pSampleBuffer, int dwSampleSize);
    }

    /// <summary>
    /// The binding's IMFSinkWriter also has SendStreamTick, PlaceMarker, NotifyEndOfSegment, Flush,
    /// GetServiceForStream and GetStatistics, none declared here.
    /// </summary>
    public interface IMFSinkWriter {
        HResult AddStream(IMFMediaType pTargetMediaType, out int pdwStreamIndex);
        HResult SetInputMediaType(int dwStreamIndex, IMFMediaType pInputMediaType, IMFAttributes pEncodingParameters);
        HResult BeginWriting();
        HResult WriteSample(int dwStreamIndex, IMFSample pSample);
        HResult Finalize_();
    }

    /// <summary>
    /// Empty here, while the binding's IMFByteStream declares read, write, seek and length methods.
    /// </summary>
    public interface IMFByteStream {
    }

    public interface IMFStreamSink {
        HResult GetMediaTypeHandler(out IMFMediaTypeHandler ppHandler);
    }

    public interface IMFMediaSink {
        HResult GetStreamSinkCount(out int pcStreamSinkCount);
        HResult GetStreamSinkByIndex(int dwIndex, out IMFStreamSink ppStreamSink);
    }

    public interface IMFSourceResolver {
        HResult CreateObjectFromURL(string pwszURL, MFResolution dwFlags, object pProps, out MFObjectType pObjectType, out object ppObject);
    }

    public interface IMFCollection {
        HResult AddElement(object pUnkElement);
    }
}
