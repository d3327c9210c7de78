/*
 * Two event argument types for Sequencer events: one carries the SequencerTrack that was added or
 * moved, the other the SequencerEventType naming what changed. Both values are settable, so a
 * handler can alter what later handlers see.
 */
using System;

namespace drarinex.shared.Sequencer
{
    public class SequencerTrackEventArgs
        : EventArgs
    {
        private SequencerTrack _track;

        public SequencerTrackEventArgs(SequencerTrack track)
        {
            _track = track;
        }

        public SequencerTrack SequencerTrack
        {
            get { return _track; }
            set { _track = value; }
        }
    }

    public class SequencerEventArgs
        : EventArgs
    {
        private SequencerEventType _eventType;

        public SequencerEventArgs(SequencerEventType eventType)
        {
            _eventType = eventType;
        }

        public SequencerEventType EventType
        {
            get { return _eventType; }
            set { _eventType = value; }
        }
    }
}
