/*
 * Wraps a Media Foundation media source, from a file, a capture device, a window, monitor or
 * system-audio capture, or an aggregate of other wrappers, and exposes it as a topology node.
 * Every factory builds or obtains an IMFMediaSource and passes it to the private constructor. The
 * constructor reads the presentation descriptor, keeps the first selected video stream and the
 * first selected audio stream, and builds one source-stream topology node for each.
 * SelectVideoFormat and SelectAudioFormat may then replace the current media type of those
 * streams. Dispose shuts the source down and releases the descriptors, nodes and types it holds.
 */
using System;

using SharpDX;
using SharpDX.IO;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.MediaFoundation;

using MediaFoundation;
using MediaFoundation.Misc;
using MediaFoundation.Extension;

namespace ALVIREL.MIDETEC.CrsVideo.Internal.wmf
{
    /// <summary>
    /// Holds at most one video stream and one audio stream of the wrapped source, each with its
    /// descriptor, current type and source-stream node.
    /// </summary>
    public class MediaSource : IDisposable, ITopologyNode
    {
        /// <summary>
        /// Owned by this wrapper and released in Dispose, except when it is a CaptureSource.
        /// </summary>
        private IMFMediaSource m_mediaSource;
        private IMFPresentationDescriptor m_presentationDescriptor;

        /// <summary>
        /// Filled by the constructor from the presentation descriptor and counts all streams,
        /// including those that were not kept.
        /// </summary>
        private int m_streamCount = 0;
        /// <summary>
        /// Stays -1 when no selected video stream was found. Otherwise it is the stream's position
        /// in the presentation descriptor.
        /// </summary>
        private int m_videoStreamIndex = -1;
        private int m_audioStreamIndex = -1;
        /// <summary>
        /// The kept descriptors stay referenced after the constructor's loop. All other descriptors
        /// are released there.
        /// </summary>
        private IMFStreamDescriptor m_videoStreamDescriptor;
        private IMFStreamDescriptor m_audioStreamDescriptor;
        /// <summary>
        /// Wraps the stream's current media type. The Select*Format methods replace it once they
        /// set a new type.
        /// </summary>
        private MediaType m_videoType;
        private MediaType m_audioType;

        /// <summary>
        /// Created by the constructor only for streams that were found, so each node is null when
        /// its stream is absent.
        /// </summary>
        private IMFTopologyNode m_videoNode;
        private IMFTopologyNode m_audioNode;

        public IMFMediaSource Source
        {
            get => m_mediaSource;
        }

        public IMFPresentationDescriptor PresentationDescriptor
        {
            get => m_presentationDescriptor;
        }

        public int StreamCount
        {
            get => m_streamCount;
        }

        public int VideoStreamIndex
        {
            get => m_videoStreamIndex;
        }

        public int AudioStreamIndex
        {
            get => m_audioStreamIndex;
        }

        public IMFStreamDescriptor VideoStreamDescriptor
        {
            get => m_videoStreamDescriptor;
        }

        public IMFStreamDescriptor AudioStreamDescriptor
        {
            get => m_audioStreamDescriptor;
        }

        /// <summary>
        /// Always null, because the source starts the topology and takes no upstream input.
        /// </summary>
        public MediaType InputVideoType
        {
            get => null;
        }

        public MediaType InputAudioType
        {
            get => null;
        }

        public MediaType OutputVideoType
        {
            get => m_videoType;
        }

        public MediaType OutputAudioType
        {
            get => m_audioType;
        }

        public IMFTopologyNode VideoNode
        {
            get => m_videoNode;
        }

        public IMFTopologyNode AudioNode
        {
            get => m_audioNode;
        }

