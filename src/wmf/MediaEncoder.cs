/*
 * Finds and configures a Media Foundation encoder transform for one input/output type pair and
 * exposes it as a topology transform node. The constructor enumerates encoders matching the pair's
 * major types and subtypes, activates the first match and negotiates the input and output types.
 * It then stores the node in the video or audio slot according to the input type, leaving the
 * other slot null. SetD3DManager can afterwards hand the encoder a DXGI device manager.
 */
using System;
using System.Text;

using MediaFoundation;
using MediaFoundation.Transform;

namespace ALVIREL.MIDETEC.CrsVideo.Internal.wmf
{
    public class MediaEncoder : IDisposable, ITopologyNode
    {
        public MediaType InputVideoType => m_inputVideoType;
        public MediaType InputAudioType => m_inputAudioType;

        public MediaType OutputVideoType => m_outputVideoType;
        public MediaType OutputAudioType => m_outputAudioType;

        public IMFTopologyNode VideoNode => m_videoNode;
        public IMFTopologyNode AudioNode => m_audioNode;


        public MediaEncoder(MediaType inputType, MediaType outputType, MFT_EnumFlag flags = MFT_EnumFlag.None)
        {
            if (inputType.IsVideo())
            {
                m_inputVideoType = inputType;
                m_outputVideoType = outputType;
            }
            else
            {
                m_inputAudioType = inputType;
                m_outputAudioType = outputType;
            }

            // The category follows the output type while the stored slot follows the input type; a
            // video input encoded to video fills the video fields and searches
            // MFT_CATEGORY_VIDEO_ENCODER.
            Guid category =
                outputType.IsVideo() ?
                MFTransformCategory.MFT_CATEGORY_VIDEO_ENCODER :
                MFTransformCategory.MFT_CATEGORY_AUDIO_ENCODER;

            MFTRegisterTypeInfo inputTypeInfo = new MFTRegisterTypeInfo();
            inputTypeInfo.guidMajorType = inputType.MajorType();
            inputTypeInfo.guidSubtype = inputType.Subtype();

            MFTRegisterTypeInfo outputTypeInfo = new MFTRegisterTypeInfo();
            outputTypeInfo.guidMajorType = outputType.MajorType();
            outputTypeInfo.guidSubtype = outputType.Subtype();

            IMFActivate[] activators = null;
            try
            {
                // flags is passed through unchanged; of the returned activators only the first is
                // used.
                COM.Check(MFExtern.MFTEnumEx(
                  category,
                  flags,
                  inputTypeInfo,
                  outputTypeInfo,
                  out activators,
                  out int count
                  ));

                // No match throws; the catch below disposes and rethrows it.
                if (count == 0)
                {
                    throw new Exception("No encoder found");
                }

                COM.Check(activators[0].ActivateObject<IMFTransform>(out m_encoder));

                // MF_TRANSFORM_ASYNC_UNLOCK must be set before an asynchronous MFT accepts calls;
                // a transform whose GetAttributes does not return S_OK skips it.
                if (m_encoder.GetAttributes(out m_attributes) == HResult.S_OK)
                {
                    COM.Check(m_attributes.SetUINT32(
                      MFAttributesClsid.MF_TRANSFORM_ASYNC_UNLOCK, 1));
                }

                HResult hr = m_encoder.SetInputType(0, inputType.Type, MFTSetTypeFlags.None);
                if (hr == HResult.MF_E_TRANSFORM_TYPE_NOT_SET)
                {
                    // Encoder needs output type set first                
                    COM.Check(m_encoder.SetOutputType(0, outputType.Type, MFTSetTypeFlags.None));
                    COM.Check(m_encoder.SetInputType(0, inputType.Type, MFTSetTypeFlags.None));
                }
                else if (hr == HResult.S_OK)
                {
                    // Input was accepted directly, so the output type is set second.
                    COM.Check(m_encoder.SetOutputType(0, outputType.Type, MFTSetTypeFlags.None));
                }
                else
                {
                    // Any other result is handed to COM.Check as a failure.
                    COM.Check(hr);
                }

                COM.Check(MFExtern.MFCreateTopologyNode(MFTopologyType.TransformNode, out IMFTopologyNode node));
                COM.Check(node.SetObject(m_encoder));

                if (inputType.IsVideo())
                {
                    m_videoNode = node;
                }
                else
                {
                    m_audioNode = node;
                }

            }
            catch
            {
                // The caller gets no object to dispose, so what was made is released here.
                Dispose();
                throw;
            }
            finally
            {
                // Activators are released on success and failure alike; the activated encoder is
                // held separately in m_encoder.
                for (int i = 0; activators != null && i < activators.Length; ++i)
                {
                    COM.Release(ref activators[i]);
                }
            }
        }

        /// <summary>
        /// Releases the nodes before the encoder; only one of the two node slots is ever set.
        /// </summary>
        public void Dispose()
        {
            COM.Release(ref m_audioNode);
            COM.Release(ref m_videoNode);
            COM.Release(ref m_attributes);
            COM.Release(ref m_encoder);
        }

        public void SetD3DManager(SharpDX.MediaFoundation.DXGIDeviceManager dxgiDeviceManager)
        {
            // Passes the manager's native COM pointer through ProcessMessage, so the encoder
            // receives the object underlying the SharpDX wrapper.
            COM.Check(m_encoder.ProcessMessage(MFTMessageType.SetD3DManager, dxgiDeviceManager.NativePointer));
        }

        IMFTransform m_encoder = null;
        IMFAttributes m_attributes = null;
        MediaType m_inputVideoType = null;
        MediaType m_inputAudioType = null;
        MediaType m_outputVideoType = null;
        MediaType m_outputAudioType = null;

        IMFTopologyNode m_videoNode = null;
        IMFTopologyNode m_audioNode = null;
    }
}
