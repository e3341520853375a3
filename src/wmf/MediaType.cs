/*
 * Wraps a Media Foundation IMFMediaType so the rest of the code can build, copy, query and print
 * media formats. Static factories create a fresh type and set the attributes for float, PCM or AAC
 * audio and ARGB32, NV12 or H.264 video; constructors either start empty or copy every attribute
 * from another type. Getters read single attributes and pass each HRESULT to COM.Check, and
 * ToString combines those getters with a generic attribute enumerator to give a one-line
 * description. Each instance owns one IMFMediaType, released by Dispose, and the factories and
 * CopyAs return new instances that the caller must dispose.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using MediaFoundation;
using MediaFoundation.Misc;
using MediaFoundation.Transform;
using ALVIREL.MIDETEC.CrsVideo.Internal;

namespace ALVIREL.MIDETEC.CrsVideo.Internal.wmf {

    public class MediaType : IDisposable {
        /// <summary>
        /// The wrapped media type, created in every constructor and handed to COM.Release by
        /// Dispose.
        /// </summary>
        IMFMediaType m_mediaType;
        /// <summary>
        /// Returns the wrapped object itself rather than a copy, so attributes set through it
        /// change this instance, and it stays owned by this instance.
        /// </summary>
        public IMFMediaType Type {
            get { return m_mediaType; }
        }

        /// <summary>
        /// Float audio type; block alignment and byte rate are derived, so defaults give 8 bytes
        /// per frame and 384000 bytes per second.
        /// </summary>
        public static MediaType IEEE(uint bitsPerSample = 32, uint sampleRate = 48000, uint channels = 2) {
            var mt = new MediaType();
            mt.Type.SetGUID(MFAttributesClsid.MF_MT_MAJOR_TYPE, MFMediaType.Audio);
            mt.Type.SetGUID(MFAttributesClsid.MF_MT_SUBTYPE, MFMediaType.Float);
            mt.Type.SetUINT32(MFAttributesClsid.MF_MT_AUDIO_BITS_PER_SAMPLE, bitsPerSample);
            mt.Type.SetUINT32(MFAttributesClsid.MF_MT_AUDIO_SAMPLES_PER_SECOND, sampleRate);
            mt.Type.SetUINT32(MFAttributesClsid.MF_MT_AUDIO_NUM_CHANNELS, channels);
            mt.Type.SetUINT32(MFAttributesClsid.MF_MT_ALL_SAMPLES_INDEPENDENT, 1);
            var alignment = (channels * bitsPerSample) / 8;
            var byteRate = sampleRate * alignment;
            mt.Type.SetUINT32(MFAttributesClsid.MF_MT_AUDIO_BLOCK_ALIGNMENT, alignment);
            mt.Type.SetUINT32(MFAttributesClsid.MF_MT_AUDIO_AVG_BYTES_PER_SECOND, byteRate);
            return mt;
        }

        public static MediaType PCM(uint bitsPerSample = 16, uint sampleRate = 48000, uint channels = 2)
        {
            var mt = new MediaType();
            mt.Type.SetGUID(MFAttributesClsid.MF_MT_MAJOR_TYPE, MFMediaType.Audio);
            mt.Type.SetGUID(MFAttributesClsid.MF_MT_SUBTYPE, MFMediaType.PCM);
            mt.Type.SetUINT32(MFAttributesClsid.MF_MT_AUDIO_BITS_PER_SAMPLE, bitsPerSample);
            mt.Type.SetUINT32(MFAttributesClsid.MF_MT_AUDIO_SAMPLES_PER_SECOND, sampleRate);
            mt.Type.SetUINT32(MFAttributesClsid.MF_MT_AUDIO_NUM_CHANNELS, channels);
            mt.Type.SetUINT32(MFAttributesClsid.MF_MT_ALL_SAMPLES_INDEPENDENT, 1);
            // Same derivation as IEEE, with integer division: the defaults give (2 * 16) / 8 = 4
            // bytes per frame and 48000 * 4 = 192000 bytes per second, while 1 channel of 12 bits
            // would give 12 / 8 = 1.
            var alignment = (channels * bitsPerSample) / 8;
            var byteRate = sampleRate * alignment;
            mt.Type.SetUINT32(MFAttributesClsid.MF_MT_AUDIO_BLOCK_ALIGNMENT, alignment);
            mt.Type.SetUINT32(MFAttributesClsid.MF_MT_AUDIO_AVG_BYTES_PER_SECOND, byteRate);
            return mt;
        }

        /// <summary>
        /// Unlike the PCM and float factories, this sets no block alignment and no
        /// all-samples-independent flag; byteRate is stored as given, so the default 24000 bytes
        /// per second is 192000 bits per second.
        /// </summary>
        public static MediaType AAC(uint bitsPerSample = 16, uint sampleRate = 48000, uint channels = 2, uint byteRate = 24000)
        {
            var mt = new MediaType();
            mt.Type.SetGUID(MFAttributesClsid.MF_MT_MAJOR_TYPE, MFMediaType.Audio);
            mt.Type.SetGUID(MFAttributesClsid.MF_MT_SUBTYPE, MFMediaType.AAC);
            mt.Type.SetUINT32(MFAttributesClsid.MF_MT_AUDIO_BITS_PER_SAMPLE, bitsPerSample);
            mt.Type.SetUINT32(MFAttributesClsid.MF_MT_AUDIO_SAMPLES_PER_SECOND, sampleRate);
            mt.Type.SetUINT32(MFAttributesClsid.MF_MT_AUDIO_NUM_CHANNELS, channels);
            mt.Type.SetUINT32(MFAttributesClsid.MF_MT_AUDIO_AVG_BYTES_PER_SECOND, byteRate);
            return mt;
        }

        public static MediaType ARGB32(uint cx, uint cy, uint framerate)
        {
            var mt = new MediaType();
            mt.Type.SetGUID(MFAttributesClsid.MF_MT_MAJOR_TYPE, MFMediaType.Video);
            mt.Type.SetGUID(MFAttributesClsid.MF_MT_SUBTYPE, MFMediaType.ARGB32);
            mt.Type.SetSize(MFAttributesClsid.MF_MT_FRAME_SIZE, cx, cy);
            mt.Type.SetRatio(MFAttributesClsid.MF_MT_FRAME_RATE, framerate, 1);
            // Bitrate for uncompressed 4-byte pixels in bits per second, computed in uint:
            // 1920x1080 at 30 fps gives 4 * 1920 * 1080 * 30 * 8 = 1,990,656,000, and 60 fps
            // doubles that to 3,981,312,000, close to the uint maximum of 4,294,967,295.
            mt.Type.SetUINT32(MFAttributesClsid.MF_MT_AVG_BITRATE, 4 * cx * cy * framerate * 8);
            mt.Type.SetRatio(MFAttributesClsid.MF_MT_PIXEL_ASPECT_RATIO, 1, 1);
            mt.Type.SetUINT32(MFAttributesClsid.MF_MT_INTERLACE_MODE, 2);
            mt.Type.SetUINT32(MFAttributesClsid.MF_MT_ALL_SAMPLES_INDEPENDENT, 1);
            return mt;
        }

        public static MediaType NV12(uint cx, uint cy, uint framerate)
        {
            var mt = new MediaType();
            mt.Type.SetGUID(MFAttributesClsid.MF_MT_MAJOR_TYPE, MFMediaType.Video);
            mt.Type.SetGUID(MFAttributesClsid.MF_MT_SUBTYPE, MFMediaType.NV12);
            mt.Type.SetSize(MFAttributesClsid.MF_MT_FRAME_SIZE, cx, cy);
            mt.Type.SetRatio(MFAttributesClsid.MF_MT_FRAME_RATE, framerate, 1);
            // NV12 averages 12 bits per pixel, so 1920x1080 at 30 fps gives 1920 * 1080 * 12 * 30
            // = 746,496,000 bits per second.
            mt.Type.SetUINT32(MFAttributesClsid.MF_MT_AVG_BITRATE, cx * cy * 12 * framerate );
            mt.Type.SetRatio(MFAttributesClsid.MF_MT_PIXEL_ASPECT_RATIO, 1, 1);
            mt.Type.SetUINT32(MFAttributesClsid.MF_MT_INTERLACE_MODE, 2);
            mt.Type.SetUINT32(MFAttributesClsid.MF_MT_ALL_SAMPLES_INDEPENDENT, 1);
            return mt;
        }

        /// <summary>
        /// Defaults describe 1920x1080 at 60 fps and 16,000,000 bits per second. Only bitrate,
        /// interlace mode, frame size, frame rate, pixel aspect and profile are set, so the caller
        /// must add any other attributes it needs.
        /// </summary>
        public static MediaType H264(uint bitrate = 16_000_000, uint framerate = 60, uint cx = 1920, uint cy = 1080) {
            var mt = new MediaType();
            mt.Type.SetGUID(MFAttributesClsid.MF_MT_MAJOR_TYPE, MFMediaType.Video);
            mt.Type.SetGUID(MFAttributesClsid.MF_MT_SUBTYPE, MFMediaType.H264);
            mt.Type.SetUINT32(MFAttributesClsid.MF_MT_AVG_BITRATE, bitrate);
            mt.Type.SetUINT32(MFAttributesClsid.MF_MT_INTERLACE_MODE, 2);
            mt.Type.SetSize(MFAttributesClsid.MF_MT_FRAME_SIZE, cx, cy);
            mt.Type.SetRatio(MFAttributesClsid.MF_MT_FRAME_RATE, framerate, 1);
            mt.Type.SetRatio(MFAttributesClsid.MF_MT_PIXEL_ASPECT_RATIO, 1, 1);
            mt.Type.SetUINT32(MFAttributesClsid.MF_MT_MPEG2_PROFILE, 100);
            return mt;
        }

        /// <summary>
        /// Creates an empty type with no attributes; the factories fill it in afterwards.
        /// </summary>
        public MediaType()
        {
            COM.Check(MFExtern.MFCreateMediaType(out m_mediaType));
        }

        /// <summary>
        /// Creates a separate IMFMediaType and copies every attribute into it, so attributes set
        /// later on one side do not show on the other.
        /// </summary>
        public MediaType(MediaType copy)
        {
            COM.Check(MFExtern.MFCreateMediaType(out m_mediaType));
            copy.Type.CopyAllItems(m_mediaType);
        }

        /// <summary>
        /// Makes the same copy from a raw IMFMediaType; the source keeps its own reference and is
        /// not released here.
        /// </summary>
        public MediaType(IMFMediaType copy)
        {
            COM.Check(MFExtern.MFCreateMediaType(out m_mediaType));
            copy.CopyAllItems(m_mediaType);
        }

        public void Dispose()
        {
            COM.Release(ref m_mediaType);
        }

        /// <summary>
        /// Copies the type with only the subtype replaced, keeping size, rate and every other
        /// attribute. This instance is left unchanged and the caller owns the returned one.
        /// </summary>
        public MediaType CopyAs(Guid newSubtype)
        {
            var ret = new MediaType(m_mediaType);
            COM.Check(ret.Type.SetGUID(MFAttributesClsid.MF_MT_SUBTYPE, newSubtype));
            return ret;
        }

        /// <summary>
        /// IsVideo and IsAudio both read the major type through MajorType, so if a type has no
        /// major type attribute, the failing HRESULT goes to COM.Check instead of producing false.
        /// </summary>
        public bool IsVideo()
        {
            return MajorType() == MFMediaType.Video;
        }

        public bool IsAudio()
        {
            return MajorType() == MFMediaType.Audio;
        }

        public Guid MajorType()
        {
            Guid ret;
            COM.Check(m_mediaType.GetGUID(MFAttributesClsid.MF_MT_MAJOR_TYPE, out ret));
            return ret;
        }

        public Guid Subtype()
        {
            Guid ret;
            COM.Check(m_mediaType.GetGUID(MFAttributesClsid.MF_MT_SUBTYPE, out ret));
            return ret;
        }

        /// <summary>
        /// MFGetAttributeSize unpacks the attribute's two 32-bit halves, putting the width in cx
        /// and the height in cy.
        /// </summary>
        public MFSize VideoFrameSize()
        {
            var ret = new MFSize();
            COM.Check(MFExtern.MFGetAttributeSize(m_mediaType, MFAttributesClsid.MF_MT_FRAME_SIZE, out ret.cx, out ret.cy));
            return ret;
        }

        /// <summary>
        /// Returned as numerator and denominator without reducing, for example 30000/1001; ToString
        /// divides them to show about 29.97Hz.
        /// </summary>
        public MFRatio VideoFrameRate()
        {
            int num, den;
            COM.Check(MFExtern.MFGetAttributeRatio(m_mediaType, MFAttributesClsid.MF_MT_FRAME_RATE, out num, out den));
            return new MFRatio(num, den);
        }

        public uint AudioSampleSize()
        {
            return GetUINT32(MFAttributesClsid.MF_MT_AUDIO_BITS_PER_SAMPLE);
        }

        public uint AudioSampleRate()
        {
            return GetUINT32(MFAttributesClsid.MF_MT_AUDIO_SAMPLES_PER_SECOND);
        }

        public uint AudioChannels()
        {
            return GetUINT32(MFAttributesClsid.MF_MT_AUDIO_NUM_CHANNELS);
        }

        public uint AudioByteRate()
        {
            return GetUINT32(MFAttributesClsid.MF_MT_AUDIO_AVG_BYTES_PER_SECOND);
        }

        public uint AudioBlockAlignment()
        {
            return GetUINT32(MFAttributesClsid.MF_MT_AUDIO_BLOCK_ALIGNMENT);
        }

        /// <summary>
        /// Shared reader behind the audio getters: an absent attribute gives a failing HRESULT that
        /// goes to COM.Check instead of a default value.
        /// </summary>
        public uint GetUINT32(Guid attr)
        {
            uint ret;
            COM.Check(m_mediaType.GetUINT32(attr, out ret));
            return ret;
        }

        /// <summary>
        /// Builds a header from the fields read directly, then appends every other attribute from
        /// the first 64 indexes; the header's attributes sit in the filter so they are not printed
        /// twice.
        /// </summary>
        public override string ToString()
        {
            var buf = "";
            if (IsVideo())
            {
                var size = VideoFrameSize();
                var rate = VideoFrameRate();
                // The frame rate is printed as a double, so 60/1 shows 60Hz and 30000/1001 shows
                // about 29.97Hz.
                buf += $"video {{ subtype='{MediaGuids.ConvertGuidToName(Subtype())}' frameSize='{size.cx}x{size.cy}' frameRate='{(double)rate.Numerator/rate.Denominator}Hz' ";

                // These names must match what MediaGuids.ConvertGuidToName returns, because the
                // enumerator compares converted names, not GUIDs.
                var filter = new List<string>
                {
                    "MF_MT_MAJOR_TYPE",
                    "MF_MT_SUBTYPE",
                    "MF_MT_FRAME_SIZE",
                    "MF_MT_FRAME_RATE"
                };
                buf += EnumerateAllAttributeNamesAndValuesAsText(m_mediaType, filter, 64);
                buf += " }";
            }
            else if (IsAudio())
            {
                // Read unchecked, since AAC types carry no block alignment; a missing one shows 0.
                m_mediaType.GetUINT32(MFAttributesClsid.MF_MT_AUDIO_BLOCK_ALIGNMENT, out uint block);
                // Sample size, sample rate, channels and byte rate go through the checked getters,
                // unlike the block alignment read above.
                buf += $"audio {{ subtype='{MediaGuids.ConvertGuidToName(Subtype())}' sampleSize='{AudioSampleSize()}bits' sampleRate='{AudioSampleRate()}Hz' channels='{AudioChannels()}' block='{block}' byteRate='{AudioByteRate()}' ";
                var filter = new List<string>
                {
                    "MF_MT_MAJOR_TYPE",
                    "MF_MT_SUBTYPE",
                    "MF_MT_AUDIO_BITS_PER_SAMPLE",
                    "MF_MT_AUDIO_SAMPLES_PER_SECOND",
                    "MF_MT_AUDIO_NUM_CHANNELS",
                    "MF_MT_AUDIO_AVG_BYTES_PER_SECOND",
                    "MF_MT_AUDIO_BLOCK_ALIGNMENT"
                };
                buf += EnumerateAllAttributeNamesAndValuesAsText(m_mediaType, filter, 64);
                buf += " }";
            }
            else
            {
                // For a type that is neither video nor audio, the whole attribute list is printed
                // with no header and no filter, replacing buf rather than appending to it.
                buf = EnumerateAllAttributeNamesInMediaTypeAsText(m_mediaType, 64);
            }
            return buf;
        }

        public static string EnumerateAllAttributeNamesInMediaTypeAsText(IMFMediaType mediaTypeObj, int maxAttributes)
        {
            return EnumerateAllAttributeNamesInMediaTypeAsText(mediaTypeObj, false, false, maxAttributes);
        }

        /// <summary>
        /// Turns the two flags into an ignore list of attribute names; with both flags false the
        /// list is empty and every attribute is printed.
        /// </summary>
        public static string EnumerateAllAttributeNamesInMediaTypeAsText(IMFMediaType mediaTypeObj, bool ignoreMajorType, bool ignoreSubType, int maxAttributes)
        {
            var attributesToIgnore = new List<string>();
            if (ignoreMajorType)
                attributesToIgnore.Add("MF_MT_MAJOR_TYPE");

            if (ignoreSubType)
                attributesToIgnore.Add("MF_MT_SUBTYPE");

            return EnumerateAllAttributeNamesAndValuesAsText(mediaTypeObj, attributesToIgnore, maxAttributes);
        }

        /// <summary>
        /// Walks attributes by index from 0 up to maxAttributes - 1 and returns them as
        /// NAME='value' pairs separated by single spaces. A zero or negative maxAttributes, or an
        /// empty container, gives an empty string, and a null ignore list filters nothing.
        /// </summary>
        public static string EnumerateAllAttributeNamesAndValuesAsText(IMFAttributes attributesContainer, List<string> attributesToIgnore, int maxAttributes)
        {
            string enumed = "";
            // One PropVariant is reused for every index; each GetItemByIndex call fills it with
            // that attribute's value.
            var propVariant = new PropVariant();

            for (int index = 0; index < maxAttributes; ++index)
            {
                Guid guid;
                var hr = attributesContainer.GetItemByIndex(index, out guid, propVariant);
                // E_INVALIDARG is returned once the index passes the last attribute, so it ends the
                // loop; other failures skip only that index.
                if (hr == HResult.E_INVALIDARG)
                {
                    break;
                }
                else if (hr != HResult.S_OK)
                {
                    continue;
                }

                string attributeName = MediaGuids.ConvertGuidToName(guid);
                if (attributesToIgnore != null && attributesToIgnore.Contains(attributeName))
                {
                    continue;
                }

                // GUID values come out as their name followed by the GUID text in parentheses.
                string val = ConvertPropVariantToString(propVariant, true);
                if (enumed.Length > 0)
                {
                    enumed += " ";
                }
                enumed += (attributeName + "='" + val + "'");
            }

            return enumed;
        }

        /// <summary>
        /// A null value gives "no value". A GUID becomes its name from MediaGuids, with the GUID
        /// text in parentheses when appendGuidToGuidNames is true, and any other type falls back to
        /// PropVariant.ToString.
        /// </summary>
        public static string ConvertPropVariantToString(PropVariant propVariant, bool appendGuidToGuidNames)
        {
            if (propVariant == null)
                return "no value";

            if (propVariant.GetVariantType() == PropVariant.VariantType.Guid)
            {
                var guid = propVariant.GetGuid();
                if (appendGuidToGuidNames)
                {
                    return MediaGuids.ConvertGuidToName(guid) + " (" + guid.ToString() + ")";
                }
                else
                {
                    return MediaGuids.ConvertGuidToName(guid);
                }
            }
            else
                return propVariant.ToString();
        }
    }
}