        /// <summary>
        /// Uses a source resolver to turn a file path or URL into a media source. The resolver is
        /// released in every case. The source is released only when a later step throws, and the
        /// exception is rethrown.
        /// </summary>
        public static MediaSource FromFile(string filename)
        {
            IMFSourceResolver pSourceResolver = null;
            MFObjectType objectType = MFObjectType.Invalid;
            object pSource = null;
            IMFMediaSource pMediaSource = null;
            try
            {
                COM.Check(MFExtern.MFCreateSourceResolver(out pSourceResolver));

                // Asks specifically for a media source, so the object returned can be cast to
                // IMFMediaSource below.
                COM.Check(pSourceResolver.CreateObjectFromURL(
                        filename,
                        MFResolution.MediaSource,
                        null, // Optional property store.
                        out objectType,
                        out pSource));
                pMediaSource = (IMFMediaSource)pSource;
                return new MediaSource(pMediaSource);
            }
            catch (Exception)
            {
                // Releases the source when the constructor fails after the cast, so a half-built
                // wrapper does not keep it alive.
                COM.Release(ref pMediaSource);
                throw;
            }
            finally
            {
                COM.Release(ref pSourceResolver);
            }
        }

        /// <summary>
        /// Enumerates the capture devices of the given major type and activates the one at
        /// deviceIndex. Only video and audio major types are accepted. Any other type throws before
        /// enumeration.
        /// </summary>
        public static MediaSource FromCaptureDevice(Guid majorType, int deviceIndex = 0)
        {
            IMFAttributes spDeviceConfig = null;

            IMFActivate[] devices = null;
            int count = 0;
            IMFMediaSource spSource = null;
            try
            {
                // The attribute store is sized for the single source-type GUID that
                // MFEnumDeviceSources filters on.
                COM.Check(MFExtern.MFCreateAttributes(out spDeviceConfig, 1));
                Guid sourceType;
                if (majorType == MFMediaType.Video)
                {
                    sourceType = CLSID.MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_GUID;
                }
                else if (majorType == MFMediaType.Audio)
                {
                    sourceType = CLSID.MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_AUDCAP_GUID;
                }
                else
                {
                    throw new Exception("Invalid capture type");
                }
                COM.Check(spDeviceConfig.SetGUID(MFAttributesClsid.MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE, sourceType));

                // Enumerate the capture devices.
                COM.Check(MFExtern.MFEnumDeviceSources(spDeviceConfig, out devices, out count));

                // Create the media source for the specified device.
                if (deviceIndex >= count)
                {
                    // A deviceIndex at or past the count throws. With no devices at all, the
                    // message says so instead of blaming the index.
                    throw new Exception(count == 0 ? "No capture devices available" : "Invalid capture deviceIndex");
                }
                // Activation creates the source from the device's activation object, and that
                // object is released in the finally block either way.
                COM.Check(devices[deviceIndex].ActivateObject(out spSource));

                return new MediaSource(spSource);
            }
            catch (Exception)
            {
                COM.Release(ref spSource);
                throw;
            }
            finally
            {
                // Releases every activation object returned by the enumeration, including the one
                // that was activated.
                if (devices != null)
                {
                    for (int i = 0; i < devices.Length; i++)
                    {
                        COM.Release(ref devices[i]);
                    }
                }
                COM.Release(ref spDeviceConfig);
            }
        }

        /// <summary>
        /// Pairs a capture of the given window with system audio in one CaptureSource.
        /// FromMonitorCapture and FromDisplayWindowCapture follow the same steps with a different
        /// video capture.
        /// </summary>
        public static MediaSource FromWindowCapture(Device device, IntPtr windowHandle)
        {
            VideoCapture videoCapture = null;
            AudioCapture audioCapture = null;
            IMFMediaSource captureSource = null;
            try
            {
                videoCapture = VideoCapture.FromWindow(device, windowHandle);
                audioCapture = AudioCapture.FromSystem();
                // On success the two capture objects stay referenced by the CaptureSource. They
                // are disposed here only on failure.
                captureSource = new CaptureSource(videoCapture, audioCapture);
                return new MediaSource(captureSource);
            }
            catch (Exception)
            {
                // Each capture object is disposed only if it was created before the failing step,
                // hence the null-conditional calls.
                videoCapture?.Dispose();
                audioCapture?.Dispose();
                COM.Release(ref captureSource);
                throw;
            }
        }

