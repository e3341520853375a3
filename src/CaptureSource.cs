/*
 * Presents one or two ISampleCapture objects to Media Foundation as a live media source with a
 * video stream, an audio stream, or both. Each constructor builds the CaptureStream objects first,
 * then a presentation descriptor with every stream selected, then queues MENewStream for each
 * stream on the source's own event queue. Start and Stop queue source-level events and forward to
 * the streams. The streams lock this object's Lock, so the source and its streams share one
 * monitor. Shutdown ends the event queue and disposes the streams, after which a stream's
 * RequestSample reports end of stream.
 */
using System;
using System.Runtime.InteropServices;

using MediaFoundation;
using MediaFoundation.Misc;

namespace ALVIREL.MIDETEC.CrsVideo.Internal
{
    // https://docs.microsoft.com/en-us/windows/win32/medfound/implementing-a-media-source
    internal class CaptureSource : IMFMediaSource
    {

        /// <summary>
        /// Each stays null when its capture was not given; the two-capture constructor with two
        /// nulls leaves both null and an empty presentation descriptor.
        /// </summary>
        CaptureStream m_videoStream = null;
        CaptureStream m_audioStream = null;

        /// <summary>
        /// Routes the single capture by its media type, so exactly one stream exists; capture must
        /// not be null because its media type is read first.
        /// </summary>
        public CaptureSource(ISampleCapture capture)
        {
            Lock = new object();
            COM.Check(MFExtern.MFCreateEventQueue(out m_eventQueue));

            if (capture.GetMediaType().IsVideo())
            {
                SetVideoCapture(capture);
            }
            else
            {
                SetAudioCapture(capture);
            }

            // Must run after the Set calls, since it reads the stream descriptors they create.
            InitPresentationDescriptor();

            // MENewStream carries the stream object itself; video is queued before audio, matching
            // the order of the stream descriptors.
            if (m_videoStream != null)
            {
                COM.Check(m_eventQueue.QueueEventParamUnk(
                MediaEventType.MENewStream, Guid.Empty, HResult.S_OK, m_videoStream));
            }

            if (m_audioStream != null)
            {
                COM.Check(m_eventQueue.QueueEventParamUnk(
                    MediaEventType.MENewStream, Guid.Empty, HResult.S_OK, m_audioStream));
            }
        }

        /// <summary>
        /// Either capture may be null, and each non-null one becomes a stream. Video is set first
        /// because the audio stream's id depends on whether a video stream exists.
        /// </summary>
        public CaptureSource(ISampleCapture videoCapture, ISampleCapture audioCapture)
        {
            Lock = new object();
            COM.Check(MFExtern.MFCreateEventQueue(out m_eventQueue));

            SetVideoCapture(videoCapture);
            SetAudioCapture(audioCapture);

            InitPresentationDescriptor();

            if (m_videoStream != null)
            {
                COM.Check(m_eventQueue.QueueEventParamUnk(
                MediaEventType.MENewStream, Guid.Empty, HResult.S_OK, m_videoStream));
            }

            if (m_audioStream != null)
            {
                COM.Check(m_eventQueue.QueueEventParamUnk(
                    MediaEventType.MENewStream, Guid.Empty, HResult.S_OK, m_audioStream));
            }
        }

        private void SetVideoCapture(ISampleCapture videoCapture)
        {
            if (videoCapture != null)
            {
                m_videoStream = new CaptureStream(this, videoCapture, 0);
            }
        }

        private void SetAudioCapture(ISampleCapture audioCapture)
        {
            if (audioCapture != null)
            {
                // Stream ids follow descriptor order: with video and audio, video is 0 and audio
                // 1; with audio alone, audio is 0.
                m_audioStream = new CaptureStream(this, audioCapture, m_videoStream == null ? 0 : 1);
            }
        }

        /// <summary>
        /// Shared monitor: CaptureStream locks m_source.Lock, so requests, sample delivery and
        /// source calls all serialize on this one object.
        /// </summary>
        public object Lock { get; private set; }

        public HResult GetEvent(MFEventFlag dwFlags, out IMFMediaEvent ppEvent)
        {
            if (m_eventQueue == null)
            {
                ppEvent = null;
                return HResult.MF_E_SHUTDOWN;
            }

            return m_eventQueue.GetEvent(dwFlags, out ppEvent);
        }

        public HResult BeginGetEvent(IMFAsyncCallback pCallback, object o)
        {
            lock (Lock)
            {
                if (m_eventQueue == null)
                {
                    return HResult.MF_E_SHUTDOWN;
                }

                return m_eventQueue.BeginGetEvent(pCallback, o);
            }
        }

        public HResult EndGetEvent(IMFAsyncResult pResult, out IMFMediaEvent ppEvent)
        {
            lock (Lock)
            {
                if (m_eventQueue == null)
                {
                    ppEvent = null;
                    return HResult.MF_E_SHUTDOWN;
                }

                return m_eventQueue.EndGetEvent(pResult, out ppEvent);
            }
        }

