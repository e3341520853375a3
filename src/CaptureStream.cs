/*
 * Feeds samples from one ISampleCapture into Media Foundation as one stream of a CaptureSource,
 * delivering a sample only when a request is pending. RequestSample appends the caller's token to
 * a first-in, first-out list. The capture's OnSample handler takes the oldest token, attaches it
 * to the sample, rebases the timestamp and queues MEMediaSample. Samples that arrive with no
 * pending request are dropped. All of this runs under the owning source's Lock, and Dispose clears
 * the capture so later requests end the stream.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

using MediaFoundation;
using MediaFoundation.Misc;

namespace ALVIREL.MIDETEC.CrsVideo.Internal
{
    internal class CaptureStream : IDisposable, IMFMediaStream
    {
        private readonly CaptureSource m_source = null;
        private ISampleCapture m_capture = null;
        private IMFStreamDescriptor m_streamDescriptor = null;
        private IMFMediaEventQueue m_eventQueue = null;
        /// <summary>
        /// Pending request tokens, oldest first; null tokens are stored too, and one entry is
        /// consumed per delivered sample.
        /// </summary>
        private LinkedList<object> m_requests;
        /// <summary>
        /// -1 means no sample has been delivered yet.
        /// </summary>
        private long m_timestampBase = -1;

        /// <summary>
        /// The descriptor advertises only the capture's media type and sets it as current; id
        /// becomes the stream identifier. The OnSample subscription comes last so the handler finds
        /// the event queue already created.
        /// </summary>
        public CaptureStream(CaptureSource source, ISampleCapture capture, int id)
        {
            m_source = source;
            m_capture = capture;
            m_requests = new LinkedList<object>();

            IMFMediaType[] types = new IMFMediaType[]
            {
                m_capture.GetMediaType().Type
            };

            COM.Check(MFExtern.MFCreateStreamDescriptor(id, 1, types, out m_streamDescriptor));
            COM.Check(m_streamDescriptor.GetMediaTypeHandler(out IMFMediaTypeHandler handler));
            COM.Check(handler.SetCurrentMediaType(types[0]));

            COM.Check(MFExtern.MFCreateEventQueue(out m_eventQueue));

            m_capture.OnSample += capture_OnSample;
        }

        /// <summary>
        /// The first delivered sample's time becomes zero: if it is 5_000_000 and the next is
        /// 5_333_333, they go out as 0 and 333_333. Only delivered samples reach this, so dropped
        /// ones never set the base.
        /// </summary>
        private void adjustSampleTime(IMFSample sample)
        {
            sample.GetSampleTime(out long timestamp);

            if (m_timestampBase == -1)
            {
                m_timestampBase = timestamp;
            }

            sample.SetSampleTime(timestamp - m_timestampBase);
        }

        private void capture_OnSample(IMFSample sample)
        {
            lock (m_source.Lock)
            {
                if (m_requests.Count > 0)
                {
                    object token = m_requests.First.Value;
                    m_requests.RemoveFirst();

                    // A null token leaves the sample without MFSampleExtension_Token.
                    if (token != null)
                    {
                        sample.SetUnknown(MFAttributesClsid.MFSampleExtension_Token, token);
                    }

                    adjustSampleTime(sample);

                    m_eventQueue.QueueEventParamUnk(MediaEventType.MEMediaSample, Guid.Empty, HResult.S_OK, sample);
                    // The dequeued token reference is released once it has been attached and the
                    // sample queued.
                    COM.Release(ref token);
                }
            }
        }

        /// <summary>
        /// Null capture is the end-of-stream marker checked by RequestSample; the event queue stays
        /// so that RequestSample can still answer with MEEndOfStream.
        /// </summary>
        public void Dispose()
        {
            COM.Release(ref m_streamDescriptor);

            m_capture?.Dispose();
            m_capture = null;
        }

        public HResult GetEvent(MFEventFlag dwFlags, out IMFMediaEvent ppEvent)
        {
            return m_eventQueue.GetEvent(dwFlags, out ppEvent);
        }

        public HResult BeginGetEvent(IMFAsyncCallback pCallback, object o)
        {
            lock (m_source.Lock)
            {
                return m_eventQueue.BeginGetEvent(pCallback, o);
            }
        }

        public HResult EndGetEvent(IMFAsyncResult pResult, out IMFMediaEvent ppEvent)
        {
            lock (m_source.Lock)
            {
                return m_eventQueue.EndGetEvent(pResult, out ppEvent);
            }
        }

        public HResult QueueEvent(MediaEventType met, Guid guidExtendedType, HResult hrStatus, ConstPropVariant pvValue)
        {
            lock (m_source.Lock)
            {
                return m_eventQueue.QueueEventParamVar(met, guidExtendedType, hrStatus, pvValue);
            }
        }

        public HResult GetMediaSource(out IMFMediaSource ppMediaSource)
        {
            lock (m_source.Lock)
            {
                ppMediaSource = m_source;
                return HResult.S_OK;
            }
        }

        public HResult GetStreamDescriptor(out IMFStreamDescriptor ppStreamDescriptor)
        {
            lock (m_source.Lock)
            {
                ppStreamDescriptor = m_streamDescriptor;
                return HResult.S_OK;
            }
        }

        public HResult RequestSample(object pToken)
        {
            lock (m_source.Lock)
            {
                // QueueEvent takes m_source.Lock again, which is allowed because C# monitors are
                // reentrant.
                if (m_capture == null)
                {
                    QueueEvent(MediaEventType.MEEndOfStream, Guid.Empty, HResult.S_OK, null);
                    return HResult.MF_E_END_OF_STREAM;
                }

                m_requests.AddLast(pToken);
            }

            return HResult.S_OK;
        }

        /// <summary>
        /// Only queues MEStreamStarted; delivery depends on pending requests, not on any started
        /// state.
        /// </summary>
        public HResult Start(ConstPropVariant varStart)
        {
            return m_eventQueue.QueueEventParamVar(
            MediaEventType.MEStreamStarted,
            Guid.Empty,
            HResult.S_OK,
            varStart);
        }

        public HResult Stop()
        {
            return m_eventQueue.QueueEventParamVar(
            MediaEventType.MEStreamStopped,
            Guid.Empty,
            HResult.S_OK,
            null);
        }
    }
}