        public static MediaSource FromMonitorCapture(Device device, IntPtr monitorHandle)
        {
            VideoCapture videoCapture = null;
            AudioCapture audioCapture = null;
            IMFMediaSource captureSource = null;
            try
            {
                videoCapture = VideoCapture.FromMonitor(device, monitorHandle);
                audioCapture = AudioCapture.FromSystem();
                captureSource = new CaptureSource(videoCapture, audioCapture);
                return new MediaSource(captureSource);
            }
            catch (Exception)
            {
                videoCapture?.Dispose();
                audioCapture?.Dispose();
                COM.Release(ref captureSource);
                throw;
            }
        }

        public static MediaSource FromDisplayWindowCapture(Device device, IntPtr hwnd)
        {
            VideoCapture videoCapture = null;
            AudioCapture audioCapture = null;
            IMFMediaSource captureSource = null;
            try
            {
                videoCapture = VideoCapture.FromDisplayWindow(device, hwnd);
                audioCapture = AudioCapture.FromSystem();
                captureSource = new CaptureSource(videoCapture, audioCapture);
                return new MediaSource(captureSource);
            }
            catch (Exception)
            {
                videoCapture?.Dispose();
                audioCapture?.Dispose();
                COM.Release(ref captureSource);
                throw;
            }
        }

        /// <summary>
        /// Same pattern as the window captures but with audio only, so the resulting wrapper has no
        /// video stream or node.
        /// </summary>
        public static MediaSource FromAudioCapture()
        {
            AudioCapture audioCapture = null;
            IMFMediaSource captureSource = null;
            try
            {
                audioCapture = AudioCapture.FromSystem();
                captureSource = new CaptureSource(audioCapture);
                return new MediaSource(captureSource);
            }
            catch (Exception)
            {
                audioCapture?.Dispose();
                COM.Release(ref captureSource);
                throw;
            }
        }

        /// <summary>
        /// Combines the sources of several wrappers into one Media Foundation aggregate source, so
        /// their streams appear in a single presentation descriptor. The passed wrappers are not
        /// disposed here and keep their own sources.
        /// </summary>
        public static MediaSource FromCollection(params MediaSource[] sources)
        {
            IMFMediaSource spAggregateSource = null;
            IMFCollection spCollection = null;
            try
            {
                COM.Check(MFExtern.MFCreateCollection(out spCollection));

                foreach (MediaSource source in sources)
                {
                    // Null entries are skipped. With only nulls, an empty collection is still
                    // handed to MFCreateAggregateSource.
                    if (source == null)
                    {
                        continue;
                    }
                    COM.Check(spCollection.AddElement(source.Source));
                }
                // The collection is only needed to build the aggregate and is released in the
                // finally block.
                COM.Check(MFExtern.MFCreateAggregateSource(spCollection, out spAggregateSource));
                return new MediaSource(spAggregateSource);
            }
            catch (Exception)
            {
                COM.Release(ref spAggregateSource);
                throw;
            }
            finally
            {
                COM.Release(ref spCollection);
            }
        }

