/*
 * Builds and runs a hardware Direct3D 11 and Media Foundation pipeline that takes video and audio
 * from a media source, converts and encodes each stream as needed, and delivers the result to a
 * grabbing sink. MP4 file writers can be attached to and detached from that sink while the
 * pipeline keeps running. The constructor prepares the device and its DXGI device manager before
 * calling Start(). ResolveTopology wires source, optional converters, encoders and sink into one
 * topology for the session. m_mutex serialises changes to the sink's writer set and the teardown
 * in Stop.
 */
using System;
using System.Diagnostics;
using System.Threading;
using SharpDX.Direct3D11;
using ALVIREL.MIDETEC.CrsVideo.Internal;
using ALVIREL.MIDETEC.CrsVideo.Internal.wmf;
using MediaFoundation;
using MediaFoundation.Transform;

namespace ALVIREL.MIDETEC.CrsVideo {
    public partial class Capture : IDisposable {
        /// <summary>
        /// Guards the sink's writer list and teardown; Stop pulses it so any thread blocked in
        /// Monitor.Wait on it wakes.
        /// </summary>
        private object                              m_mutex = new object();
        private IntPtr                              m_hwnd;
        private IntPtr                              m_hmon;
        private Device                              m_d3dDevice;
        private Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice   m_direct3D11Device;
        private SharpDX.MediaFoundation.DXGIDeviceManager   m_deviceManager;
        private MediaSession                        m_mediaSession;
        private MediaSource                         m_mediaSource;
        private MediaSinkGrabber                    m_mediaSink;
        private VideoDSP                            m_videoDSP;
        private AudioDSP                            m_audioDSP;
        private MediaEncoder                        m_videoEncoder;
        private MediaEncoder                        m_audioEncoder;

        /// <summary>
        /// Each factory passes IntPtr.Zero for the handle it does not use, so only one capture
        /// target is set.
        /// </summary>
        public static Capture FromWindow(IntPtr hwnd, int res, int fps, int mbps) => new Capture(IntPtr.Zero, hwnd, res, fps, mbps);
        public static Capture FromMonitor(IntPtr hmon, int res, int fps, int mbps) => new Capture(hmon, IntPtr.Zero, res, fps, mbps);

        /// <summary>
        /// When true, ResolveTopology hands the DXGI device manager to the video converter and
        /// encoder so they can work with the shared D3D device; it starts false.
        /// </summary>
        private bool m_usingDeviceManager = false;

        public Capture(IntPtr hmon, IntPtr hwnd, int res = 1080, int fps = 30, int mbps = 4) {
            m_hmon = hmon;
            m_hwnd = hwnd;
            m_res = res; m_fps = fps; m_mbps = mbps;
            // BgraSupport lets the device handle BGRA surfaces.
            m_d3dDevice = new Device(SharpDX.Direct3D.DriverType.Hardware, DeviceCreationFlags.BgraSupport);
            m_direct3D11Device = Direct3D11Helper.CreateDirect3DDeviceFromSharpDXDevice(m_d3dDevice);
            //  set multithread protection on device
            Multithread multithread = m_d3dDevice.QueryInterface<Multithread>();
            // Protection is switched on because the device is shared through the DXGI device
            // manager with Media Foundation components that use it from their own threads.
            multithread.SetMultithreadProtected(true);
            multithread.Dispose();

            // create DXGI device manager
            m_deviceManager = new SharpDX.MediaFoundation.DXGIDeviceManager();
            // The manager is bound to the device before Start() runs, so anything built there can
            // already obtain it.
            m_deviceManager.ResetDevice(m_d3dDevice);
            Start();
        }

        public void Dispose() {
            Stop();
        }

        /// <summary>
        /// The session is closed first so it stops pulling samples, then every component is
        /// disposed and nulled. A second call finds only nulls and skips the disposal.
        /// </summary>
        private void Stop() {
            lock (m_mutex) {
                m_mediaSession?.Close();
                m_mediaSource?.Dispose();
                m_mediaSource = null;
                m_mediaSession?.Dispose();
                m_mediaSession = null;
                m_videoDSP?.Dispose();
                m_videoDSP = null;
                m_audioDSP?.Dispose();
                m_audioDSP = null;              
                m_videoEncoder?.Dispose();
                m_videoEncoder = null;
                m_audioEncoder?.Dispose();
                m_audioEncoder = null;
                m_mediaSink?.Dispose();
                m_mediaSink = null;
                m_deviceManager?.Dispose();
                m_deviceManager = null;
                m_direct3D11Device?.Dispose();
                m_direct3D11Device = null;
                m_d3dDevice?.Dispose();
                m_d3dDevice = null;
                // Runs even for monitor capture, where m_hwnd is IntPtr.Zero.
                User32.EnsureWindowVisible(m_hwnd);
                Monitor.PulseAll(m_mutex);
            }
        }

        public void Wait() {
            m_mediaSession?.Wait();
        }

