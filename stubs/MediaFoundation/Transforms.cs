/*
 * Stand-in for the Media Foundation transforms that MFTEnumEx finds on Windows: a video processor
 * that really converts ARGB32/RGB32 frames to NV12 and scales them to the output frame size, and
 * an H.264 "hardware encoder". The encoder is a device, so it is a plain stand-in: it passes the
 * NV12 frames on, and the sink writer (SinkWriter.cs) encodes them with ffmpeg.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MediaFoundation.Transform;

namespace MediaFoundation {
    internal abstract class Transforms : IMFTransform {
        private class Registration {
            public Guid Category;
            public Guid[] Inputs;
            public Guid[] Outputs;
            public bool Hardware;
            public Func<IMFTransform> Create;
        }

        private static readonly Registration[] s_registered = {
            new Registration {
                Category = MFTransformCategory.MFT_CATEGORY_VIDEO_PROCESSOR,
                Inputs = new[] { MFMediaType.ARGB32, MFMediaType.RGB32 },
                Outputs = new[] { MFMediaType.NV12 },
                Create = () => new VideoProcessor(),
            },
            new Registration {
                Category = MFTransformCategory.MFT_CATEGORY_VIDEO_ENCODER,
                Inputs = new[] { MFMediaType.NV12 },
                Outputs = new[] { MFMediaType.H264 },
                Hardware = true,
                Create = () => new H264Encoder(),
            },
        };

        /// <summary>No flags means synchronous software transforms; Hardware asks for devices.</summary>
        public static HResult Enum(Guid category, MFT_EnumFlag flags, MFTRegisterTypeInfo input, MFTRegisterTypeInfo output, out IMFActivate[] activates, out int count) {
            bool software = flags == MFT_EnumFlag.None || flags.HasFlag(MFT_EnumFlag.SyncMFT);
            activates = s_registered
                .Where(r => r.Category == category && (r.Hardware ? flags.HasFlag(MFT_EnumFlag.Hardware) : software))
                .Where(r => input == null || r.Inputs.Contains(input.guidSubtype))
                .Where(r => output == null || r.Outputs.Contains(output.guidSubtype))
                .Select(r => (IMFActivate)new Activate(r.Create))
                .ToArray();
            count = activates.Length;
            return HResult.S_OK;
        }

        private readonly IMFAttributes m_attributes = new Attributes();
        protected IMFMediaType m_inputType;
        protected IMFMediaType m_outputType;
        private readonly Queue<IMFSample> m_pending = new Queue<IMFSample>();

        protected abstract bool Accepts(IMFMediaType type, bool input);
        protected abstract IMFSample Process(IMFSample input);

        public HResult GetAttributes(out IMFAttributes pAttributes) { pAttributes = m_attributes; return HResult.S_OK; }
        public HResult ProcessMessage(MFTMessageType eMessage, IntPtr ulParam) => HResult.S_OK;

        public HResult SetInputType(int dwInputStreamID, IMFMediaType pType, MFTSetTypeFlags dwFlags) {
            if (!Accepts(pType, true)) {
                return HResult.MF_E_INVALIDMEDIATYPE;
            }
            m_inputType = pType;
            return HResult.S_OK;
        }

        public HResult SetOutputType(int dwOutputStreamID, IMFMediaType pType, MFTSetTypeFlags dwFlags) {
            if (!Accepts(pType, false)) {
                return HResult.MF_E_INVALIDMEDIATYPE;
            }
            m_outputType = pType;
            return HResult.S_OK;
        }

        public HResult ProcessInput(int dwInputStreamID, IMFSample pSample, int dwFlags) {
            if (m_inputType == null || m_outputType == null) {
                return HResult.MF_E_TRANSFORM_TYPE_NOT_SET;
            }
            m_pending.Enqueue(pSample);
            return HResult.S_OK;
        }

        public HResult ProcessOutput(int dwFlags, int cOutputBufferCount, MFTOutputDataBuffer[] pOutputSamples, out int pdwStatus) {
            pdwStatus = 0;
            if (m_pending.Count == 0) {
                return HResult.MF_E_TRANSFORM_NEED_MORE_INPUT;
            }
            pOutputSamples[0].pSample = Process(m_pending.Dequeue());
            return HResult.S_OK;
        }

        protected static Guid Subtype(IMFMediaType type) {
            type.GetGUID(MFAttributesClsid.MF_MT_SUBTYPE, out Guid subtype);
            return subtype;
        }
    }

    internal class VideoProcessor : Transforms {
        protected override bool Accepts(IMFMediaType type, bool input) =>
            input ? Subtype(type) == MFMediaType.ARGB32 || Subtype(type) == MFMediaType.RGB32 : Subtype(type) == MFMediaType.NV12;

        /// <summary>Nearest-neighbour scaling, BT.601 studio-range colours, chroma from each 2x2 block's top-left pixel.</summary>
        protected override unsafe IMFSample Process(IMFSample input) {
            MFExtern.MFGetAttributeSize(m_inputType, MFAttributesClsid.MF_MT_FRAME_SIZE, out int inWidth, out int inHeight);
            MFExtern.MFGetAttributeSize(m_outputType, MFAttributesClsid.MF_MT_FRAME_SIZE, out int width, out int height);
            int size = width * height * 3 / 2;
            MFExtern.MFCreateMemoryBuffer(size, out IMFMediaBuffer outBuffer);
            var inBuffer = ((Sample)input).Buffers[0];
            inBuffer.Lock(out IntPtr src, out _, out int inLength);
            outBuffer.Lock(out IntPtr dst, out _, out _);
            if (inLength >= inWidth * inHeight * 4) {
                byte* s = (byte*)src, luma = (byte*)dst, chroma = luma + width * height;
                for (int y = 0; y < height; y++) {
                    byte* row = s + (long)(y * inHeight / height) * inWidth * 4;
                    for (int x = 0; x < width; x++) {
                        byte* p = row + (x * inWidth / width) * 4;
                        int b = p[0], g = p[1], r = p[2];
                        luma[y * width + x] = (byte)(((66 * r + 129 * g + 25 * b + 128) >> 8) + 16);
                        if ((x & 1) == 0 && (y & 1) == 0) {
                            byte* uv = chroma + (y / 2) * width + x;
                            uv[0] = (byte)(((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128);
                            uv[1] = (byte)(((112 * r - 94 * g - 18 * b + 128) >> 8) + 128);
                        }
                    }
                }
            }
            inBuffer.Unlock();
            outBuffer.Unlock();
            outBuffer.SetCurrentLength(size);
            MFExtern.MFCreateSample(out IMFSample output);
            output.AddBuffer(outBuffer);
            input.GetSampleTime(out long time);
            input.GetSampleDuration(out long duration);
            output.SetSampleTime(time);
            output.SetSampleDuration(duration);
            return output;
        }
    }

    internal class H264Encoder : Transforms {
        protected override bool Accepts(IMFMediaType type, bool input) => Subtype(type) == (input ? MFMediaType.NV12 : MFMediaType.H264);

        protected override IMFSample Process(IMFSample input) => input;
    }
}