        /// <summary>
        /// Walks every stream descriptor and keeps the first selected stream of each major type.
        /// For example, streams [video selected, audio not selected, audio selected] give video
        /// index 0 and audio index 2.
        /// </summary>
        private MediaSource(IMFMediaSource mediaSource)
        {
            m_mediaSource = mediaSource;

            // The presentation descriptor is kept because each source node must reference it
            // together with the stream descriptor.
            COM.Check(m_mediaSource.CreatePresentationDescriptor(out m_presentationDescriptor));
            COM.Check(m_presentationDescriptor.GetStreamDescriptorCount(out m_streamCount));

            for (int i = 0; i < m_streamCount; ++i)
            {
                IMFStreamDescriptor pStreamDescriptor = null;
                IMFMediaType pMediaType = null;
                Guid guidMajorType = Guid.Empty;
                bool selected = false;
                try
                {
                    // selected reports whether the descriptor has the stream selected by default.
                    // Only selected streams are considered.
                    COM.Check(m_presentationDescriptor.GetStreamDescriptorByIndex(i, out selected, out pStreamDescriptor));
                    pMediaType = GetCurrentMediaTypeFromStreamDescriptor(pStreamDescriptor);
                    COM.Check(pMediaType.GetMajorType(out guidMajorType));
                    // A stream whose descriptor or media type cannot be read throws into the empty
                    // catch and is skipped.
                    if (selected)
                    {
                        if (guidMajorType == MFMediaType.Video && m_videoStreamDescriptor == null)
                        {
                            m_videoStreamDescriptor = pStreamDescriptor;
                            m_videoType = new MediaType(pMediaType);
                            m_videoStreamIndex = i;
                            // continue skips the releases below, so the descriptor passes to the
                            // field and the media type passes to the MediaType wrapper.
                            continue;
                        }
                        if (guidMajorType == MFMediaType.Audio && m_audioStreamDescriptor == null)
                        {
                            m_audioStreamDescriptor = pStreamDescriptor;
                            m_audioType = new MediaType(pMediaType);
                            m_audioStreamIndex = i;
                            continue;
                        }
                    }
                }
                catch (Exception)
                {
                }
                // Reached for unselected streams, for streams of other major types, for a second
                // video or audio stream, and after a caught failure.
                COM.Release(ref pMediaType);
                COM.Release(ref pStreamDescriptor);
            }

            // Nodes are built only after the loop, once the kept descriptors are final.
            if (m_videoStreamDescriptor != null)
            {
                m_videoNode = CreateSourceNodeForStream(m_mediaSource, m_presentationDescriptor, m_videoStreamDescriptor);
            }
            if (m_audioStreamDescriptor != null)
            {
                m_audioNode = CreateSourceNodeForStream(m_mediaSource, m_presentationDescriptor, m_audioStreamDescriptor);
            }
        }

        /// <summary>
        /// Shuts the source down first, then releases nodes, descriptors and types through
        /// RemoveVideo and RemoveAudio.
        /// </summary>
        public void Dispose()
        {
            m_mediaSource?.Shutdown();
            RemoveVideo();
            RemoveAudio();
            COM.Release(ref m_presentationDescriptor);
            // A CaptureSource instance is not released by this wrapper.
            if (m_mediaSource is not CaptureSource)
            {
                COM.Release(ref m_mediaSource);
            }
        }

        /// <summary>
        /// Drops the video stream from this wrapper. The node, descriptor and type become null, so
        /// VideoNode and OutputVideoType then return null.
        /// </summary>
        public void RemoveVideo()
        {
            COM.Release(ref m_videoNode);
            COM.Release(ref m_videoStreamDescriptor);
            m_videoType?.Dispose();
            m_videoType = null;
        }

        public void RemoveAudio()
        {
            COM.Release(ref m_audioNode);
            COM.Release(ref m_audioStreamDescriptor);
            m_audioType?.Dispose();
            m_audioType = null;
        }

