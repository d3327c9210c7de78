/*
 * Tests track loading, waveform images, preview, link parsing, arrangement events and limits,
 * playback, mastering and publishing against the in-process site. Wav writes small constant-level
 * PCM files, so the level at any moment of a mix can be predicted. Load goes through the shared
 * TrackLoader and its cache, and Worker collects progress percentages from a BackgroundWorker.
 * Tests share the site, the logged-on subscriber, the loader cache and audio playback, so the
 * assembly attribute makes them run one at a time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using drarinex.shared.Entities;
using drarinex.shared.Sequencer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace drarinex.shared.Tests
{
    public class SequencerTests
    {
        public SequencerTests()
        {
            // Starts the site before any loader call can reach it.
            Assert.NotNull(TestSite.Site);
        }

        /// <summary>A local WAV file, 44100 Hz stereo 16-bit, every sample at level.</summary>
        private static string Wav(short level, int milliseconds)
        {
            string file = Path.GetTempFileName();
            // The data size is frames times 4 bytes, because each frame holds two channels of 2
            // bytes each. For example, 250 ms gives 44100 × 250 / 1000 = 11025 frames, which is
            // 44100 bytes. The integer division happens before the multiplication, so the length
            // is always a whole number of frames.
            int length = 44100 * milliseconds / 1000 * 4;
            using (BinaryWriter writer = new BinaryWriter(File.Create(file)))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                // The RIFF size counts everything after its first 8 bytes: the 36 bytes of header
                // that follow plus the data.
                writer.Write(36 + length);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                // These values are written as 32-bit little-endian ints. They are the fmt chunk
                // size 16, then 0x20001 (PCM format 1 and 2 channels as two shorts), the sample
                // rate, the byte rate 176400, and 0x100004 (block align 4 and 16 bits per sample).
                foreach (int value in new[] { 16, 0x20001, 44100, 44100 * 4, 0x100004 })
                    writer.Write(value);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(length);
                // Each short is one sample, so length / 2 writes set every channel of every frame
                // to level.
                for (int i = 0; i < length / 2; i++)
                    writer.Write(level);
            }
            return file;
        }

        private static Track Load(string id)
        {
            // No worker is passed, so this load reports no progress.
            return TrackLoader.Current.LoadTrack(id, null);
        }

        private static BackgroundWorker Worker(List<int> progress)
        {
            BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true };
            // The lock is there because progress reports may arrive on a thread other than the one
            // reading the list.
            worker.ProgressChanged += (s, e) => { lock (progress) progress.Add(e.ProgressPercentage); };
            return worker;
        }

        [Fact]
        public void LoadTrackFromTheSiteOrALocalFileAndCacheIt()
        {
            List<int> progress = new List<int>();
            Track bass = TrackLoader.Current.LoadTrack("cad318fae17743b484d5810d7a03c6e9", Worker(progress));

            Assert.Equal("Bass", bass.TrackInfo.Name);
            // Bass comes from the site, and its buffer must match bass.wav byte for byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bass.wav")), bass.Buffer);
            // 88200 bytes at 176400 bytes per second gives 0.5 s, which is 500 ms.
            Assert.Equal(88200, bass.LengthInBytes);
            Assert.Equal(0.5f, bass.LengthInSeconds);
            Assert.Equal(500, bass.LengthInMilliseconds);
            // A second load of the same id must return the cached instance rather than a new
            // Track.
            Assert.Same(bass, Load("cad318fae17743b484d5810d7a03c6e9"));
            // Progress can arrive after LoadTrack returns, so the test polls for up to about a
            // second for the 100 report.
            for (int i = 0; i < 50 && !progress.Contains(100); i++)
                Thread.Sleep(20);
            Assert.Contains(100, progress);

            // A local file path is accepted in place of an id, and the length of 250 ms comes from
            // that file's data.
            Track local = Load(Wav(1000, 250));
            Assert.Equal("Beat", local.TrackInfo.Name);
            Assert.Equal(250, local.LengthInMilliseconds);
        }

        [Fact]
        public void ImageShowsTheWaveform()
        {
            // The test checks that a row below the middle is drawn and a row above it is left
            // transparent, every 50 pixels across the width.
            Bitmap image = Load(Wav(16000, 100)).GetImage(400, 100);

            Assert.Equal(new Size(400, 100), image.Size);
            for (int x = 0; x < 400; x += 50)
            {
                Assert.Equal(Color.LightGreen.ToArgb(), image.GetPixel(x, 60).ToArgb());
                Assert.Equal(0, image.GetPixel(x, 40).A);
            }
        }

        [Fact]
        public void PreviewPlaysUntilStopped()
        {
            Track.PreviewTrack("39c0b6a81cc24fb69d4bc6681695aabb");
            Assert.True(Track.IsPreviewTrackPlaying);
            Track.StopPreview();
            Assert.False(Track.IsPreviewTrackPlaying);
        }

        [Fact]
        public void TrackIdIsReadFromDroppedLinks()
        {
            // Mix links carry the id after the scheme, and play links carry it as the quoted last
            // argument of the script call. Text that doesn't match either form gives an empty
            // string, not null.
            Assert.Equal("bf1ad662", Track.ExtractTrackIdFromMixTrackHtml("<a href=\"drarinex://bf1ad662\">Beat</a>"));
            Assert.Equal("cad318fa", Track.ExtractTrackIdFromPlayTrackHtml("<A href=\"javascript:jackplayer(1,2,3,'cad318fa');\">Bass</A>"));
            Assert.Equal(string.Empty, Track.ExtractTrackIdFromMixTrackHtml("drarinex://bf1ad662"));
            Assert.Equal(string.Empty, Track.ExtractTrackIdFromPlayTrackHtml("<a href=\"http://drarinex.example\">"));
        }

        [Fact]
        public void ArrangingRaisesItsEventsAndKeepsTheLimitsInsideTheSong()
        {
            Sequencer.Sequencer sequencer = new Sequencer.Sequencer();
            List<string> seen = new List<string>();
            sequencer.SequencerTrackAdded += (s, e) => seen.Add("added " + e.SequencerTrack.MillisecondPosition);
            sequencer.SequencerTrackMoved += (s, e) => seen.Add("moved " + e.SequencerTrack.MillisecondPosition);
            sequencer.SequencerEvent += (s, e) => seen.Add(e.EventType.ToString());

            // An empty Track is placed at 1000 ms, which is what the added event reports.
            SequencerTrack track = new SequencerTrack(sequencer, new Track(), 1000);
            track.Removing += (s, e) => seen.Add("removing");
            sequencer.SequencerTracks.Add(track);
            // A move raises SequencerTrackMoved and then a general TrackMoved SequencerEvent, in
            // that order.
            track.MillisecondPosition = 2500;
            sequencer.Volume = 50;
            // Removal raises only the track's Removing event among the handlers recorded here.
            sequencer.SequencerTracks.Remove(track);

            Assert.Equal(new[] { "added 1000", "moved 2500", "TrackMoved", "SequencerVolumeChanged", "removing" }, seen);
            Assert.Empty(sequencer.SequencerTracks);

            // The limits stay ordered and non-negative. A start past the end is cut to the end
            // (7000 gives 5000), an end before the start leaves the old end (3000 keeps 5000), and
            // negative values become 0.
            sequencer.EndPosition = 5000;
            sequencer.StartPosition = 7000;
            Assert.Equal(5000, sequencer.StartPosition);
            sequencer.EndPosition = 3000;
            Assert.Equal(5000, sequencer.EndPosition);
            sequencer.StartPosition = -10;
            sequencer.EndPosition = -10;
            Assert.Equal(0, sequencer.StartPosition);
            Assert.Equal(0, sequencer.EndPosition);
        }

        [Fact]
        public void PlayStartsTracksAtTheirPlaceAndStopsAtTheEnd()
        {
            // The second track runs from 150 to 250 ms, so the 300 ms end stops playback soon
            // after both tracks finish.
            Sequencer.Sequencer sequencer = new Sequencer.Sequencer { EndPosition = 300 };
            SequencerTrack first = new SequencerTrack(sequencer, Load(Wav(1000, 100)), 0);
            SequencerTrack second = new SequencerTrack(sequencer, Load(Wav(1000, 100)), 150);
            sequencer.SequencerTracks.Add(first);
            sequencer.SequencerTracks.Add(second);
            ManualResetEvent stopped = new ManualResetEvent(false);
            int updates = 0;
            sequencer.UpdatePlayPosition += (s, e) => updates++;
            sequencer.SequencerEvent += (s, e) => { if (e.EventType == SequencerEventType.SequencerStopped) stopped.Set(); };

            sequencer.Play();
            // Play starts a track placed at 0 at once, and the track at 150 ms only once the
            // position reaches it.
            Assert.True(first.IsPlaying);
            Assert.False(second.IsPlaying);
            // The loop polls until the second track starts or playback has already ended.
            while (sequencer.IsPlaying && !second.IsPlaying)
                Thread.Sleep(1);
            Assert.True(sequencer.CurrentPosition >= 150);

            Assert.True(stopped.WaitOne(10000));
            Assert.False(sequencer.IsPlaying);
            Assert.False(first.IsPlaying);
            Assert.True(updates > 0);

            // Pausing keeps the position, SetPosition while paused sets it exactly, and Play then
            // resumes from there.
            sequencer.Play();
            Thread.Sleep(100);
            sequencer.Pause();
            long paused = sequencer.CurrentPosition;
            Assert.True(sequencer.IsPaused && paused > 0);
            sequencer.SetPosition(200);
            Assert.Equal(200, sequencer.CurrentPosition);
            sequencer.Play();
            Assert.True(sequencer.IsPlaying && sequencer.CurrentPosition >= 200);
            sequencer.Stop();
        }

        [Fact]
        public void RecordMastersTheArrangementToAFile()
        {
            // There are two passes: full volume through the MP3 encoder and half volume through
            // the Ogg encoder. In both, the test reads the output as 16-bit PCM after a 44-byte
            // header.
            foreach (int volume in new[] { 100, 50 })
            {
                Sequencer.Sequencer sequencer = new Sequencer.Sequencer { EndPosition = 1500, Volume = volume };
                sequencer.SequencerTracks.Add(new SequencerTrack(sequencer, Load(Wav(1000, 300)), 0));
                sequencer.SequencerTracks.Add(new SequencerTrack(sequencer, Load(Wav(2000, 300)), 200));
                string file = Path.GetTempFileName();
                List<int> progress = new List<int>();

                sequencer.Record(volume == 100 ? new Mp3SequencerEncoder(file) : (ISequencerEncoder)new OggSequencerEncoder(file), Worker(progress));

                byte[] wav = File.ReadAllBytes(file);
                // The read takes the left sample of the frame at ms. For example, 250 ms is offset
                // 44 + 11025 × 4 = 44144.
                Func<int, int> sampleAt = ms => BitConverter.ToInt16(wav, 44 + 44100 * ms / 1000 * 4);
                // A 1500 ms end gives 264600 data bytes, and up to about 1% fewer is allowed.
                Assert.InRange(wav.Length - 44, 44100 * 4 * 1.49, 44100 * 4 * 1.5);
                // At 100 ms only the first track sounds (1000), at 250 ms both overlap (3000), at
                // 400 ms only the second (2000), and at 550 ms neither (0). Each level is scaled
                // by volume, so the overlap at 50 is 1500.
                Assert.Equal(new[] { 1000, 3000, 2000, 0 }.Select(level => level * volume / 100), new[] { 100, 250, 400, 550 }.Select(sampleAt));
                // Progress can arrive after Record returns, so the test waits briefly before
                // checking it.
                Thread.Sleep(100);
                Assert.NotEmpty(progress);
                File.Delete(file);
            }
        }

        [Fact]
        public void PublishUploadsTheMasterAndGivesItsPostData()
        {
            SubscriberInfo alice = TestSite.LogOn("alice", "secret");
            Sequencer.Sequencer sequencer = new Sequencer.Sequencer { EndPosition = 1000 };
            sequencer.SequencerTracks.Add(new SequencerTrack(sequencer, Load("bf1ad66232e206246f457cea2291ae38"), 0));
            sequencer.SequencerTracks.Add(new SequencerTrack(sequencer, Load("39c0b6a81cc24fb69d4bc6681695aabb"), 500));
            sequencer.SequencerTracks.Add(new SequencerTrack(sequencer, Load("b6a90051df514efb9c7c8763ebc6e11d"), 0));

            // Publish returns the form post data as bytes, and the first field holds the new
            // song's id.
            string postData = Encoding.ASCII.GetString(sequencer.Publish(Worker(new List<int>())));

            // The id is read by skipping "id=" and taking the next 32 characters.
            string id = postData.Substring(3, 32);
            // Tracks are numbered from 1 in the order they were added. Values are
            // form-url-encoded: spaces become +, and the UTF-8 bytes of other characters become
            // lowercase %xx.
            Assert.Equal("id=" + id + "&Channelcount=3&SongId=" + id + "&Tempo=140.00"
                + "&trackname1=Beat&trackId1=1&trackowner1=Alice&trackownerId1=1"
                + "&trackname2=Pad&trackId2=3&trackowner2=Bob&trackownerId2=2"
                + "&trackname3=Rain+%26+Snow&trackId3=4&trackowner3=Zo%c3%ab+%26+Co&trackownerId3=3", postData);
            // The published song must appear among the logged-on subscriber's tracks.
            Assert.Contains(SubscriberInfo.Authenticate("alice", "secret").Tracks, t => t.FlashId == new Guid(id));
            // The mastered song must last close to the sequencer's 1000 ms end.
            Assert.InRange(Load(id).LengthInMilliseconds, 990, 1000);
        }

        [Fact]
        public void QuantizeGivesIntervalsInBeats()
        {
            List<Quantize> all = Quantize.GetAll();
            // The presets must be listed in this exact order, since the asserts below pick them by
            // index.
            Assert.Equal(new[] { "none", "quarter beat", "half beat", "beat", "two beats", "bar", "two bars" }, all.Select(q => q.ToString()));
            // Results are in beats: with 4 passed, a half beat gives 0.5 and two bars give 8,
            // while none gives 0.
            Assert.Equal(0.5f, all[2].GetQuantize(4));
            Assert.Equal(8f, all[6].GetQuantize(4));
            Assert.Equal(0f, all[0].GetQuantize(4));
        }
    }
}
