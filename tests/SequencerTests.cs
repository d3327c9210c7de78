using System.Collections.Generic;
using drarinex.shared.Sequencer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace drarinex.shared.Tests
{
    public class SequencerTests
    {
        [Fact]
        public void ArrangingRaisesItsEventsAndKeepsTheLimitsInsideTheSong()
        {
            Sequencer.Sequencer sequencer = new Sequencer.Sequencer();
            List<string> seen = new List<string>();
            sequencer.SequencerTrackAdded += (s, e) => seen.Add("added " + e.SequencerTrack.MillisecondPosition);
            sequencer.SequencerTrackMoved += (s, e) => seen.Add("moved " + e.SequencerTrack.MillisecondPosition);
            sequencer.SequencerEvent += (s, e) => seen.Add(e.EventType.ToString());

            SequencerTrack track = new SequencerTrack(sequencer, new Track(), 1000);
            track.Removing += (s, e) => seen.Add("removing");
            sequencer.SequencerTracks.Add(track);
            track.MillisecondPosition = 2500;
            sequencer.Volume = 50;
            sequencer.SequencerTracks.Remove(track);

            Assert.Equal(new[] { "added 1000", "moved 2500", "TrackMoved", "SequencerVolumeChanged", "removing" }, seen);
            Assert.Empty(sequencer.SequencerTracks);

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
    }
}