        /// <summary>
        /// Picks, among the video types offered for the kept stream, the one matching the subtype
        /// and any nonzero width, height or frame rate filter. It prefers larger width, then larger
        /// height, then higher frame rate, and makes it current. Returns false when there is no
        /// video stream, no type matches, or any step throws.
        /// </summary>
        public bool SelectVideoFormat(Guid videoSubtype,
            uint desiredFrameRate = 0, uint desiredWidth = 0, uint desiredHeight = 0)
        {
            uint selectedWidth = 0;
            uint selectedHeight = 0;
            uint selectedFrameRateNumerator = 0;
            uint selectedFrameRateDenominator = 0;
            double selectedFrameRate = 0;

            uint width = 0, height = 0, frameRateNumerator = 0, frameRateDenominator = 0;
            IMFMediaTypeHandler spHandler = null;
            int count;
            int chosenIndex = -1;
            IMFMediaType pMediaType = null;
            try
            {
                if (m_videoStreamDescriptor == null)
                {
                    return false;
                }
                COM.Check(m_videoStreamDescriptor.GetMediaTypeHandler(out spHandler));
                COM.Check(spHandler.GetMediaTypeCount(out count));
                for (int i = 0; i < count; ++i)
                {
                    try
                    {
                        spHandler.GetMediaTypeByIndex(i, out pMediaType);

                        COM.Check(pMediaType.GetGUID(MFAttributesClsid.MF_MT_SUBTYPE, out Guid subType));
                        // Compares types by the maximum of their frame-rate range rather than by
                        // MF_MT_FRAME_RATE.
                        COM.Check(pMediaType.GetRatio(MFAttributesClsid.MF_MT_FRAME_RATE_RANGE_MAX, ref frameRateNumerator, ref frameRateDenominator));
                        COM.Check(pMediaType.GetSize(MFAttributesClsid.MF_MT_FRAME_SIZE, ref width, ref height));
                        // For example, 30000/1001 gives about 29.97.
                        double frameRate = (double)frameRateNumerator / frameRateDenominator;
                        if (subType != videoSubtype) continue;
                        // A frame rate filter matches only whole-number rates exactly, so a
                        // desired 30 rejects 30000/1001.
                        if (desiredFrameRate != 0 && frameRate != desiredFrameRate) continue;
                        if (desiredWidth != 0 && width != desiredWidth) continue;
                        if (desiredHeight != 0 && height != desiredHeight) continue;
                        // For example, with matching types 1280x720@30, 1920x1080@30 and
                        // 1920x1080@60, width first drops 1280x720, then the frame rate picks
                        // 1920x1080@60.
                        if (width > selectedWidth || (width == selectedWidth && height > selectedHeight) || (width == selectedWidth && height == selectedHeight && frameRate > selectedFrameRate))
                        {
                            selectedWidth = width;
                            selectedHeight = height;
                            selectedFrameRateNumerator = frameRateNumerator;
                            selectedFrameRateDenominator = frameRateDenominator;
                            selectedFrameRate = frameRate;
                            chosenIndex = i;
                        }
                    }
                    finally
                    {
                        // Runs even when a filter's continue skips the rest of the body, so each
                        // enumerated type is released.
                        COM.Release(ref pMediaType);
                    }
                }

                if (chosenIndex == -1)
                {
                    return false;
                }

                m_videoType.Dispose();
                // The winning type is fetched again by index, because the copy seen in the loop
                // was already released.
                COM.Check(spHandler.GetMediaTypeByIndex(chosenIndex, out pMediaType));
                // Sets the chosen maximum frame rate, the value the selection loop compared, as the
                // type's frame rate.
                COM.Check(pMediaType.SetRatio(MFAttributesClsid.MF_MT_FRAME_RATE, selectedFrameRateNumerator, selectedFrameRateDenominator));
                m_videoType = new MediaType(pMediaType);
                // Makes the new type current on the stream's handler. The node created earlier
                // still points at the same descriptor.
                COM.Check(spHandler.SetCurrentMediaType(m_videoType.Type));

                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                COM.Release(ref spHandler);
            }
        }

