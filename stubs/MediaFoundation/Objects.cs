/*
 * Stand-in for Windows Media Foundation's in-process objects: attribute stores, media types,
 * samples and memory buffers, events and event queues, descriptors, activation objects and
 * topologies.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using MediaFoundation.Misc;

namespace MediaFoundation {
    /// <summary>An ordered attribute store; UINT32 values are kept as int, UINT64 as long.</summary>
    internal class Attributes : IMFAttributes {
        private readonly List<KeyValuePair<Guid, object>> m_items = new List<KeyValuePair<Guid, object>>();

        private HResult Get<T>(Guid key, out T value) {
            lock (m_items) {
                foreach (var item in m_items) {
                    // A key stored with a different type reads as MF_E_ATTRIBUTENOTFOUND in this
                    // stub. Media Foundation returns MF_E_INVALIDTYPE in that case.
                    if (item.Key == key && item.Value is T v) {
                        value = v;
                        return HResult.S_OK;
                    }
                }
            }
            value = default;
            return HResult.MF_E_ATTRIBUTENOTFOUND;
        }

        private HResult Set(Guid key, object value) {
            lock (m_items) {
                int i = m_items.FindIndex(item => item.Key == key);
                if (i < 0) {
                    m_items.Add(new KeyValuePair<Guid, object>(key, value));
                } else {
                    m_items[i] = new KeyValuePair<Guid, object>(key, value);
                }
            }
            return HResult.S_OK;
        }

        public HResult GetItemByIndex(int unIndex, out Guid pguidKey, PropVariant pValue) {
            lock (m_items) {
                if (unIndex < 0 || unIndex >= m_items.Count) {
                    pguidKey = Guid.Empty;
                    return HResult.E_INVALIDARG;
                }
                pguidKey = m_items[unIndex].Key;
                if (pValue != null) {
                    pValue.Value = m_items[unIndex].Value;
                }
                return HResult.S_OK;
            }
        }

        public HResult GetGUID(Guid guidKey, out Guid pguidValue) => Get(guidKey, out pguidValue);
        public HResult SetGUID(Guid guidKey, Guid guidValue) => Set(guidKey, guidValue);
        public HResult GetUINT32(Guid guidKey, out int punValue) => Get(guidKey, out punValue);
        public HResult SetUINT32(Guid guidKey, int unValue) => Set(guidKey, unValue);
        public HResult GetUINT64(Guid guidKey, out long punValue) => Get(guidKey, out punValue);
        public HResult SetUINT64(Guid guidKey, long unValue) => Set(guidKey, unValue);
        public HResult GetUnknown(Guid guidKey, out object ppv) => Get(guidKey, out ppv);
        public HResult SetUnknown(Guid guidKey, object pUnknown) => Set(guidKey, pUnknown);

        /// <summary>
        /// Media Foundation first deletes every attribute in pDest, but this stub only adds or
        /// overwrites, so items already in pDest stay. pDest must also be this stub's Attributes
        /// class, or the cast throws.
        /// </summary>
        public HResult CopyAllItems(IMFAttributes pDest) {
            var value = new PropVariant();
            for (int i = 0; GetItemByIndex(i, out Guid key, value) == HResult.S_OK; i++) {
                ((Attributes)pDest).Set(key, value.Value);
            }
            return HResult.S_OK;
        }
    }

    internal class MediaTypeObject : Attributes, IMFMediaType {
        public HResult GetMajorType(out Guid pguidMajorType) => GetGUID(MFAttributesClsid.MF_MT_MAJOR_TYPE, out pguidMajorType);
    }

    /// <summary>Memory in a pinned array, so the pointer Lock gives stays valid.</summary>
    internal class MemoryBuffer : IMFMediaBuffer {
        private readonly byte[] m_data;
        private int m_length;

        public MemoryBuffer(int maxLength) {
            m_data = GC.AllocateArray<byte>(Math.Max(maxLength, 1), pinned: true);
        }

        public HResult Lock(out IntPtr ppbBuffer, out int pcbMaxLength, out int pcbCurrentLength) {
            ppbBuffer = Marshal.UnsafeAddrOfPinnedArrayElement(m_data, 0);
            pcbMaxLength = m_data.Length;
            pcbCurrentLength = m_length;
            return HResult.S_OK;
        }

        public HResult Unlock() => HResult.S_OK;

        public HResult SetCurrentLength(int cbCurrentLength) {
            if (cbCurrentLength > m_data.Length) {
                return HResult.E_INVALIDARG;
            }
            m_length = cbCurrentLength;
            return HResult.S_OK;
        }
    }

    internal class Sample : Attributes, IMFSample {
        private long m_time;
        private long m_duration;
        internal readonly List<IMFMediaBuffer> Buffers = new List<IMFMediaBuffer>();

        /// <summary>
        /// An unset time or duration reads as 0 with S_OK here. Media Foundation returns
        /// MF_E_NO_SAMPLE_TIMESTAMP or MF_E_NO_SAMPLE_DURATION instead.
        /// </summary>
        public HResult GetSampleTime(out long phnsSampleTime) { phnsSampleTime = m_time; return HResult.S_OK; }
        public HResult SetSampleTime(long hnsSampleTime) { m_time = hnsSampleTime; return HResult.S_OK; }
        public HResult GetSampleDuration(out long phnsSampleDuration) { phnsSampleDuration = m_duration; return HResult.S_OK; }
        public HResult SetSampleDuration(long hnsSampleDuration) { m_duration = hnsSampleDuration; return HResult.S_OK; }
        public HResult AddBuffer(IMFMediaBuffer pBuffer) { Buffers.Add(pBuffer); return HResult.S_OK; }
    }

    internal class MediaEvent : Attributes, IMFMediaEvent {
        private readonly MediaEventType m_type;
        private readonly HResult m_status;
        internal readonly object Value;

        public MediaEvent(MediaEventType type, HResult status, object value) {
            m_type = type;
            m_status = status;
            Value = value;
        }

        public HResult GetType(out MediaEventType pmet) { pmet = m_type; return HResult.S_OK; }
        public HResult GetStatus(out HResult phrStatus) { phrStatus = m_status; return HResult.S_OK; }
    }

    internal class AsyncResult : IMFAsyncResult {
        internal IMFMediaEvent Event;
    }

    /// <summary>
    /// Events are handed out in order; BeginGetEvent's callback is invoked on a pool thread once an
    /// event is there, and only one callback may wait at a time.
    /// </summary>
    internal class EventQueue : IMFMediaEventQueue {
        private readonly Queue<IMFMediaEvent> m_events = new Queue<IMFMediaEvent>();
        private IMFAsyncCallback m_callback;
        private bool m_shutdown;

        public HResult GetEvent(MFEventFlag dwFlags, out IMFMediaEvent ppEvent) {
            lock (m_events) {
                while (!m_shutdown && m_events.Count == 0 && dwFlags != MFEventFlag.NoWait) {
                    Monitor.Wait(m_events);
                }
                ppEvent = m_events.Count > 0 ? m_events.Dequeue() : null;
                return ppEvent != null ? HResult.S_OK : m_shutdown ? HResult.MF_E_SHUTDOWN : HResult.MF_E_NO_EVENTS_AVAILABLE;
            }
        }

        public HResult BeginGetEvent(IMFAsyncCallback pCallback, object o) {
            lock (m_events) {
                if (m_shutdown) {
                    return HResult.MF_E_SHUTDOWN;
                }
                if (m_callback != null) {
                    return HResult.MF_E_MULTIPLE_BEGIN;
                }
                m_callback = pCallback;
                Dispatch();
                return HResult.S_OK;
            }
        }

        private void Dispatch() {
            if (m_callback == null || m_events.Count == 0) {
                return;
            }
            var callback = m_callback;
            var result = new AsyncResult { Event = m_events.Dequeue() };
            m_callback = null;
            ThreadPool.QueueUserWorkItem(_ => {
                try {
                    callback.Invoke(result);
                } catch (Exception) {
                    // An exception leaving a callback becomes an HRESULT that the caller ignores.
                }
            });
        }

        public HResult EndGetEvent(IMFAsyncResult pResult, out IMFMediaEvent ppEvent) {
            ppEvent = (pResult as AsyncResult)?.Event;
            return ppEvent != null ? HResult.S_OK : HResult.E_INVALIDARG;
        }

        internal HResult Queue(IMFMediaEvent ev) {
            lock (m_events) {
                if (m_shutdown) {
                    return HResult.MF_E_SHUTDOWN;
                }
                m_events.Enqueue(ev);
                Monitor.PulseAll(m_events);
                Dispatch();
                return HResult.S_OK;
            }
        }

        /// <summary>
        /// guidExtendedType is dropped, so the queued event does not keep the extended type the way
        /// the real queue does.
        /// </summary>
        public HResult QueueEventParamVar(MediaEventType met, Guid guidExtendedType, HResult hrStatus, ConstPropVariant pvValue) =>
            Queue(new MediaEvent(met, hrStatus, pvValue?.Value));

        public HResult QueueEventParamUnk(MediaEventType met, Guid guidExtendedType, HResult hrStatus, object pUnk) =>
            Queue(new MediaEvent(met, hrStatus, pUnk));

        public HResult Shutdown() {
            lock (m_events) {
                m_shutdown = true;
                m_events.Clear();
                m_callback = null;
                Monitor.PulseAll(m_events);
                return HResult.S_OK;
            }
        }
    }

    internal class MediaTypeHandler : IMFMediaTypeHandler {
        private readonly IMFMediaType[] m_types;
        private IMFMediaType m_current;

        public MediaTypeHandler(IMFMediaType[] types) {
            m_types = types;
        }

        public HResult GetMediaTypeCount(out int pdwTypeCount) { pdwTypeCount = m_types.Length; return HResult.S_OK; }

        public HResult GetMediaTypeByIndex(int dwIndex, out IMFMediaType ppType) {
            ppType = dwIndex >= 0 && dwIndex < m_types.Length ? m_types[dwIndex] : null;
            return ppType != null ? HResult.S_OK : HResult.E_INVALIDARG;
        }

        public HResult SetCurrentMediaType(IMFMediaType pMediaType) { m_current = pMediaType; return HResult.S_OK; }

        public HResult GetCurrentMediaType(out IMFMediaType ppMediaType) {
            ppMediaType = m_current;
            return m_current != null ? HResult.S_OK : HResult.MF_E_ATTRIBUTENOTFOUND;
        }
    }

    internal class StreamDescriptor : Attributes, IMFStreamDescriptor {
        private readonly int m_id;
        private readonly MediaTypeHandler m_handler;

        public StreamDescriptor(int id, IMFMediaType[] types) {
            m_id = id;
            m_handler = new MediaTypeHandler(types);
        }

        public HResult GetStreamIdentifier(out int pdwStreamIdentifier) { pdwStreamIdentifier = m_id; return HResult.S_OK; }
        public HResult GetMediaTypeHandler(out IMFMediaTypeHandler ppMediaTypeHandler) { ppMediaTypeHandler = m_handler; return HResult.S_OK; }
    }

    /// <summary>Clones share the stream descriptors but keep their own selection.</summary>
    internal class PresentationDescriptor : Attributes, IMFPresentationDescriptor {
        private readonly IMFStreamDescriptor[] m_streams;
        private readonly bool[] m_selected;

        public PresentationDescriptor(IMFStreamDescriptor[] streams, bool[] selected) {
            m_streams = streams;
            m_selected = selected;
        }

        public HResult GetStreamDescriptorCount(out int pdwDescriptorCount) { pdwDescriptorCount = m_streams.Length; return HResult.S_OK; }

        public HResult GetStreamDescriptorByIndex(int dwIndex, out bool pfSelected, out IMFStreamDescriptor ppDescriptor) {
            if (dwIndex < 0 || dwIndex >= m_streams.Length) {
                pfSelected = false;
                ppDescriptor = null;
                return HResult.E_INVALIDARG;
            }
            pfSelected = m_selected[dwIndex];
            ppDescriptor = m_streams[dwIndex];
            return HResult.S_OK;
        }

        public HResult SelectStream(int dwDescriptorIndex) {
            if (dwDescriptorIndex < 0 || dwDescriptorIndex >= m_streams.Length) {
                return HResult.E_INVALIDARG;
            }
            m_selected[dwDescriptorIndex] = true;
            return HResult.S_OK;
        }

        public HResult Clone(out IMFPresentationDescriptor ppPresentationDescriptor) {
            var copy = new PresentationDescriptor(m_streams, (bool[])m_selected.Clone());
            CopyAllItems(copy);
            ppPresentationDescriptor = copy;
            return HResult.S_OK;
        }
    }

    /// <summary>Creates its object on the first ActivateObject and hands out that one afterwards.</summary>
    internal class Activate : Attributes, IMFActivate {
        private readonly Func<object> m_create;
        private object m_object;

        public Activate(Func<object> create) {
            m_create = create;
        }

        public HResult ActivateObject(Guid riid, out object ppv) {
            // riid is ignored and the object is handed out as created, with no interface query.
            // Media Foundation instead returns the requested interface, or E_NOINTERFACE if the
            // object lacks it.
            ppv = m_object ??= m_create();
            return HResult.S_OK;
        }
    }

    internal class TopologyNode : Attributes, IMFTopologyNode {
        private readonly MFTopologyType m_type;
        private object m_object;
        private IMFTopologyNode m_output;
        private int m_outputInput;

        public TopologyNode(MFTopologyType type) {
            m_type = type;
        }

        public HResult SetObject(object pObject) { m_object = pObject; return HResult.S_OK; }
        public HResult GetObject(out object ppObject) { ppObject = m_object; return HResult.S_OK; }
        public HResult GetNodeType(out MFTopologyType pType) { pType = m_type; return HResult.S_OK; }

        public HResult ConnectOutput(int dwOutputIndex, IMFTopologyNode pDownstreamNode, int dwInputIndexOnDownstreamNode) {
            // Only output index 0 is accepted. A transform or tee node therefore cannot have
            // several outputs here, as it can in Media Foundation.
            if (dwOutputIndex != 0 || m_type == MFTopologyType.OutputNode) {
                return HResult.E_INVALIDARG;
            }
            m_output = pDownstreamNode;
            m_outputInput = dwInputIndexOnDownstreamNode;
            return HResult.S_OK;
        }

        public HResult GetOutput(int dwOutputIndex, out IMFTopologyNode ppDownstreamNode, out int pdwInputIndexOnDownstreamNode) {
            ppDownstreamNode = dwOutputIndex == 0 ? m_output : null;
            pdwInputIndexOnDownstreamNode = m_outputInput;
            return ppDownstreamNode != null ? HResult.S_OK : HResult.E_INVALIDARG;
        }
    }

    internal class Topology : Attributes, IMFTopology {
        private readonly List<IMFTopologyNode> m_nodes = new List<IMFTopologyNode>();

        public HResult AddNode(IMFTopologyNode pNode) { m_nodes.Add(pNode); return HResult.S_OK; }
        public HResult GetNodeCount(out short pwNodes) { pwNodes = (short)m_nodes.Count; return HResult.S_OK; }

        public HResult GetNode(short wIndex, out IMFTopologyNode ppNode) {
            ppNode = wIndex >= 0 && wIndex < m_nodes.Count ? m_nodes[wIndex] : null;
            return ppNode != null ? HResult.S_OK : HResult.E_INVALIDARG;
        }
    }

    internal class Collection : IMFCollection {
        private readonly List<object> m_elements = new List<object>();

        public HResult AddElement(object pUnkElement) { m_elements.Add(pUnkElement); return HResult.S_OK; }
    }
}
