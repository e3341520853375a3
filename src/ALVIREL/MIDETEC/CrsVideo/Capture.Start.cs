using System;
using ALVIREL.MIDETEC.CrsVideo.Internal;
using ALVIREL.MIDETEC.CrsVideo.Internal.wmf;
using MediaFoundation;

namespace ALVIREL.MIDETEC.CrsVideo {
    public partial class Capture {
        private int m_res;
        private int m_fps;
        private int m_mbps;

        /// <summary>
        /// Builds the source for the window, or the monitor when no window is set, a grabbing sink
        /// that takes H.264 at the chosen resolution (720 gives 1280x720, anything else 1920x1080),
        /// frame rate and bit rate, plus AAC when the source has audio, then the session, the
        /// topology between them, and starts it.
        /// </summary>
        private void Start() {
            COM.Check(MFExtern.MFStartup(0x20070, MFStartup.Full));
            m_mediaSource = m_hwnd != IntPtr.Zero
                ? MediaSource.FromWindowCapture(m_d3dDevice, m_hwnd)
                : MediaSource.FromMonitorCapture(m_d3dDevice, m_hmon);

            uint width = m_res == 720 ? 1280u : 1920u;
            uint height = m_res == 720 ? 720u : 1080u;
            m_mediaSink = new MediaSinkGrabber(
                MediaType.H264((uint)m_mbps * 1_000_000, (uint)m_fps, width, height),
                m_mediaSource.OutputAudioType != null ? MediaType.AAC() : null);

            m_mediaSession = new MediaSession();
            ResolveTopology();
            m_mediaSession.Start();
        }
    }
}
