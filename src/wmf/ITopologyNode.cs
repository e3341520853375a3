/*
 * Exposes Media Foundation topology nodes with their input and output types. VideoDSP implements
 * it and returns null for every audio member.
 */
using MediaFoundation;
using ALVIREL.MIDETEC.CrsVideo.Internal.wmf;

namespace ALVIREL.MIDETEC.CrsVideo.Internal.wmf {
    public interface ITopologyNode {
        MediaType InputVideoType { get; }
        MediaType InputAudioType { get; }
        MediaType OutputVideoType { get; }
        MediaType OutputAudioType { get; }
        IMFTopologyNode VideoNode { get; }
        IMFTopologyNode AudioNode { get; }
    }
}
