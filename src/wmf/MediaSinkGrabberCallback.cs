using System;
using MediaFoundation;

namespace ALVIREL.MIDETEC.CrsVideo.Internal.wmf
{
    /// <summary>
    /// Sample grabber callback that copies each grabbed buffer into a new sample and raises it;
    /// failures are raised as errors instead of reaching the grabber.
    /// </summary>
    public class MediaSinkGrabberCallback : IMFSampleGrabberSinkCallback
    {
        public delegate void SampleHandler(object sender, IMFSample sample);
        public delegate void ErrorHandler(object sender, string message, Exception exception);

        public event SampleHandler AsyncCallBackSample;
        public event ErrorHandler AsyncCallBackError;

        /// <summary>
        /// The sample is released once the handlers return, so they must not keep it.
        /// </summary>
        public HResult OnProcessSample(Guid guidMajorMediaType, int dwSampleFlags, long llSampleTime, long llSampleDuration, IntPtr pSampleBuffer, int dwSampleSize)
        {
            IMFSample sample = null;
            try
            {
                sample = MediaSample.FromIntPtr(dwSampleFlags, llSampleTime, llSampleDuration, pSampleBuffer, dwSampleSize, null);
                AsyncCallBackSample?.Invoke(this, sample);
            }
            catch (Exception e)
            {
                AsyncCallBackError?.Invoke(this, "sample grabber: " + e.Message, e);
            }
            finally
            {
                COM.Release(ref sample);
            }
            return HResult.S_OK;
        }
    }
}
