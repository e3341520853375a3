/*
 * Unit tests for the Media Foundation pipeline pieces, run without a real capture. FakeCapture
 * samples go through a CaptureStream's request and event queue. CaptureSource and MediaSource are
 * checked for how they number and pick streams, MediaSession for how queued events end Wait,
 * MediaSinkGrabber for how it routes samples to writers, and MediaType for its derived audio
 * values and its text form. Private members are reached through Helpers' reflection, and a
 * RecordingWriter replaces the real sink writer so no file is encoded.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ALVIREL.MIDETEC.CrsVideo.Internal;
using ALVIREL.MIDETEC.CrsVideo.Internal.wmf;
using MediaFoundation;
using Xunit;

namespace CrsVideo.Tests {
    public class PipelineTests {
        /// <summary>
        /// The first value is the frame width, read back in
        /// MediaSourceKeepsFirstVideoAndAudioStream, so two captures of different widths can be
        /// told apart.
        /// </summary>
        static MediaType Video(uint width) => MediaType.ARGB32(width, 48, 30);

        static MediaEventType Next(IMFMediaEventGenerator g) {
            // NoWait plus the S_OK check means the event must already be queued; an empty queue
            // fails the test instead of blocking it.
            Assert.Equal(HResult.S_OK, g.GetEvent(MFEventFlag.NoWait, out IMFMediaEvent e));
            e.GetType(out MediaEventType t);
            return t;
        }

        static long Time(IMFSample s) {
            s.GetSampleTime(out long t);
            return t;
        }

        [Fact]
        public void CaptureStreamAnswersRequests() {
            var capture = new FakeCapture(Video(64));
            var stream = (CaptureStream)Helpers.FieldValue(new CaptureSource(capture), "m_videoStream");
            // A sample raised before any RequestSample is not queued as an event, and its time
            // stays at 5_000_000.
            var dropped = capture.Raise(5_000_000);
            Assert.Equal(HResult.MF_E_NO_EVENTS_AVAILABLE, stream.GetEvent(MFEventFlag.NoWait, out _));

            var token = new object();
            // Each request is answered by the next raised sample, and the token given here comes
            // back attached to that sample.
            stream.RequestSample(token);
            var first = capture.Raise(7_000_000);
            stream.RequestSample(null);
            var second = capture.Raise(7_400_000);
            Assert.Equal(MediaEventType.MEMediaSample, Next(stream));
            Assert.Equal(MediaEventType.MEMediaSample, Next(stream));
            // Times are in 100 ns units and are rebased to the first delivered sample: 7_000_000
            // becomes 0 and 7_400_000 becomes 400_000, which is 0.04 s later. The dropped sample
            // keeps its own time.
            Assert.Equal((5_000_000L, 0L, 400_000L), (Time(dropped), Time(first), Time(second)));
            first.GetUnknown(MFAttributesClsid.MFSampleExtension_Token, out object attached);
            Assert.Same(token, attached);

            // After Dispose the stream refuses further requests and queues MEEndOfStream.
            stream.Dispose();
            Assert.Equal(HResult.MF_E_END_OF_STREAM, stream.RequestSample(null));
            Assert.Equal(MediaEventType.MEEndOfStream, Next(stream));
        }

        /// <summary>Each stream of the source's descriptor as id, v or a, and - when unselected.</summary>
        static string Streams(CaptureSource s) {
            s.CreatePresentationDescriptor(out IMFPresentationDescriptor pd);
            pd.GetStreamDescriptorCount(out int n);
            var r = "";
            for (int i = 0; i < n; i++) {
                pd.GetStreamDescriptorByIndex(i, out bool selected, out IMFStreamDescriptor sd);
                sd.GetStreamIdentifier(out int id);
                MediaSource.GetCurrentMediaTypeFromStreamDescriptor(sd).GetMajorType(out Guid major);
                // A stream of neither major type counts as audio here; video plus audio, both
                // selected, gives "0v 1a ".
                r += id + (major == MFMediaType.Video ? "v" : "a") + (selected ? " " : "- ");
            }
            return r;
        }

        [Fact]
        public void CaptureSourceStreamIdsAndOrder() {
            var video = new FakeCapture(Video(64));
            var audio = new FakeCapture(MediaType.PCM());
            // Ids count from 0 over the captures that are present, video before audio, and a null
            // capture adds no stream.
            Assert.Equal("0v ", Streams(new CaptureSource(video, null)));
            Assert.Equal("0a ", Streams(new CaptureSource(null, audio)));
            Assert.Equal("0v 1a ", Streams(new CaptureSource(video, audio)));
            // With a single capture, its media type decides the stream kind, not its argument
            // position.
            Assert.Equal("0a ", Streams(new CaptureSource(audio)));
        }

        [Fact]
        public void MediaSourceKeepsFirstVideoAndAudioStream() {
            // MediaSource's constructor is non-public, hence Helpers.New.
            var both = Helpers.New<MediaSource>(new CaptureSource(new FakeCapture(Video(64)), new FakeCapture(MediaType.PCM())));
            Assert.Equal((0, 1), (both.VideoStreamIndex, both.AudioStreamIndex));
            Assert.True(both.OutputAudioType.IsAudio());
            Assert.NotNull(both.AudioNode);

            var twoVideos = Helpers.New<MediaSource>(new CaptureSource(new FakeCapture(Video(64)), new FakeCapture(Video(32))));
            // Only the first video stream is kept and the 32-wide second one is ignored; with no
            // audio, the audio index is -1 and no audio node is made.
            Assert.Equal((0, -1), (twoVideos.VideoStreamIndex, twoVideos.AudioStreamIndex));
            Assert.Equal(64, twoVideos.OutputVideoType.VideoFrameSize().Width);
            Assert.Null(twoVideos.AudioNode);
        }

        [Fact]
        public void MediaSessionWaitsForItsEvents() {
            var session = new MediaSession();
            using var topology = new MediaSessionTopology();
            // The session's own events from SetTopology, Start and Close must end each step's
            // wait, and the 5 s bound on the task turns a hang into a failure.
            Assert.True(Task.Run(() => { session.SetTopology(topology); session.Start(); session.Close(); }).Wait(5000));

            var failing = new MediaSession();
            var waiter = Task.Run(failing.Wait);
            // The sleep lets the waiter begin before the error is queued; Task.Wait wraps the
            // exception that Wait throws in an AggregateException.
            Thread.Sleep(300);
            failing.Session.QueueEvent(MediaEventType.MEError, Guid.Empty, HResult.E_FAIL, null);
            Assert.Throws<AggregateException>(() => waiter.Wait(5000));

            // Notifications that come before the wait begins still end it.
            var ended = new MediaSession();
            ended.Session.QueueEvent(MediaEventType.MEEndOfPresentation, Guid.Empty, HResult.S_OK, null);
            var failed = new MediaSession();
            failed.Session.QueueEvent(MediaEventType.MEError, Guid.Empty, HResult.E_FAIL, null);
            Thread.Sleep(300);
            Assert.True(Task.Run(ended.Wait).Wait(5000));
            Assert.Throws<AggregateException>(() => Task.Run(failed.Wait).Wait(5000));
        }

        static MediaSinkWriter Writer(MediaType video, RecordingWriter recorder) {
            // The output path is never written, because the real sink writer is swapped for the
            // recorder right after it is created. A null video type, as for the second writer
            // below, gives a writer that the test expects to receive no samples.
            var w = MediaSinkWriter.Mp4File(Path.Combine(Path.GetTempPath(), "crs-unused.mp4"), video, null, null, null, null, true);
            Helpers.Set(w, "m_sinkWriter", recorder);
            return w;
        }

        static void Grab(MediaSinkGrabber g, string callback) {
            // The callback is called directly with an 8-byte unmanaged buffer, which is freed once
            // the call returns.
            var p = Marshal.AllocHGlobal(8);
            ((MediaSinkGrabberCallback)Helpers.FieldValue(g, callback)).OnProcessSample(Guid.Empty, 0, 0, 0, p, 8);
            Marshal.FreeHGlobal(p);
        }

        [Fact]
        public void GrabberForwardsToWritersOfThatStream() {
            using var grabber = new MediaSinkGrabber(MediaType.H264(), MediaType.AAC());
            RecordingWriter videoOnly = new RecordingWriter(), neither = new RecordingWriter();
            var w = Writer(MediaType.H264(), videoOnly);
            grabber.Add(w);
            grabber.Add(Writer(null, neither));
            Grab(grabber, "m_videoGrabber");
            Grab(grabber, "m_audioGrabber");
            // After Remove the third grab reaches no writer, so videoOnly holds exactly the one
            // earlier video sample. The audio grab reaches neither writer, since neither was given
            // an audio type.
            grabber.Remove(w);
            Grab(grabber, "m_videoGrabber");
            Assert.Equal(new[] { w.VideoStreamId }, videoOnly.Streams);
            Assert.Empty(neither.Streams);
        }

        [Fact]
        public void MediaTypeDerivesAndDescribes() {
            var pcm = MediaType.PCM(24, 44100, 2);
            var ieee = MediaType.IEEE(32, 48000, 1);
            // Block alignment is sample bytes times channels, and byte rate is block times sample
            // rate. 24-bit stereo gives 3*2 = 6 and 6*44100 = 264600; 32-bit mono float gives 4
            // and 4*48000 = 192000.
            Assert.Equal((6u, 264600u, 4u, 192000u), (pcm.AudioBlockAlignment(), pcm.AudioByteRate(), ieee.AudioBlockAlignment(), ieee.AudioByteRate()));
            var floatDefaults = MediaType.IEEE();
            // The IEEE defaults are 32-bit samples with an 8-byte block, so two channels, at
            // 384000/8 = 48000 Hz.
            Assert.Equal((32u, 8u, 384000u), (floatDefaults.AudioSampleSize(), floatDefaults.AudioBlockAlignment(), floatDefaults.AudioByteRate()));

            var video = MediaType.H264(4_000_000, 30, 1280, 720).ToString();
            Assert.StartsWith("video { subtype='H264' frameSize='1280x720' frameRate='30Hz' ", video);
            Assert.Contains("MF_MT_AVG_BITRATE='4000000'", video);
            // ToString puts major type, subtype, frame size and rate in a summary at the front and
            // leaves those attributes out of the raw MF_MT_ list that follows.
            Assert.DoesNotMatch("MF_MT_(MAJOR|SUBTYPE|FRAME)", video);
            var audio = pcm.ToString();
            Assert.Contains("block='6' byteRate='264600' ", audio);
            Assert.Contains("MF_MT_ALL_SAMPLES_INDEPENDENT='1'", audio);
            Assert.DoesNotMatch("MF_MT_(MAJOR|SUBTYPE|AUDIO)", audio);
            // AAC's block is 0, and its byte rate of 24000 (192 kbit/s) is not block times sample
            // rate.
            Assert.Contains("subtype='AAC' sampleSize='16bits' sampleRate='48000Hz' channels='2' block='0' byteRate='24000' ", MediaType.AAC().ToString());
        }
    }
}
