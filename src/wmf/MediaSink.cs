/*
 * Writes media into an MPEG-4 file through a Media Foundation media sink and exposes it as an end
 * node of a topology. For each media type given, one output topology node is created and bound to
 * the stream sink whose current major type matches. Only input types are reported and output types
 * are null, so the topology describes this node as a sink. Dispose releases the nodes, byte
 * stream, sink and type wrappers that the instance holds.
 */
using System;
using System.Runtime.InteropServices;
using MediaFoundation;

namespace ALVIREL.MIDETEC.CrsVideo.Internal.wmf
{
    public class MediaSink : System.IDisposable, ITopologyNode
    {
        public IMFMediaSink Sink
        {
            get
            {
                return m_mediaSink;
            }
        }

        public IMFByteStream ByteStream
        {
            get
            {
                return m_byteStream;
            }
        }

        public MediaType InputVideoType
        {
            get
            {
                return m_videoType;
            }
        }

        public MediaType InputAudioType
        {
            get
            {
                return m_audioType;
            }
        }

        public MediaType OutputVideoType
        {
            get
            {
                return null;
            }
        }

        public MediaType OutputAudioType
        {
            get
            {
                return null;
            }
        }
        public IMFTopologyNode VideoNode
        {
            get
            {
                return m_videoNode;
            }
        }

        public IMFTopologyNode AudioNode
        {
            get
            {
                return m_audioNode;
            }
        }

        /// <summary>
        /// DeleteIfExist replaces an existing file. A null video or audio type leaves that stream
        /// out of the file. If any step fails, both COM objects are released and the exception is
        /// rethrown.
        /// </summary>
        public static MediaSink Mp4File(string filename, MediaType videoType, MediaType audioType)
        {
            IMFByteStream        byteStream = null;
            IMFMediaSink         mediaSink = null;

            try
            {
                COM.Check(MFExtern.MFCreateFile(MFFileAccessMode.ReadWrite, MFFileOpenMode.DeleteIfExist, MFFileFlags.None, filename, out byteStream));
                COM.Check(MFExtern.MFCreateMPEG4MediaSink(byteStream, videoType?.Type, audioType?.Type, out mediaSink));

                return new MediaSink(byteStream, mediaSink, videoType?.Type, audioType?.Type);
            }
            catch(Exception)
            {
                COM.Release(ref mediaSink);
                COM.Release(ref byteStream);

                throw;
            }
        }

        /// <summary>
        /// Stores the given byte stream and sink and releases both in Dispose, so the caller hands
        /// them over. A topology node is built only for each type that is not null.
        /// </summary>
        public MediaSink(IMFByteStream byteStream, IMFMediaSink mediaSink, IMFMediaType videoType, IMFMediaType audioType)
        {

            m_byteStream = byteStream;

            m_mediaSink = mediaSink;
            if (videoType != null)
            {
                m_videoType   = new MediaType(videoType);
                m_videoNode   = CreateSinkNodeForStream(m_mediaSink, MFMediaType.Video);
            }

            if (audioType != null)
            {
                m_audioType   = new MediaType(audioType);
                m_audioNode   = CreateSinkNodeForStream(m_mediaSink, MFMediaType.Audio);
            }
        }

        /// <summary>
        /// Releases the topology nodes before the byte stream and sink, then disposes the type
        /// wrappers and clears them so a repeated call finds nulls.
        /// </summary>
        public void Dispose()
        {
            COM.Release(ref m_videoNode);
            COM.Release(ref m_audioNode);
            COM.Release(ref m_byteStream);
            COM.Release(ref m_mediaSink);

            m_audioType?.Dispose();
            m_audioType = null;

            m_videoType?.Dispose();
            m_videoType = null;
        }

        /// <summary>
        /// Creates an output node whose object is the stream sink with the requested major type,
        /// and throws if the sink has no such stream. On failure the node is released. The local
        /// stream sink reference is released in every case.
        /// </summary>
        public static IMFTopologyNode CreateSinkNodeForStream(IMFMediaSink mediaSink, Guid majorMediaType)
        {
            IMFTopologyNode    topologyNode = null;
            IMFStreamSink      streamSink = null;

            try
            {
                COM.Check(MFExtern.MFCreateTopologyNode(MFTopologyType.OutputNode, out topologyNode));
                streamSink = GetStreamSinkByMajorMediaType(mediaSink, majorMediaType);

                if (streamSink == null)
                {
                    throw new Exception("Unable to find IMFStreamSink for media type");
                }

                COM.Check(topologyNode.SetObject(streamSink));

                return topologyNode;
            }
            catch (Exception)
            {
                COM.Release(ref topologyNode);
                throw;
            }
            finally
            {
                // The node keeps its own reference to the stream sink.
                COM.Release(ref streamSink);
            }
        }

        /// <summary>
        /// Walks the stream sinks in index order and returns the first whose current media type has
        /// the requested major type, or null if none matches. Any failure while inspecting one
        /// stream skips that stream and does not stop the search. The caller owns the returned
        /// reference.
        /// </summary>
        public static IMFStreamSink GetStreamSinkByMajorMediaType(IMFMediaSink mediaSink, Guid dstMediaType)
        {
            int streamCount = 0;
            COM.Check(mediaSink.GetStreamSinkCount(out streamCount));

            for (int i = 0; i < streamCount; i++)
            {
                IMFStreamSink streamSink = null;
                IMFMediaTypeHandler mediaTypeHandler = null;
                IMFMediaType mediaType = null;
                Guid majorMediaType = System.Guid.Empty;
                    
                try
                {
                    COM.Check(mediaSink.GetStreamSinkByIndex(i, out streamSink));
                    COM.Check(streamSink.GetMediaTypeHandler(out mediaTypeHandler));
                    COM.Check(mediaTypeHandler.GetCurrentMediaType(out mediaType));
                    COM.Check(mediaType.GetMajorType(out majorMediaType));

                    // Returning here keeps only the stream sink reference alive; the finally block
                    // still releases the type handler and media type.
                    if (majorMediaType == dstMediaType)
                    {
                        return streamSink;
                    }
                }
                catch (Exception)
                {

                }
                finally
                {
                    COM.Release(ref mediaTypeHandler);
                    COM.Release(ref mediaType);
                }

                // A stream that does not match or could not be read is released before the next
                // index is tried.
                COM.Release(ref streamSink);
            }

            return null;
        }

        private IMFMediaSink m_mediaSink;
        private IMFByteStream m_byteStream;

        private MediaType m_videoType;
        private MediaType m_audioType;

        private IMFTopologyNode m_videoNode;
        private IMFTopologyNode m_audioNode;
    }
}
