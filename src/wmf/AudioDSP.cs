/*
 * Wraps an audio transform, created from a fixed COM class ID, in a topology transform node with
 * the given input and output types set on stream 0. Only the audio properties are filled; the
 * video ones always return null. Dispose releases the node before the transform.
 */
using System;

using MediaFoundation;
using MediaFoundation.Transform;

namespace ALVIREL.MIDETEC.CrsVideo.Internal.wmf
{
    public class AudioDSP : IDisposable, ITopologyNode
    {
        public MediaType InputVideoType => null;
        public MediaType InputAudioType => m_inputAudioType;

        public MediaType OutputVideoType => null;
        public MediaType OutputAudioType => m_outputAudioType;

        public IMFTopologyNode VideoNode => null;
        public IMFTopologyNode AudioNode => m_audioNode;


        public AudioDSP(MediaType inputType, MediaType outputType)
        {
            m_inputAudioType = inputType;
            m_outputAudioType = outputType;

            // Creates the COM object from the class ID type; the cast throws if the object does
            // not implement IMFTransform.
            m_dsp = (IMFTransform)Activator.CreateInstance(
                Type.GetTypeFromCLSID(new Guid("f447b69e-1884-4a7e-8055-346f74d6edb3")));

            try
            {
                // Input type is set before output type; a failure of either goes through COM.Check
                // into the catch below.
                COM.Check(m_dsp.SetInputType(0, inputType.Type, MFTSetTypeFlags.None));
                COM.Check(m_dsp.SetOutputType(0, outputType.Type, MFTSetTypeFlags.None));

                COM.Check(MFExtern.MFCreateTopologyNode(MFTopologyType.TransformNode, out m_audioNode));
                COM.Check(m_audioNode.SetObject(m_dsp));
            }
            catch
            {
                // The caller gets no object to dispose, so what was made is released here.
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            COM.Release(ref m_audioNode);
            COM.Release(ref m_attributes);
            COM.Release(ref m_dsp);
        }

        IMFTransform m_dsp = null;
        IMFAttributes m_attributes = null;
        MediaType m_inputAudioType = null;
        MediaType m_outputAudioType = null;

        IMFTopologyNode m_audioNode = null;

    }

}