        /// <summary>
        /// The writer takes the sink's own input types, which are the types the encoders deliver
        /// into the sink. If creation or BeginWriting throws, the error is logged, the partly built
        /// writer is disposed, and null is returned without being added to the sink.
        /// </summary>
        public MediaSinkWriter AttachWriter(string filename) {
            MediaSinkWriter writer = null;
            try {
                writer = MediaSinkWriter.Mp4File(filename, m_mediaSink.InputVideoType, m_mediaSink.InputAudioType, null, null, null, true);
                COM.Check(writer.SinkWriter.BeginWriting());
            } catch (Exception e) {
                Debug.WriteLine("Failed to attach writer " + filename + ": " + e.Message);
                writer?.Dispose();
                writer = null;
            }
            // Only adding the writer happens under the lock, so file creation does not hold up the
            // sink.
            lock(m_mutex) {
                if (writer != null) {
                    m_mediaSink.Add(writer);
                }

                return writer;
            }
        }

        /// <summary>
        /// The writer leaves the sink under the lock before Close, so no further samples reach it
        /// while it is being finalised outside the lock.
        /// </summary>
        public void DetachWriter(MediaSinkWriter writer) {
            lock (m_mutex) { 
                m_mediaSink.Remove(writer);
            }
            writer.Close();
            writer.Dispose();
        }

        /// <summary>
        /// Each stream is chained as source, then an optional converter, then an encoder, then the
        /// sink. For example, a 2560x1440 RGB source feeding a 1920x1080 sink gets a VideoDSP to
        /// NV12 at 1920x1080 and then a hardware encoder. An NV12 1920x1080 source skips the
        /// converter. Audio in IEEE float goes through a 16-bit PCM converter and then an encoder,
        /// PCM goes straight to an encoder, and AAC goes straight to the sink.
        /// </summary>
        private void ResolveTopology() {
            using (MediaSessionTopology topology = new MediaSessionTopology()) {
                MediaType videoType = m_mediaSource.OutputVideoType;
                MediaType audioType = m_mediaSource.OutputAudioType;

                
                topology.Add(m_mediaSource);

                // These track the current tail of each chain; null means the source has no such
                // stream, so nothing is connected for it.
                ITopologyNode videoSource = videoType != null ? m_mediaSource : null;
                ITopologyNode audioSource = audioType != null ? m_mediaSource : null;

                // If the source subtype already equals the sink's input subtype, video bypasses
                // conversion and encoding.
                if (videoType != null && videoType.Subtype() != m_mediaSink.InputVideoType.Subtype()) {
                    int width = m_mediaSink.InputVideoType.VideoFrameSize().Width;
                    int height = m_mediaSink.InputVideoType.VideoFrameSize().Height;

                    bool invalidResolution = videoType.VideoFrameSize().Height != height || videoType.VideoFrameSize().Width != width;
                    bool invalidColorspace = videoType.Subtype() != MFMediaType.NV12;
                    if (invalidResolution || invalidColorspace) {
                        // The type is made at the rounded rate and then given the source's exact
                        // ratio, so 30000/1001 stays 30000/1001 rather than becoming 30000.
                        var rate = videoType.VideoFrameRate();
                        MediaType dspVideoType = MediaType.NV12((uint)width, (uint)height, (uint)Math.Round((double)rate.Numerator / rate.Denominator));
                        COM.Check(dspVideoType.Type.SetRatio(MFAttributesClsid.MF_MT_FRAME_RATE, (uint)rate.Numerator, (uint)rate.Denominator));
                        m_videoDSP = new VideoDSP(videoType, dspVideoType);
                        if(m_usingDeviceManager) {
                            m_videoDSP.SetD3DManager(m_deviceManager);
                        }
                        topology.Add(m_videoDSP);
                        topology.Connect(videoSource, m_videoDSP);

                        videoType = m_videoDSP.OutputVideoType;
                        videoSource = m_videoDSP;
                    }

                    // Encoder lookup is restricted to hardware transforms, sorted and filtered by
                    // Media Foundation.
                    m_videoEncoder = new MediaEncoder(videoType, m_mediaSink.InputVideoType, MFT_EnumFlag.Hardware | MFT_EnumFlag.SortAndFilter);
                    if (m_usingDeviceManager) {
                        m_videoEncoder.SetD3DManager(m_deviceManager);
                    }
                    topology.Add(m_videoEncoder);
                    topology.Connect(videoSource, m_videoEncoder);

                    videoType = m_videoEncoder.OutputVideoType;
                    videoSource = m_videoEncoder;
                }

                if (audioType != null && audioType.Subtype() != MFMediaType.AAC) {
                    if(audioType.Subtype() != MFMediaType.PCM) {
                        // Converts to 16-bit PCM with the same sample rate and channel count.
                        var dspAudioType = MediaType.PCM(16u, audioType.AudioSampleRate(), audioType.AudioChannels());
                        m_audioDSP = new AudioDSP(audioType, dspAudioType);
                        topology.Add(m_audioDSP);
                        topology.Connect(audioSource, m_audioDSP);
                        audioType = m_audioDSP.OutputAudioType;
                        audioSource = m_audioDSP;
                    }
                    m_audioEncoder = new MediaEncoder(audioType, m_mediaSink.InputAudioType);
                    topology.Add(m_audioEncoder);
                    topology.Connect(audioSource, m_audioEncoder);
                    audioType = m_audioEncoder.OutputAudioType;
                    audioSource = m_audioEncoder;
                }

                // The sink is added after both chains, and each existing chain tail is connected
                // to it.
                topology.Add(m_mediaSink);
                if (videoSource != null) {
                    topology.Connect(videoSource, m_mediaSink);
                }
                if (audioSource != null) {
                    topology.Connect(audioSource, m_mediaSink);
                }

                m_mediaSession.SetTopology(topology);
            }
        }
    }
}
