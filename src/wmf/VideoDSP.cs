/*
 * Creates a Media Foundation video processor transform that converts between two given video
 * types, and wraps it in a transform topology node. The constructor finds a matching processor,
 * sets its stream 0 input and output types, and builds the node, while the audio members of
 * ITopologyNode return null. Dispose releases the node, the attributes and the transform; the two
 * MediaType objects stay with the caller.
 */
using System;
using System.Runtime.InteropServices;
using MediaFoundation;
using MediaFoundation.Misc;
using MediaFoundation.Transform;
using SharpDX.MediaFoundation;

namespace ALVIREL.MIDETEC.CrsVideo.Internal.wmf {
    public class VideoDSP : IDisposable, ITopologyNode {

        IMFTransform  m_dsp;
        IMFAttributes m_attributes;
        MediaType     m_inputVideoType;
        MediaType     m_outputVideoType;
        IMFTopologyNode m_videoNode;

        public MediaType InputVideoType {
            get { return m_inputVideoType; }
        }

        public MediaType InputAudioType {
            get { return null; }
        }

        public MediaType OutputVideoType {
            get { return m_outputVideoType; }
        }

        public MediaType OutputAudioType {
            get { return null; }
        }

        public IMFTopologyNode VideoNode {
            get { return m_videoNode; }
        }

        public IMFTopologyNode AudioNode {
            get { return null; }
        }

        public VideoDSP(MediaType inputType, MediaType outputType, MFT_EnumFlag flags = MFT_EnumFlag.None) {
            // Both types are stored by reference; this class neither copies nor disposes them.
            m_inputVideoType = inputType;
            m_outputVideoType = outputType;

            Guid category = MFTransformCategory.MFT_CATEGORY_VIDEO_PROCESSOR;

            var inputInfo = new MFTRegisterTypeInfo();
            inputInfo.guidMajorType = inputType.MajorType();
            inputInfo.guidSubtype = inputType.Subtype();

            var outputInfo = new MFTRegisterTypeInfo();
            outputInfo.guidMajorType = outputType.MajorType();
            outputInfo.guidSubtype = outputType.Subtype();

            IMFActivate[] activateArr = null;
            try {
                // Only major type and subtype take part in this search; the full types are applied
                // later by SetInputType and SetOutputType.
                COM.Check(MFExtern.MFTEnumEx(category, flags, inputInfo, outputInfo, out activateArr, out int count));
                if(count == 0) {
                    throw new Exception("No video dsp found");
                }

                // The first match in enumeration order is used.
                COM.Check(activateArr[0].ActivateObject(out m_dsp));
                COM.Check(m_dsp.GetAttributes(out m_attributes));
                COM.Check(m_dsp.SetInputType(0, inputType.Type, MFTSetTypeFlags.None));
                COM.Check(m_dsp.SetOutputType(0, outputType.Type, MFTSetTypeFlags.None));
     
                COM.Check(MFExtern.MFCreateTopologyNode(MFTopologyType.TransformNode, out m_videoNode));
                COM.Check(m_videoNode.SetObject(m_dsp));
            }
            catch {
                // The caller gets no object to dispose, so what was made is released here.
                Dispose();
                throw;
            }
            finally {
                // Runs on both success and failure. The activated transform is already held in
                // m_dsp, so the activation objects are no longer needed.
                for (int i = 0; activateArr != null && i < activateArr.Length; ++i) {
                    COM.Release(ref activateArr[i]);
                }
            }
        }

        public void Dispose() {
            COM.Release(ref m_videoNode);
            COM.Release(ref m_attributes);
            COM.Release(ref m_dsp);
        }


        /// <summary>
        /// Casts the transform to IMFVideoProcessorControl; a processor without that interface
        /// throws InvalidCastException.
        /// </summary>
        public void SetConstrictionSize(int cx, int cy) {
            var vpc = (IMFVideoProcessorControl)m_dsp;
            vpc.SetConstrictionSize(new MFSize(cx, cy));
        }

        public void SetD3DManager(DXGIDeviceManager dxgiDeviceManager) {
            // Passes the SharpDX manager's native pointer to the transform so it can work with
            // Direct3D surfaces.
            COM.Check(m_dsp.ProcessMessage(MFTMessageType.SetD3DManager, dxgiDeviceManager.NativePointer));
        }
    }
}
