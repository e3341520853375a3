/*
 * Lets several sink writers record the same samples at once. For each media type given, a sample
 * grabber sink activate is created with its own callback and placed in an output topology node.
 * Each sample the grabber delivers is passed, under a lock on the writer list, to every registered
 * writer that has a sink type of that kind, on that writer's stream id. Writers may be added or
 * removed while samples flow, and Dispose disposes every writer still in the list.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;

using MediaFoundation;

namespace ALVIREL.MIDETEC.CrsVideo.Internal.wmf
{
    /// <summary>
    /// Sample grabber sink that keeps a collection of MediaSinkWriters, each
    /// wrapping an IMFSinkWriter, and forwards every grabbed sample to them.
    /// 
    /// This is used when you want to create multiple files at the same time
    /// with the same source frames.
    /// </summary>
    public class MediaSinkGrabber : System.IDisposable, ITopologyNode
    {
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
        /// Either type may be null, and then that kind gets no grabber, activate or node, so its
        /// node property stays null.
        /// </summary>
        public MediaSinkGrabber(MediaType videoType, MediaType audioType)
        {
            m_writers = new List<MediaSinkWriter>();

            if (videoType != null)
            {
                m_videoType    = new MediaType(videoType.Type);
                m_videoGrabber = new MediaSinkGrabberCallback();
                m_videoGrabber.AsyncCallBackSample += OnVideoSample;
                m_videoGrabber.AsyncCallBackError  += OnGrabberError;
                COM.Check(MFExtern.MFCreateSampleGrabberSinkActivate(m_videoType.Type, m_videoGrabber, out m_activateVideo));
                // The value 1 makes the grabber take samples without waiting for the presentation
                // clock, so they arrive as fast as the pipeline produces them.
                COM.Check(m_activateVideo.SetUINT32(MFAttributesClsid.MF_SAMPLEGRABBERSINK_IGNORE_CLOCK, 1));

                // Set up output node
                COM.Check(MFExtern.MFCreateTopologyNode(MFTopologyType.OutputNode, out m_videoNode));
                // The node holds the activate object instead of a sink, so the grabber sink itself
                // is created only when the topology is resolved.
                COM.Check(m_videoNode.SetObject(m_activateVideo));                
            }

            if (audioType != null)
            {
                m_audioType    = new MediaType(audioType.Type);
                m_audioGrabber = new MediaSinkGrabberCallback();
                m_audioGrabber.AsyncCallBackSample += OnAudioSample;
                m_audioGrabber.AsyncCallBackError  += OnGrabberError;
                COM.Check(MFExtern.MFCreateSampleGrabberSinkActivate(audioType.Type, m_audioGrabber, out m_activateAudio));
                COM.Check(m_activateAudio.SetUINT32(MFAttributesClsid.MF_SAMPLEGRABBERSINK_IGNORE_CLOCK, 1));

                // Set up output node
                COM.Check(MFExtern.MFCreateTopologyNode(MFTopologyType.OutputNode, out m_audioNode));
                COM.Check(m_audioNode.SetObject(m_activateAudio));
            }


           
        }

        /// <summary>
        /// Errors from either grabber are only written to debug output and are not passed on to the
        /// caller.
        /// </summary>
        private void OnGrabberError(object obj, string errMsg, Exception ex)
        {
            Debug.WriteLine(errMsg);
        }

        /// <summary>
        /// Runs on the grabber's callback thread; m_writers is locked, so Add and Remove wait for
        /// the sample to reach every writer.
        /// </summary>
        private void OnAudioSample(object obj, IMFSample sample)
        {
            lock (m_writers)
            foreach (MediaSinkWriter writer in m_writers)
            {
                if (writer.SinkAudioType != null)
                {
                    writer.SinkWriter.WriteSample(writer.AudioStreamId, sample);
                }
            }
        }

        /// <summary>
        /// The same sample object goes to every writer with a video sink type, on that writer's
        /// video stream id. Writers without one are skipped.
        /// </summary>
        private void OnVideoSample(object obj, IMFSample sample)
        {
            lock (m_writers)
            foreach (MediaSinkWriter writer in m_writers)
            {
                if (writer.SinkVideoType != null)
                {
                   writer.SinkWriter.WriteSample(writer.VideoStreamId, sample);
                }
            }
        }

        /// <summary>
        /// Writers are disposed under the lock and the list is emptied, then the nodes and
        /// activates are released and the type wrappers are disposed.
        /// </summary>
        public void Dispose()
        {
            lock (m_writers)
            foreach (MediaSinkWriter writer in m_writers)
            {
                writer?.Dispose();
            }

            m_writers.Clear();

            COM.Release(ref m_audioNode);
            COM.Release(ref m_videoNode);
            COM.Release(ref m_activateAudio);
            COM.Release(ref m_activateVideo);

            m_videoType?.Dispose();
            m_videoType = null;

            m_audioType?.Dispose();
            m_audioType = null;
        }

        public void Add(MediaSinkWriter writer)
        {
            // The lock is needed because the sample callbacks enumerate this list, and changing a
            // List during a foreach throws InvalidOperationException.
            lock (m_writers)
            m_writers.Add(writer);
        }

        public void Remove(MediaSinkWriter writer)
        {
            lock (m_writers)
            m_writers.Remove(writer);
        }

        private MediaType m_audioType;
        private MediaType m_videoType;

        private MediaSinkGrabberCallback m_videoGrabber;
        private MediaSinkGrabberCallback m_audioGrabber;

        private IMFActivate m_activateVideo;
        private IMFActivate m_activateAudio;

        private IMFTopologyNode m_videoNode;
        private IMFTopologyNode m_audioNode;

        private List<MediaSinkWriter> m_writers;
    }
}