        /// <summary>
        /// Same selection scheme for the audio stream, with filters on bits per sample, sample rate
        /// and channel count. It prefers more bits per sample, then a higher sample rate, then more
        /// channels.
        /// </summary>
        public bool SelectAudioFormat(Guid audioSubtype,
            uint desiredBitsPerSample = 0, uint desiredSampleRate = 0, uint desiredChannels = 0)
        {
            IMFMediaTypeHandler spHandler = null;
            int count;
            int chosenIndex = -1;
            IMFMediaType pMediaType = null;
            try
            {
                if (m_audioStreamDescriptor == null)
                {
                    return false;
                }
                COM.Check(m_audioStreamDescriptor.GetMediaTypeHandler(out spHandler));
                COM.Check(spHandler.GetMediaTypeCount(out count));

                uint chosenBitsPerSample = 0;
                uint chosenSampleRate = 0;
                uint chosenChannels = 0;
                for (int i = 0; i < count; ++i)
                {
                    try
                    {
                        spHandler.GetMediaTypeByIndex(i, out pMediaType);

                        COM.Check(pMediaType.GetGUID(MFAttributesClsid.MF_MT_SUBTYPE, out Guid subtype));
                        COM.Check(pMediaType.GetUINT32(MFAttributesClsid.MF_MT_AUDIO_BITS_PER_SAMPLE, out uint bitsPerSample));
                        COM.Check(pMediaType.GetUINT32(MFAttributesClsid.MF_MT_AUDIO_SAMPLES_PER_SECOND, out uint sampleRate));
                        COM.Check(pMediaType.GetUINT32(MFAttributesClsid.MF_MT_AUDIO_NUM_CHANNELS, out uint channels));
                        if (subtype != audioSubtype) continue;
                        if (desiredBitsPerSample != 0 && bitsPerSample != desiredBitsPerSample) continue;
                        if (desiredSampleRate != 0 && sampleRate != desiredSampleRate) continue;
                        if (desiredChannels != 0 && channels != desiredChannels) continue;
                        // For example, 16-bit 48000 Hz stereo loses to 24-bit 44100 Hz stereo,
                        // because bits per sample are compared first.
                        if (bitsPerSample > chosenBitsPerSample || (bitsPerSample == chosenBitsPerSample && sampleRate > chosenSampleRate) || (bitsPerSample == chosenBitsPerSample && sampleRate == chosenSampleRate && channels > chosenChannels))
                        {
                            chosenBitsPerSample = bitsPerSample;
                            chosenSampleRate = sampleRate;
                            chosenChannels = channels;
                            chosenIndex = i;
                        }
                    }
                    finally
                    {
                        COM.Release(ref pMediaType);
                    }
                }

                if (chosenIndex == -1)
                {
                    return false;
                }

                m_audioType.Dispose();
                COM.Check(spHandler.GetMediaTypeByIndex(chosenIndex, out pMediaType));
                m_audioType = new MediaType(pMediaType);
                // The audio type is made current the same way as in SelectVideoFormat, but without
                // changing any of its attributes.
                COM.Check(spHandler.SetCurrentMediaType(m_audioType.Type));

                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                COM.Release(ref spHandler);
            }
        }

        /// <summary>
        /// Returns the stream's current media type, which the caller owns and must release. The
        /// handler is released whether or not the calls succeed, and failures propagate.
        /// </summary>
        public static IMFMediaType GetCurrentMediaTypeFromStreamDescriptor(IMFStreamDescriptor streamDescriptor)
        {
            IMFMediaTypeHandler mediaTypeHandler = null;
            IMFMediaType mediaType = null;
            try
            {
                COM.Check(streamDescriptor.GetMediaTypeHandler(out mediaTypeHandler));
                COM.Check(mediaTypeHandler.GetCurrentMediaType(out mediaType));
                return mediaType;
            }
            finally
            {
                COM.Release(ref mediaTypeHandler);
            }
        }

        /// <summary>
        /// Builds a source-stream topology node by attaching the source, presentation descriptor
        /// and stream descriptor, the three attributes Media Foundation reads from such a node. The
        /// caller owns the returned node.
        /// </summary>
        public static IMFTopologyNode CreateSourceNodeForStream(IMFMediaSource mediaSource, IMFPresentationDescriptor presentationDescriptor, IMFStreamDescriptor streamDescriptor)
        {
            IMFTopologyNode node = null;
            try
            {
                COM.Check(MFExtern.MFCreateTopologyNode(MFTopologyType.SourcestreamNode, out node));
                COM.Check(node.SetUnknown(MFAttributesClsid.MF_TOPONODE_SOURCE, mediaSource));
                COM.Check(node.SetUnknown(MFAttributesClsid.MF_TOPONODE_PRESENTATION_DESCRIPTOR, presentationDescriptor));
                COM.Check(node.SetUnknown(MFAttributesClsid.MF_TOPONODE_STREAM_DESCRIPTOR, streamDescriptor));
                return node;
            }
            catch (Exception)
            {
                // A node that was created but failed to take an attribute is released before the
                // exception is rethrown.
                COM.Release(ref node);
                throw;
            }
        }
    }
}
