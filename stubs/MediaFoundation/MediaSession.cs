/*
 * Stand-in for Media Foundation's media session and sample-grabber sink. The session runs the
 * topology it is given in this process: Start starts the topology's sources and pulls samples from
 * their streams (RequestSample, answered by MEMediaSample), pushes each through the transform nodes
 * that follow, and hands it to the output node's sink. It raises the session events that callers
 * wait for: MESessionTopologyStatus (Ready), MESessionStarted, MEEndOfPresentation once every
 * stream has ended, MESessionClosed, and MEError when a step fails.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using MediaFoundation.Misc;
using MediaFoundation.Transform;

namespace MediaFoundation {
    internal class MediaSession : IMFMediaSession {
        private readonly EventQueue m_events = new EventQueue();
        private readonly object m_processLock = new object();
        private readonly List<IMFTopologyNode> m_sourceNodes = new List<IMFTopologyNode>();
        private readonly Dictionary<IMFTopologyNode, SampleGrabberSink> m_sinks = new Dictionary<IMFTopologyNode, SampleGrabberSink>();
        private readonly List<IMFMediaSource> m_sources = new List<IMFMediaSource>();
        private bool m_stopped;
        private int m_openStreams;

        public HResult GetEvent(MFEventFlag dwFlags, out IMFMediaEvent ppEvent) => m_events.GetEvent(dwFlags, out ppEvent);
        public HResult BeginGetEvent(IMFAsyncCallback pCallback, object o) => m_events.BeginGetEvent(pCallback, o);
        public HResult EndGetEvent(IMFAsyncResult pResult, out IMFMediaEvent ppEvent) => m_events.EndGetEvent(pResult, out ppEvent);
        public HResult QueueEvent(MediaEventType met, Guid guidExtendedType, HResult hrStatus, ConstPropVariant pvValue) =>
            m_events.QueueEventParamVar(met, guidExtendedType, hrStatus, pvValue);

        /// <summary>Work runs on a pool thread, as on the session's work queue; a failure becomes MEError.</summary>
        private HResult Run(Action work) {
            Task.Run(() => {
                try {
                    work();
                } catch (Exception e) {
                    Fail(e);
                }
            });
            return HResult.S_OK;
        }

        private void Fail(Exception e) {
            lock (m_processLock) {
                m_stopped = true;
            }
            m_events.Queue(new MediaEvent(MediaEventType.MEError, (HResult)(e is COMException c ? c.ErrorCode : (int)HResult.E_FAIL), null));
        }

        /// <summary>
        /// dwSetTopologyFlags is ignored, and the topology is used exactly as given. Unlike the
        /// real session, no topology loader resolves a partial topology here, so any decoders and
        /// converters must already be transform nodes. Only the Ready status is raised, not the
        /// other topology statuses the real session sends.
        /// </summary>
        public HResult SetTopology(MFSessionSetTopologyFlags dwSetTopologyFlags, IMFTopology pTopology) => Run(() => {
            Check(pTopology.GetNodeCount(out short count));
            for (short i = 0; i < count; i++) {
                Check(pTopology.GetNode(i, out IMFTopologyNode node));
                Check(node.GetNodeType(out MFTopologyType type));
                Check(node.GetObject(out object obj));
                if (type == MFTopologyType.SourcestreamNode) {
                    m_sourceNodes.Add(node);
                } else if (type == MFTopologyType.OutputNode) {
                    Check(((IMFActivate)obj).ActivateObject(typeof(IMFSampleGrabberSinkCallback).GUID, out object sink));
                    m_sinks[node] = (SampleGrabberSink)sink;
                }
            }
            var ready = new MediaEvent(MediaEventType.MESessionTopologyStatus, HResult.S_OK, null);
            ready.SetUINT32(MFAttributesClsid.MF_EVENT_TOPOLOGY_STATUS, (int)MFTopoStatus.Ready);
            m_events.Queue(ready);
        });

        /// <summary>Each source is started once; its MENewStream events name the streams to pull.</summary>
        public HResult Start(Guid pguidTimeFormat = default, ConstPropVariant pvarStartPosition = null) => Run(() => {
            // pguidTimeFormat is never read, so no time format is checked. Each source is started
            // with Guid.Empty whatever the caller passed.
            var streams = new Dictionary<int, IMFTopologyNode>();
            foreach (var node in m_sourceNodes) {
                Check(node.GetUnknown(MFAttributesClsid.MF_TOPONODE_SOURCE, out object source));
                Check(node.GetUnknown(MFAttributesClsid.MF_TOPONODE_PRESENTATION_DESCRIPTOR, out object pd));
                Check(node.GetUnknown(MFAttributesClsid.MF_TOPONODE_STREAM_DESCRIPTOR, out object sd));
                Check(((IMFStreamDescriptor)sd).GetStreamIdentifier(out int id));
                streams[id] = node;
                if (!m_sources.Contains((IMFMediaSource)source)) {
                    m_sources.Add((IMFMediaSource)source);
                    Check(((IMFMediaSource)source).Start((IMFPresentationDescriptor)pd, Guid.Empty, pvarStartPosition ?? new PropVariant()));
                }
            }
            var pulls = new List<StreamPull>();
            foreach (var source in m_sources) {
                while (source.GetEvent(MFEventFlag.NoWait, out IMFMediaEvent ev) == HResult.S_OK) {
                    ev.GetType(out MediaEventType type);
                    if (type == MediaEventType.MENewStream && ((MediaEvent)ev).Value is IMFMediaStream stream) {
                        Check(stream.GetStreamDescriptor(out IMFStreamDescriptor sd));
                        Check(sd.GetStreamIdentifier(out int id));
                        if (streams.TryGetValue(id, out IMFTopologyNode node)) {
                            pulls.Add(new StreamPull(this, stream, node));
                        }
                    }
                }
            }
            m_openStreams = pulls.Count;
            m_events.Queue(new MediaEvent(MediaEventType.MESessionStarted, HResult.S_OK, null));
            foreach (var pull in pulls) {
                pull.Begin();
            }
        });

        /// <summary>Waits for a sample being processed, so no sink sees one after MESessionClosed.</summary>
        public HResult Close() => Run(() => {
            lock (m_processLock) {
                m_stopped = true;
            }
            foreach (var source in m_sources) {
                source.Stop();
            }
            m_events.Queue(new MediaEvent(MediaEventType.MESessionClosed, HResult.S_OK, null));
        });

        public HResult Shutdown() => m_events.Shutdown();

        private static void Check(HResult hr) {
            if (hr < 0) {
                throw new COMException("Media session: " + hr, (int)hr);
            }
        }

        /// <summary>Pushes a sample from a node to the nodes after it, through their transforms.</summary>
        private void Deliver(IMFTopologyNode from, IMFSample sample) {
            // Only output 0 is followed. A node with several outputs, such as a tee node,
            // therefore feeds just its first branch in this stub, whereas the real session
            // delivers to every connected output.
            Check(from.GetOutput(0, out IMFTopologyNode next, out _));
            Check(next.GetNodeType(out MFTopologyType type));
            if (type == MFTopologyType.OutputNode) {
                m_sinks[next].Process(sample);
                return;
            }
            Check(next.GetObject(out object obj));
            var transform = (IMFTransform)obj;
            Check(transform.ProcessInput(0, sample, 0));
            // The transform must supply its own output sample. The stub passes an empty
            // MFTOutputDataBuffer, whereas the real session allocates the output sample for
            // transforms that do not provide their own.
            var output = new MFTOutputDataBuffer[1];
            HResult hr;
            while ((hr = transform.ProcessOutput(0, 1, output, out _)) == HResult.S_OK) {
                Deliver(next, output[0].pSample);
            }
            if (hr != HResult.MF_E_TRANSFORM_NEED_MORE_INPUT) {
                Check(hr);
            }
        }

        /// <summary>One outstanding RequestSample per stream; the next is asked for once a sample is through.</summary>
        private class StreamPull : IMFAsyncCallback {
            private readonly MediaSession m_session;
            private readonly IMFMediaStream m_stream;
            private readonly IMFTopologyNode m_node;

            public StreamPull(MediaSession session, IMFMediaStream stream, IMFTopologyNode node) {
                m_session = session;
                m_stream = stream;
                m_node = node;
            }

            public void Begin() {
                Check(m_stream.BeginGetEvent(this, null));
                m_stream.RequestSample(null);
            }

            public HResult GetParameters(out MFASync pdwFlags, out MFAsyncCallbackQueue pdwQueue) {
                pdwFlags = MFASync.FastIOProcessingCallback;
                pdwQueue = MFAsyncCallbackQueue.Standard;
                return HResult.S_OK;
            }

            public HResult Invoke(IMFAsyncResult pAsyncResult) {
                try {
                    Check(m_stream.EndGetEvent(pAsyncResult, out IMFMediaEvent ev));
                    ev.GetType(out MediaEventType type);
                    if (type == MediaEventType.MEEndOfStream) {
                        lock (m_session.m_processLock) {
                            if (--m_session.m_openStreams == 0) {
                                m_session.m_events.Queue(new MediaEvent(MediaEventType.MEEndOfPresentation, HResult.S_OK, null));
                            }
                        }
                        return HResult.S_OK;
                    }
                    bool running;
                    lock (m_session.m_processLock) {
                        running = !m_session.m_stopped;
                        if (running && type == MediaEventType.MEMediaSample) {
                            m_session.Deliver(m_node, (IMFSample)((MediaEvent)ev).Value);
                        }
                    }
                    if (running) {
                        Check(m_stream.BeginGetEvent(this, null));
                        if (type == MediaEventType.MEMediaSample) {
                            m_stream.RequestSample(null);
                        }
                    }
                } catch (Exception e) {
                    m_session.Fail(e);
                }
                return HResult.S_OK;
            }
        }
    }

    /// <summary>Hands each sample's bytes to the callback, without waiting for a presentation clock.</summary>
    internal class SampleGrabberSink {
        private readonly IMFMediaType m_type;
        private readonly IMFSampleGrabberSinkCallback m_callback;

        public SampleGrabberSink(IMFMediaType type, IMFSampleGrabberSinkCallback callback) {
            m_type = type;
            m_callback = callback;
        }

        public void Process(IMFSample sample) {
            // Only the first buffer is read. The real sample grabber hands the callback the
            // sample's data as one contiguous buffer, taken across all of its buffers.
            var buffer = ((Sample)sample).Buffers[0];
            sample.GetSampleTime(out long time);
            sample.GetSampleDuration(out long duration);
            m_type.GetMajorType(out Guid major);
            buffer.Lock(out IntPtr data, out _, out int length);
            try {
                // The sample flags are always 0 here. OnSetPresentationClock, OnClockStart and
                // OnShutdown are never called on the callback, unlike the real sample grabber
                // sink, which calls them.
                m_callback.OnProcessSample(major, 0, time, duration, data, length);
            } finally {
                buffer.Unlock();
            }
        }
    }
}
