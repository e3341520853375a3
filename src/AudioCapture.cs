/*
 * Records system playback through WASAPI loopback and raises OnSample with each captured buffer
 * wrapped as a Media Foundation sample. Sample times come from a running position measured in
 * 100-ns units. A silent WaveOutEvent plays throughout so the output endpoint stays active during
 * quiet periods. FromSystem returns null instead of throwing when setup fails.
 */
using MediaFoundation;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using ALVIREL.MIDETEC.CrsVideo.Internal.wmf;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using TimeSpan = System.TimeSpan;

namespace ALVIREL.MIDETEC.CrsVideo.Internal {
    class AudioCapture : IDisposable, ISampleCapture {
        private object              m_mutex = new object();
        private WasapiLoopbackCapture m_loopbackCapture;
        private WaveOutEvent        m_silencePlayback;
        private MediaType           m_audioType;
        /// <summary>
        /// Stream position; it is reset to zero on each start and advanced by every buffer's
        /// duration.
        /// </summary>
        private TimeSpan            m_timestamp;

        public static AudioCapture FromSystem() {
            AudioCapture captureObject = null;
            try {
                captureObject = new AudioCapture();
                captureObject.StartSystemCapture();
                return captureObject;
            } catch (Exception e) {
                // Stops whatever had started, such as the silent playback.
                captureObject?.Dispose();
                Debug.WriteLine("Failed to start audio capture: " + e.Message);
            }
            return null;
        }

        public AudioCapture() {
        }

        public void Dispose() {
            Stop();
        }

        public void StartSystemCapture() {
            // Stopping first disposes any earlier capture and silent playback before new ones are
            // created.
            Stop();
            m_loopbackCapture = new WasapiLoopbackCapture();
            m_loopbackCapture.DataAvailable += (s, a) => {
                // Duration equals bytes divided by bytes per second; 3840 bytes of 48 kHz stereo
                // 32-bit float (384000 B/s) gives 10 ms.
                TimeSpan duration = TimeSpan.FromSeconds((double)a.BytesRecorded / m_loopbackCapture.WaveFormat.AverageBytesPerSecond);
                IMFMediaBuffer buffer = null;
                IMFSample sample = null;
                try {
                    MFExtern.MFCreateAlignedMemoryBuffer(a.BytesRecorded, 3, out buffer);
                    buffer.Lock(out UnmanagedMemoryStream stream);
                    stream.Write(a.Buffer, 0, a.BytesRecorded);
                    buffer.Unlock();
                    // Marks how many bytes in the buffer are valid.
                    buffer.SetCurrentLength(a.BytesRecorded);
                    stream.Close();

                    MFExtern.MFCreateSample(out sample);
                    sample.AddBuffer(buffer);
                    // Media Foundation times use 100-ns units, so milliseconds are multiplied by
                    // 10000. Whole milliseconds are kept, so 10.67 ms is stamped as 10 ms while
                    // m_timestamp keeps the exact value.
                    sample.SetSampleTime(((long)m_timestamp.TotalMilliseconds) * 10000);
                    sample.SetSampleDuration(((long)duration.TotalMilliseconds) * 10000);
                    OnSample?.Invoke(sample);
                    m_timestamp += duration;

                } finally {
                    // Local references are released after the handlers return, including when a
                    // handler throws.
                    COM.Release(ref sample);
                    COM.Release(ref buffer);
                }
            };
            m_loopbackCapture.RecordingStopped += (s, a) => {
                lock (m_mutex) {
                    // A capture replaced by a restart was already disposed by Stop; its late event
                    // must not touch the new one.
                    if (s != m_loopbackCapture) {
                        return;
                    }
                    m_loopbackCapture?.Dispose();
                    m_loopbackCapture = null;
                    Monitor.PulseAll(m_mutex);
                }
            };
            m_audioType = MediaType.IEEE((uint)m_loopbackCapture.WaveFormat.BitsPerSample, (uint)m_loopbackCapture.WaveFormat.SampleRate, (uint)m_loopbackCapture.WaveFormat.Channels);
            var silence = new SilenceProvider(m_loopbackCapture.WaveFormat).ToSampleProvider();
            m_silencePlayback = new WaveOutEvent();
            m_silencePlayback.Init(silence);
            m_silencePlayback.Play();
            m_timestamp = TimeSpan.Zero;
            m_loopbackCapture.StartRecording();
        }

        public void Stop() {
            // Errors while stopping are ignored so that the disposal below still runs.
            try {
                m_loopbackCapture?.StopRecording();
                m_silencePlayback?.Stop();
            } catch (Exception) {
            }
            m_silencePlayback?.Dispose();
            m_silencePlayback = null;
            m_loopbackCapture?.Dispose();
            m_loopbackCapture = null;
        }

        public MediaType GetMediaType() => m_audioType;

        public event ISampleCapture.SampleHandler OnSample;
    }
}
