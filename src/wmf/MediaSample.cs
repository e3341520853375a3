/*
 * Wraps a block of unmanaged bytes into a new Media Foundation sample. The bytes are copied into
 * one memory buffer of exactly sourceSampleSize bytes, and the sample gets the given time,
 * duration and, optionally, every attribute from sourceAttributes. A failed HRESULT at any step
 * throws, and the half-built sample is released. The local buffer reference is always released,
 * because the sample keeps its own.
 */
using System;
using MediaFoundation;

namespace ALVIREL.MIDETEC.CrsVideo.Internal.wmf
{
    public static class MediaSample
    {
        public static IMFSample FromIntPtr(
            int sourceSampleFlags,
            long sourceSampleTimeStamp,
            long sourceSampleDuration,
            IntPtr sourceSampleIntPtr,
            int sourceSampleSize,
            IMFAttributes sourceAttributes)
        {
            // Both start as null so the catch and finally blocks can release whatever was created
            // before a failure.
            IMFSample mediaSample = null;
            IMFMediaBuffer mediaBuffer = null;
            try
            {
                HResult hr;
                // Create a media sample.
                
                hr = MFExtern.MFCreateSample(out mediaSample);
                if (hr != HResult.S_OK)
                {
                    throw new Exception("CreateMediaSampleFromIntPtr call to sourcePresentationDescriptor.MFCreateSample failed. Err=" + hr.ToString());
                }

                if (mediaSample == null)
                {
                    throw new Exception("CreateMediaSampleFromIntPtr call to sourcePresentationDescriptor.MFCreateSample failed. outputSample == null");
                }

                // Create a media buffer from the decoded sample.
                
                hr = MFExtern.MFCreateMemoryBuffer(sourceSampleSize, out mediaBuffer);
                if (hr != HResult.S_OK)
                {
                    throw new Exception("CreateMediaSampleFromIntPtr call to MFCreateMemoryBuffer failed. Err=" + hr.ToString());
                }

                if (mediaBuffer == null)
                {
                    throw new Exception("CreateMediaSampleFromIntPtr call to MFCreateMemoryBuffer failed. outputBuffer == null");
                }

                // Add the buffer to the sample.
                hr = mediaSample.AddBuffer(mediaBuffer);
                // After AddBuffer the sample holds its own reference to the buffer, which is why
                // the finally block can release the local reference without losing the data.
                if (hr != HResult.S_OK)
                {
                    throw new Exception("CreateMediaSampleFromIntPtr call to AddBuffer failed. Err=" + hr.ToString());
                }

                // Fill the buffer with the sample.
                
                int maxLength = 0, currentLength = 0;
                IntPtr bufferIntPtr = IntPtr.Zero;

                // Lock gives a writable pointer to the buffer memory, which was allocated with
                // sourceSampleSize bytes, so the copy below fits exactly.
                COM.Check(mediaBuffer.Lock(out bufferIntPtr, out maxLength, out currentLength));
                // Exactly sourceSampleSize bytes are read from sourceSampleIntPtr, so that memory
                // must hold at least that many bytes during this call.
                Internal.utils.Kernel32.RtlCopyMemory(bufferIntPtr, sourceSampleIntPtr, sourceSampleSize);
                // A new memory buffer reports a current length of zero, so without this call the
                // copied bytes would count as empty.
                hr = mediaBuffer.SetCurrentLength(sourceSampleSize);
                if (hr != HResult.S_OK)
                {
                    throw new Exception("CreateMediaSampleFromIntPtr call to SetCurrentLength failed. Err=" + hr.ToString());
                }

                // Set the sample time on the sample.
                hr = mediaSample.SetSampleTime(sourceSampleTimeStamp);
                // Media Foundation times are in 100-nanosecond units and are passed through
                // unchanged, so a frame at 2 seconds has time 20,000,000 and a 40 ms frame has
                // duration 400,000.
                if (hr != HResult.S_OK)
                {
                    throw new Exception("CreateMediaSampleFromIntPtr call to SetSampleTime failed. Err=" + hr.ToString());
                }

                // Set the sample duration on the sample.
                hr = mediaSample.SetSampleDuration(sourceSampleDuration);
                if (hr != HResult.S_OK)
                {
                    throw new Exception("CreateMediaSampleFromIntPtr call to SetSampleDuration failed. Err=" + hr.ToString());
                }

                // Copy all properties.
                if (sourceAttributes != null)
                {
                    if(mediaSample != null)
                        sourceAttributes.CopyAllItems(mediaSample);
                }
            }
            catch
            {
                // The caller gets no sample on failure, so it is released here.
                COM.Release(ref mediaSample);
                throw;
            }
            finally
            {
                // Unlock pairs with the Lock above and runs in finally, so the buffer is unlocked
                // on error paths too.
                mediaBuffer?.Unlock();
                COM.Release(ref mediaBuffer);
            }

            // The caller now owns the returned sample and must release it.
            return mediaSample;
        }

    }
}
