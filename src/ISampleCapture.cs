/*
 * Contract for a disposable sample source: GetMediaType gives its format and OnSample delivers
 * IMFSample objects to subscribers.
 */
using System;
using MediaFoundation;
using ALVIREL.MIDETEC.CrsVideo.Internal.wmf;

namespace ALVIREL.MIDETEC.CrsVideo.Internal {
    public interface ISampleCapture : IDisposable {
        MediaType GetMediaType();

        event SampleHandler OnSample;
        public delegate void SampleHandler(IMFSample sample);
    }
}
