using System;
using MediaFoundation;

namespace ALVIREL.MIDETEC.CrsVideo.Internal.wmf
{
    /// <summary>
    /// Wraps an IMFSinkWriter that writes one file, with at most one video and one audio stream.
    /// A null type means the file has no such stream.
    /// </summary>
    public class MediaSinkWriter : IDisposable
    {
        public IMFSinkWriter SinkWriter => m_sinkWriter;

        public MediaType SinkVideoType => m_videoType;
        public MediaType SinkAudioType => m_audioType;

        public int VideoStreamId => m_videoStreamId;
        public int AudioStreamId => m_audioStreamId;

        /// <summary>
        /// Writes an MPEG-4 file. Samples are given in the input types; a null output type stores
        /// the stream as it comes in, otherwise the writer encodes it to that type. Attributes may
        /// be null, and disableThrottling lets samples be written as fast as they arrive.
        /// </summary>
        public static MediaSinkWriter Mp4File(string filename, MediaType videoType, MediaType audioType,
            MediaType videoOutputType, MediaType audioOutputType, IMFAttributes attributes, bool disableThrottling)
        {
            if (attributes == null)
            {
                COM.Check(MFExtern.MFCreateAttributes(out attributes, 2));
            }
            COM.Check(attributes.SetGUID(MFAttributesClsid.MF_TRANSCODE_CONTAINERTYPE, MFTranscodeContainerType.MPEG4));
            COM.Check(attributes.SetUINT32(MFAttributesClsid.MF_SINK_WRITER_DISABLE_THROTTLING, disableThrottling ? 1 : 0));
            COM.Check(MFExtern.MFCreateSinkWriterFromURL(filename, null, attributes, out IMFSinkWriter sinkWriter));

            var writer = new MediaSinkWriter(sinkWriter);
            try
            {
                writer.m_videoType = writer.AddStream(videoType, videoOutputType, out writer.m_videoStreamId);
                writer.m_audioType = writer.AddStream(audioType, audioOutputType, out writer.m_audioStreamId);
                return writer;
            }
            catch (Exception)
            {
                writer.Dispose();
                throw;
            }
        }

        private MediaSinkWriter(IMFSinkWriter sinkWriter)
        {
            m_sinkWriter = sinkWriter;
        }

        private MediaType AddStream(MediaType inputType, MediaType outputType, out int streamId)
        {
            streamId = -1;
            if (inputType == null)
            {
                return null;
            }
            COM.Check(m_sinkWriter.AddStream((outputType ?? inputType).Type, out streamId));
            COM.Check(m_sinkWriter.SetInputMediaType(streamId, inputType.Type, null));
            return new MediaType(inputType);
        }

        /// <summary>
        /// Finalizes the file. Samples must no longer be written to it.
        /// </summary>
        public void Close()
        {
            m_sinkWriter?.Finalize_();
        }

        public void Dispose()
        {
            COM.Release(ref m_sinkWriter);

            m_videoType?.Dispose();
            m_videoType = null;

            m_audioType?.Dispose();
            m_audioType = null;
        }

        private IMFSinkWriter m_sinkWriter;
        private MediaType m_videoType;
        private MediaType m_audioType;
        private int m_videoStreamId = -1;
        private int m_audioStreamId = -1;
    }
}
