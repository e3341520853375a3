/*
 * Builds one Media Foundation topology from nodes that each expose an optional video and audio
 * topology node. Callers add nodes, connect them stream by stream, and then pass the topology to a
 * media session. Each added node is also written to debug output as a short text that names its
 * role and media types.
 */
using System;
using System.Diagnostics;
using MediaFoundation;

namespace ALVIREL.MIDETEC.CrsVideo.Internal.wmf
{
    public class MediaSessionTopology : System.IDisposable {
        public MediaSessionTopology()
        {
            COM.Check(MFExtern.MFCreateTopology(out m_topology));
        }

        public void Dispose()
        {
            COM.Release(ref m_topology);
        }

        /// <summary>
        /// A null node is ignored, and its video and audio nodes are added on their own, so a node
        /// with only one kind of stream adds just one topology node.
        /// </summary>
        public void Add(ITopologyNode node)
        {
            if (node == null)
                return;

            if (node.VideoNode != null)
            {
                COM.Check(m_topology.AddNode(node.VideoNode));
            }

            if (node.AudioNode != null)
            {
                COM.Check(m_topology.AddNode(node.AudioNode));
            }

            Debug.Write(describe(node));
        }

        /// <summary>
        /// Output 0 of each from-node stream is connected to input 0 of the to-node stream of the
        /// same kind. A kind that either side lacks is skipped, so video is never joined to audio.
        /// </summary>
        public void Connect(ITopologyNode fromNode, ITopologyNode toNode)
        {
            if (fromNode?.VideoNode != null && toNode.VideoNode != null)
            {
                COM.Check(fromNode.VideoNode.ConnectOutput(0, toNode.VideoNode, 0));
            }

            if (fromNode.AudioNode != null && toNode.AudioNode != null)
            {
                COM.Check(fromNode.AudioNode.ConnectOutput(0, toNode.AudioNode, 0));
            }
        }

        public void SetTopology(IMFMediaSession mediaSession)
        {
            COM.Check(mediaSession.SetTopology(MFSessionSetTopologyFlags.None, m_topology));
        }

        /// <summary>
        /// The role comes from which types are present. Input only gives "sink", output only gives
        /// "source", and both or neither give "transform". For example, a node with just an input
        /// video type yields "sink\n\t" followed by that type.
        /// </summary>
        private string describe(ITopologyNode node)
        {
            if (node == null)
                return null;

            string s = "";
            bool hasInput = node.InputVideoType != null || node.InputAudioType != null;
            bool hasOutput = node.OutputVideoType != null || node.OutputAudioType != null;
            bool inAndOutCombined = hasInput && hasOutput;

            if (hasInput && !hasOutput)
            {
                s += "sink\n";
            }
            else if (!hasInput && hasOutput)
            {
                s += "source\n";
            }
            else
            {
                s += "transform\n";
            }

            if (node.InputVideoType != null)
            {
                // The "from " and "to " prefixes appear only when a node has both input and output
                // types.
                s += string.Format("\t{0}{1}\n", (inAndOutCombined ? "from " : ""), node.InputVideoType);
            }

            if (node.InputAudioType != null)
            {
                s += string.Format("\t{0}{1}\n", (inAndOutCombined ? "from " : ""), node.InputAudioType);
            }

            if (node.OutputVideoType != null)
            {
                s += string.Format("\t{0}{1}\n", (inAndOutCombined ? "to " : ""), node.OutputVideoType);
            }

            if (node.OutputAudioType != null)
            {
                s += string.Format("\t{0}{1}\n", (inAndOutCombined ? "to " : ""), node.OutputAudioType);
            }

            return s;
        }

        private IMFTopology m_topology;
    }
}
