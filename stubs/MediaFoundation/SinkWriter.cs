/*
 * Stand-in for Media Foundation's sink writer, writing a real MP4 file through Debian's ffmpeg
 * (H.264). The video stream's frames are NV12 (see Transforms.cs: the H.264 encoder is a device
 * and passes them on); each is placed by its sample time on the stream type's frame rate, counted
 * from the first sample written: it fills every frame slot up to its own, and a frame whose slot
 * is already filled is dropped. ffmpeg encodes them at the type's bit rate. Audio streams are not
 * supported.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace MediaFoundation {
    internal class SinkWriter : IMFSinkWriter {
        private readonly string m_url;
        private IMFMediaType m_type;
        private Process m_ffmpeg;
        private Stream m_input;
        private int m_width, m_height, m_fpsNumerator, m_fpsDenominator;
        private long m_firstTime = -1;
        private long m_framesWritten;
        private byte[] m_frame;

        public SinkWriter(string url) {
            m_url = url;
        }

        public HResult AddStream(IMFMediaType pTargetMediaType, out int pdwStreamIndex) {
            pdwStreamIndex = 0;
            pTargetMediaType.GetMajorType(out Guid major);
            if (major != MFMediaType.Video || m_type != null) {
                return HResult.MF_E_INVALIDMEDIATYPE;
            }
            m_type = pTargetMediaType;
            return HResult.S_OK;
        }

        public HResult SetInputMediaType(int dwStreamIndex, IMFMediaType pInputMediaType, IMFAttributes pEncodingParameters) =>
            dwStreamIndex == 0 && m_type != null ? HResult.S_OK : HResult.E_INVALIDARG;

        public HResult BeginWriting() {
            if (m_type == null || m_ffmpeg != null) {
                return HResult.E_FAIL;
            }
            MFExtern.MFGetAttributeSize(m_type, MFAttributesClsid.MF_MT_FRAME_SIZE, out m_width, out m_height);
            MFExtern.MFGetAttributeRatio(m_type, MFAttributesClsid.MF_MT_FRAME_RATE, out m_fpsNumerator, out m_fpsDenominator);
            m_type.GetUINT32(MFAttributesClsid.MF_MT_AVG_BITRATE, out int bitrate);
            var start = new ProcessStartInfo("ffmpeg") { RedirectStandardInput = true, UseShellExecute = false };
            foreach (var arg in new[] {
                "-nostdin", "-loglevel", "error", "-y", "-f", "rawvideo", "-pix_fmt", "nv12",
                "-s", m_width + "x" + m_height, "-r", m_fpsNumerator + "/" + m_fpsDenominator, "-i", "pipe:0",
                "-c:v", "libx264", "-preset", "ultrafast", "-b:v", ((uint)bitrate).ToString(), "-pix_fmt", "yuv420p",
                "-f", "mp4", m_url }) {
                start.ArgumentList.Add(arg);
            }
            m_ffmpeg = Process.Start(start);
            m_input = m_ffmpeg.StandardInput.BaseStream;
            m_frame = new byte[m_width * m_height * 3 / 2];
            return HResult.S_OK;
        }

        public HResult WriteSample(int dwStreamIndex, IMFSample pSample) {
            lock (this) {
                if (m_input == null || dwStreamIndex != 0) {
                    return HResult.E_INVALIDARG;
                }
                var buffer = ((Sample)pSample).Buffers[0];
                buffer.Lock(out IntPtr data, out _, out int length);
                Marshal.Copy(data, m_frame, 0, Math.Min(length, m_frame.Length));
                buffer.Unlock();
                pSample.GetSampleTime(out long time);
                if (m_firstTime < 0) {
                    m_firstTime = time;
                }
                long slot = (time - m_firstTime) * m_fpsNumerator / (10_000_000L * m_fpsDenominator);
                try {
                    for (; m_framesWritten <= slot; m_framesWritten++) {
                        m_input.Write(m_frame, 0, m_frame.Length);
                    }
                } catch (IOException) {
                    return HResult.E_FAIL;
                }
                return HResult.S_OK;
            }
        }

        public HResult Finalize_() {
            lock (this) {
                if (m_input == null) {
                    return HResult.E_FAIL;
                }
                try {
                    m_input.Close();
                } catch (IOException) {
                }
                m_input = null;
                m_ffmpeg.WaitForExit();
                return m_ffmpeg.ExitCode == 0 ? HResult.S_OK : HResult.E_FAIL;
            }
        }
    }
}