        public HResult QueueEvent(MediaEventType met, Guid guidExtendedType, HResult hrStatus, ConstPropVariant pvValue)
        {
            lock (Lock)
            {
                if (m_eventQueue == null)
                {
                    return HResult.MF_E_SHUTDOWN;
                }

                return m_eventQueue.QueueEventParamVar(met, guidExtendedType, hrStatus, pvValue);
            }
        }

        /// <summary>
        /// Reports a live source whatever the streams are; no other characteristic flag is set.
        /// </summary>
        public HResult GetCharacteristics(out MFMediaSourceCharacteristics pdwCharacteristics)
        {
            lock (Lock)
            {
                pdwCharacteristics = MFMediaSourceCharacteristics.MFMEDIASOURCE_IS_LIVE;
                return HResult.S_OK;
            }
        }

        public HResult CreatePresentationDescriptor(out IMFPresentationDescriptor ppPresentationDescriptor)
        {
            lock (Lock)
            {
                // Hands out a clone, so a caller's stream selection changes do not alter the
                // stored descriptor.
                return m_presentationDescriptor.Clone(out ppPresentationDescriptor);
            }
        }

        public HResult Start(
            IMFPresentationDescriptor pPresentationDescriptor,
            Guid pguidTimeFormat,
            ConstPropVariant pvarStartPosition
            )
        {
            lock (Lock)
            {
                // MESourceStarted is queued before the streams' MEStreamStarted events; if it
                // fails no stream is started, and if the video stream fails the audio stream is
                // not started.
                HResult result = m_eventQueue.QueueEventParamVar(
                  MediaEventType.MESourceStarted,
                  Guid.Empty,
                  HResult.S_OK,
                  pvarStartPosition
                  );

                if (!COM.Succeeded(result))
                {
                    return result;
                }

                if (m_videoStream != null)
                {
                    result = m_videoStream.Start(pvarStartPosition);

                    if (!COM.Succeeded(result))
                    {
                        return result;
                    }
                }

                if (m_audioStream != null)
                {
                    result = m_audioStream.Start(pvarStartPosition);

                    if (!COM.Succeeded(result))
                    {
                        return result;
                    }
                }

                return HResult.S_OK;
            }
        }

        public HResult Stop()
        {
            lock (Lock)
            {
                // Streams are stopped first, audio then video, and their results are ignored; only
                // a failure to queue MESourceStopped is returned.
                m_audioStream?.Stop();
                m_videoStream?.Stop();

                HResult result = m_eventQueue.QueueEventParamVar(
                  MediaEventType.MESourceStopped,
                  Guid.Empty,
                  HResult.S_OK,
                  null
                  );

                if (!COM.Succeeded(result))
                {
                    return result;
                }

                return HResult.S_OK;
            }
        }

        /// <summary>
        /// Reports success without queueing an event or touching the streams.
        /// </summary>
        public HResult Pause()
        {
            return HResult.S_OK;
        }

        public HResult Shutdown()
        {
            // After this the event-queue methods return MF_E_SHUTDOWN, while Start and Stop would
            // use a null queue. The queue is shut down under the lock, which ends pending requests.
            COM.Release(ref m_presentationDescriptor);
            lock (Lock)
            {
                m_eventQueue?.Shutdown();
                COM.Release(ref m_eventQueue);
            }

            // Disposing a stream drops its capture, so later RequestSample calls answer with
            // MEEndOfStream instead of storing a token.
            m_audioStream?.Dispose();
            m_videoStream?.Dispose();

            return HResult.S_OK;
        }



        /// <summary>
        /// Packs only the existing streams into the two-slot array: with audio alone, cStreams ends
        /// at 1 and the audio descriptor sits at index 0, so the count passed below, not the array
        /// length, decides how many descriptors are used.
        /// </summary>
        private void InitPresentationDescriptor()
        {
            int cStreams = 0;

            IMFStreamDescriptor[] audioVideoDescriptor = new IMFStreamDescriptor[2];

            if (m_videoStream != null)
            {
                m_videoStream.GetStreamDescriptor(out audioVideoDescriptor[cStreams++]);
            }

            if (m_audioStream != null)
            {
                m_audioStream.GetStreamDescriptor(out audioVideoDescriptor[cStreams++]);
            }

            COM.Check(MFExtern.MFCreatePresentationDescriptor(
                cStreams,
                audioVideoDescriptor,
                out m_presentationDescriptor
                ));

            for (int i = 0; i < cStreams; i++)
            {
                COM.Check(m_presentationDescriptor.SelectStream(i));
            }
        }

        IMFPresentationDescriptor m_presentationDescriptor = null;
        IMFMediaEventQueue m_eventQueue = null;
    }
}
