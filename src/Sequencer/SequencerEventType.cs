/*
 * Kinds of sequencer event; SequencerTrack raises TrackMoved when its millisecond position is set.
 */
namespace drarinex.shared.Sequencer
{
    public enum SequencerEventType
    {
        SequencerStartChanged,
        SequencerEndChanged,
        SequencerPanChanged,
        SequencerVolumeChanged,
        SequencerTempoChanged,
        SequencerPlay,
        SequencerPaused,
        SequencerStopped,
        TrackMoved
    }
}
