/*
 * Places a Track at a millisecond start in the sequencer's arrangement and drives one BASS stream
 * for it. Setting MillisecondPosition raises TrackPropertyChanged with TrackMoved. CreateStream
 * opens the stream over the track's in-memory buffer and keeps its handle. ResetPosition seeks
 * that handle by arrangement time and ConfigureTrack gives it the sequencer's volume and pan,
 * until Stop clears it.
 */
using System;
using Un4seen.Bass;

namespace drarinex.shared.Sequencer
{
    /// <summary>
    /// A track placed in the arrangement of a sequencer.
    /// </summary>
    public class SequencerTrack
    {
        private Sequencer _sequencer;
        private Track _track;
        private long _millisecondPosition;
        private int _stream;
        private bool _isPlaying = false;

        public event Sequencer.SequencerEventHandler TrackPropertyChanged;
        public event EventHandler Removing;

        public SequencerTrack(Sequencer sequencer, Track track, long millisecondPosition)
        {
            _sequencer = sequencer;
            _track = track;
            _millisecondPosition = millisecondPosition;
        }

        public Track Track
        {
            get { return _track; }
        }

        public long MillisecondPosition
        {
            get { return _millisecondPosition; }
            set
            {
                _millisecondPosition = value;
                if (TrackPropertyChanged != null)
                    TrackPropertyChanged(this, new SequencerEventArgs(SequencerEventType.TrackMoved));
            }
        }

        public long MillisecondEndPosition
        {
            // For example, a track placed at 5000 ms that lasts 8000 ms ends at 13000.
            get { return _millisecondPosition + _track.LengthInMilliseconds; }
        }

        public bool IsPlaying
        {
            get { return _isPlaying; }
        }

        public void RaiseRemoving()
        {
            if (Removing != null)
                Removing(this, EventArgs.Empty);
        }

        public void Play()
        {
            _isPlaying = true;
        }

        /// <summary>
        /// Marks the track stopped; the sequencer frees the streams it keeps.
        /// </summary>
        public void Stop()
        {
            _isPlaying = false;
            _stream = 0;
        }

        public int CreateStream(BASSStream flags)
        {
            _stream = Bass.BASS_StreamCreateFile(_track.Buffer, 0, _track.Buffer.Length, flags);
            return _stream;
        }

        public void ResetPosition(long milliseconds)
        {
            // The offset into the stream is arrangement time minus the track's start: at 7000 ms,
            // a track placed at 5000 is sought 2.0 s in, which the stream's format turns into
            // bytes.
            Bass.BASS_ChannelSetPosition(_stream, Bass.BASS_ChannelSeconds2Bytes(_stream, (milliseconds - _millisecondPosition) / 1000.0));
        }

        public void ConfigureTrack()
        {
            // No stream exists before CreateStream or after Stop, so nothing is set then; -1 keeps
            // the frequency as it is.
            if (_stream != 0)
                Bass.BASS_ChannelSetAttributes(_stream, -1, _sequencer.Volume, _sequencer.Pan);
        }
    }
}
