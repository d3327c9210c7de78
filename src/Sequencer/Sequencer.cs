/*
 * Plays a set of timed tracks through BASS by stepping a millisecond clock in UpdatePeriod
 * increments. On each step it finds tracks whose span covers the clock and that are not yet
 * playing, then creates and starts streams for them, either alone or through a mixer. Every handle
 * it creates goes into _channels so Stop can free it, and Stop rewinds to StartPosition unless it
 * is called for a pause. Changes to the position limits, pan, volume and tempo reconfigure every
 * track and raise SequencerEvent. Record drives the same stepping into a decode-only mixer that
 * feeds an encoder, and Publish records to a temporary MP3, uploads it and builds a form body
 * describing the mix.
 */
using System;
using Un4seen.Bass.AddOn.Mix;
using Un4seen.Bass;
using System.IO;
using drarinex.shared.Entities;
using System.Text;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Web;

namespace drarinex.shared.Sequencer
{
    public class Sequencer
    {
        /// <summary>
        /// Clock step in milliseconds, used both by the playback timer and by each recording step.
        /// </summary>
        private const int UpdatePeriod = 2;
        private SequencerTrackCollection _tracks;
        /// <summary>
        /// BASS stream and mixer handles created by UpdateStreams; they are freed and the list
        /// cleared on every Stop.
        /// </summary>
        private List<int> _channels;
        private Guid _songId = Guid.Empty;
        private int _volume = 100;
        private float _tempo = 140;
        private long _milliseconds = 0;
        /// <summary>
        /// Milliseconds since UpdatePlayPosition last fired, used to throttle that event.
        /// </summary>
        private long _millisecondsPassed = 0;
        private long _millisecondStart = 0;
        private long _millisecondEnd = 60000;
        private Timer _timer;
        private bool _isPlaying = false;
        private bool _isPaused = false;
        private int _balance;

        public event SequencerTrackHandler SequencerTrackAdded;
        public event SequencerTrackHandler SequencerTrackMoved;
        public event SequencerEventHandler SequencerEvent;
        public event EventHandler UpdatePlayPosition;
        public delegate void SequencerEventHandler(object sender, SequencerEventArgs e);
        public delegate void SequencerTrackHandler(object sender, SequencerTrackEventArgs e);

        public Sequencer()
        {
            _channels = new List<int>();
            _tracks = new SequencerTrackCollection();
            _tracks.ListChanged += new ListChangedEventHandler(TracksListChanged);
            _songId = Guid.NewGuid();
            _timer = new Timer(new TimerCallback(TimerUpdate), null, UpdatePeriod, 0);
        }

        private void TracksListChanged(object sender, ListChangedEventArgs e)
        {
            // Only additions are handled; each new track's property events are forwarded through
            // TrackPropertyChanged.
            if (e.ListChangedType == ListChangedType.ItemAdded)
            {
                OnTrackAdded(_tracks[e.NewIndex]);
                _tracks[e.NewIndex].TrackPropertyChanged += new SequencerEventHandler(TrackPropertyChanged);
            }
        }

        public bool IsPlaying
        {
            get { return _isPlaying; }
        }

        public bool IsPaused
        {
            get { return _isPaused; }
        }

        public SequencerTrackCollection SequencerTracks
        {
            get { return _tracks; }
        }

        public long StartPosition
        {
            get { return _millisecondStart; }
            set
            {
                // ensure limits are never outside song boundaries
                _millisecondStart = value;
                // Clamps to 0..EndPosition and pulls the current position forward if it now lies
                // before the start; e.g. with end 60000, setting 70000 stores 60000.
                if (_millisecondStart < 0)
                    _millisecondStart = 0;
                if (_millisecondStart > _millisecondEnd)
                    _millisecondStart = _millisecondEnd;
                if (_milliseconds < _millisecondStart)
                    _milliseconds = _millisecondStart;
                OnSequencerEvent(this, SequencerEventType.SequencerStartChanged);
            }
        }

        public long EndPosition
        {
            get { return _millisecondEnd; }
            set
            {
                // ensure limits are never outside song boundaries
                _millisecondEnd = value;
                // Clamps so the end is never below 0 or below StartPosition, and pulls the current
                // position back if it lies past the new end.
                if (_millisecondEnd < 0)
                    _millisecondEnd = 0;
                if (_millisecondEnd < _millisecondStart)
                    _millisecondEnd = _millisecondStart;
                if (_milliseconds > _millisecondEnd)
                    _milliseconds = _millisecondEnd;
                OnSequencerEvent(this, SequencerEventType.SequencerEndChanged);
            }
        }

        public long CurrentPosition
        {
            get { return _milliseconds; }
        }

        public int Pan
        {
            get { return _balance; }
            set
            {
                // No range check; the setter only stores the value and raises the event, which
                // reconfigures every track.
                _balance = value;
                OnSequencerEvent(this, SequencerEventType.SequencerPanChanged);
            }
        }

        public int Volume
        {
            get { return _volume; }
            set 
            { 
                _volume = value;
                OnSequencerEvent(this, SequencerEventType.SequencerVolumeChanged);
            }
        }

        public float Tempo
        {
            get { return _tempo; }
            set 
            {
                _tempo = value;
                OnSequencerEvent(this, SequencerEventType.SequencerTempoChanged);
            }
        }

        public Guid SongId
        {
            get { return _songId; }
            set { _songId = value; }
        }

        private void TrackPropertyChanged(object sender, SequencerEventArgs e)
        {
            // A moved track raises SequencerTrackMoved first, then the original event is forwarded
            // with the track as sender.
            if (e.EventType == SequencerEventType.TrackMoved)
                OnTrackMoved((SequencerTrack)sender);
            if (SequencerEvent != null)
                SequencerEvent(sender, e);
        }

        protected virtual void OnUpdatePlayPosition()
        {
            if (UpdatePlayPosition != null)
                UpdatePlayPosition(this, EventArgs.Empty);
        }

        protected virtual void OnTrackAdded(SequencerTrack track)
        {
            if (SequencerTrackAdded != null)
                SequencerTrackAdded(this, new SequencerTrackEventArgs(track));
        }

        protected virtual void OnTrackMoved(SequencerTrack track)
        {
            if (SequencerTrackMoved != null)
                SequencerTrackMoved(this, new SequencerTrackEventArgs(track));
        }

        /// <summary>
        /// The sender argument is not used; subscribers always receive this sequencer as sender,
        /// after every track has been reconfigured.
        /// </summary>
        protected virtual void OnSequencerEvent(object sender, SequencerEventType eventType)
        {
            // reconfigure tracks
            foreach (SequencerTrack track in SequencerTracks)
                track.ConfigureTrack();

            if (SequencerEvent != null)
                SequencerEvent(this, new SequencerEventArgs(eventType));
        }

        private List<SequencerTrack> GetTracksToPlay(long millisecond)
        {
            List<SequencerTrack> result = new List<SequencerTrack>();

            // Bounds are inclusive at both ends, and tracks whose IsPlaying is set are skipped, so
            // a running track is not restarted on later ticks.
            foreach (SequencerTrack trackItem in SequencerTracks)
                if ((trackItem.MillisecondPosition <= millisecond) && (trackItem.MillisecondEndPosition >= millisecond) && !trackItem.IsPlaying)
                    result.Add(trackItem);

            return result;
        }

        public void SetPosition(long millisecond)
        {
            // The playing state is captured before Stop clears it; Stop(_isPaused) keeps the
            // position only when already paused.
            bool isPlaying = _isPlaying;

            Stop(_isPaused);

            _milliseconds = millisecond;

            if (!_isPaused)
            {
                if (isPlaying)
                {
                    // Marking the sequencer as paused makes Play skip its rewind, so it resumes
                    // from the position just set.
                    _isPaused = true;
                    Play();
                }
            }
        }

        public void Play()
        {
            // Frees any streams from a previous run, keeping the position when paused; a fresh
            // Play then rewinds to StartPosition.
            Stop(_isPaused);
            
            OnSequencerEvent(this, SequencerEventType.SequencerPlay);

            if (!_isPaused)
                _milliseconds = StartPosition;
            _isPlaying = true;
            _isPaused = false;

            // One tick runs immediately so tracks at the current position start without waiting
            // for the timer; that tick advances the clock by UpdatePeriod first.
            TimerUpdate(null);
            _timer.Start();
        }

        public void Pause()
        {
            // The flag is set before Stop so that Stop(true) keeps the current position.
            _isPaused = true;
            Stop(_isPaused);
            OnSequencerEvent(this, SequencerEventType.SequencerPaused);
        }

        public void Stop()
        {
            Stop(false);
            OnSequencerEvent(this, SequencerEventType.SequencerStopped);
        }

        /// <summary>
        /// Stops the timer, stops every track, frees every handle in _channels and clears the list;
        /// with isPaused false it also rewinds to StartPosition and clears the pause flag.
        /// </summary>
        public void Stop(bool isPaused)
        {
            _timer.Stop();
            {
                _isPlaying = false;

                // reset playback for all tracks
                foreach (SequencerTrack item in SequencerTracks)
                    item.Stop();

                foreach (int item in _channels)
                    Bass.BASS_StreamFree(item);

                // reset playback for all tracks
                foreach (SequencerTrack item in SequencerTracks)
                    item.Stop();

                _channels.Clear();

                if (!isPaused)
                {
                    _milliseconds = StartPosition;
                    _isPaused = false;
                }
            }
        }

        public void Record(ISequencerEncoder encoder, BackgroundWorker worker)
        {
            // Stop rewinds to StartPosition and frees playback streams before recording starts.
            Stop();

            int stream = BassMix.BASS_Mixer_StreamCreate(44100, 2, BASSStream.BASS_STREAM_DECODE);

            long start = StartPosition;
            long end = EndPosition;
            long lastUpdate = 0;
            bool running = true;
            // Bytes of mixer output covering one UpdatePeriod step, so each Encode pulls as much
            // audio as the clock advanced.
            long bytesPerStep = Bass.BASS_ChannelSeconds2Bytes(stream, UpdatePeriod / 1000f);
            encoder.Start(stream);

            while (running)
            {
                start += UpdatePeriod;
                lastUpdate += UpdatePeriod;
                // Progress is reported about once per simulated second, as a percentage of
                // EndPosition rather than of the start-to-end span; e.g. end 60000 and start 30000
                // gives 50.
                if (worker != null && lastUpdate > 1000)
                {
                    worker.ReportProgress(Convert.ToInt32((100D / end) * start), "Mastering {0}% complete");
                    lastUpdate = 0;
                }
                // Streams are created for tracks that come into range at this step, and the
                // encoder then pulls bytesPerStep bytes.
                UpdateStreams(stream, start);

                encoder.Encode(bytesPerStep);
                // EndPosition is read on every step, so the loop ends once the simulated clock
                // reaches it.
                if (start >= EndPosition)
                    running = false;
            }

            encoder.Stop();
            Bass.BASS_StreamFree(stream);
        }

        public byte[] Publish(BackgroundWorker worker)
        {
            // The temporary file is deleted in the finally block whether or not the upload
            // succeeds.
            string mp3file = Path.GetTempFileName();

            Mp3SequencerEncoder encoder = new Mp3SequencerEncoder(mp3file);

            Record(encoder, worker);

            try
            {
                UploadSong upload = UploadSong.Upload(mp3file, worker);
                return GetMasterPostData(upload);
            }
            finally
            {
                if (File.Exists(mp3file))
                    File.Delete(mp3file);
            }
        }

        /// <summary>
        /// Builds an ASCII form body: id and SongId both carry the uploaded TrackId, and Tempo is
        /// formatted invariantly with two decimals (140 becomes "140.00"). Each track adds four
        /// fields numbered from 1, with names and pseudonyms URL-encoded.
        /// </summary>
        private byte[] GetMasterPostData(UploadSong upload)
        {
            StringBuilder result = new StringBuilder();
            result.AppendFormat("id={0}&", upload.TrackId);
            result.AppendFormat("Channelcount={0}&", SequencerTracks.Count);
            result.AppendFormat("SongId={0}&", upload.TrackId);
            result.AppendFormat("Tempo={0}&", Tempo.ToString("0.00", CultureInfo.InvariantCulture));

            int i = 1;
            foreach (SequencerTrack track in SequencerTracks)
            {
                result.Append("trackname" + i + "=" + HttpUtility.UrlEncode(track.Track.TrackInfo.Name) + "&");
                result.Append("trackId" + i + "=" + track.Track.TrackInfo.Id + "&");
                result.Append("trackowner" + i + "=" + HttpUtility.UrlEncode(track.Track.TrackInfo.SubscriberPseudonym) + "&");
                result.Append("trackownerId" + i + "=" + track.Track.TrackInfo.SubscriberId + "&");
                i++;
            }
            // Drops the trailing '&'; there is always one, because each fixed field ends with it.
            result.Remove(result.Length-1, 1);
            return Encoding.ASCII.GetBytes(result.ToString());
        }

        private void TimerUpdate(object state)
        {
            _milliseconds += UpdatePeriod;
            _millisecondsPassed += UpdatePeriod;
            UpdateStreams(_milliseconds);

            // The counter passes 60 after 31 ticks (62 ms of clock), so UpdatePlayPosition fires
            // at that rate.
            if (_millisecondsPassed > 60)
            {
                OnUpdatePlayPosition();
                _millisecondsPassed = 0;
            }

            // Reaching the end calls the public Stop, which rewinds to StartPosition and raises
            // SequencerStopped.
            if (_milliseconds >= EndPosition)
                Stop();
        }

        private void UpdateStreams(long milliseconds)
        {
            UpdateStreams(0, milliseconds);
        }

        /// <summary>
        /// mixerStream selects the output: 0 plays the stream with BASS_ChannelPlay, while a value
        /// below 0 creates it with decode flags and adds it to that mixer. Any other value only
        /// records the handle in _channels.
        /// </summary>
        private void UpdateStreams(int mixerStream, long milliseconds)
        {
            List<SequencerTrack> tracks = GetTracksToPlay(milliseconds);

            BASSStream flags = BASSStream.BASS_DEFAULT;

            // in master mode we add the track to seperate the mixer stream
            if (mixerStream < 0 )
                flags = BASSStream.BASS_STREAM_DECODE;

            int singleStream = 0;

            // A single track's stream is used as it is; two or more tracks get their decode
            // streams added to a new 44.1 kHz stereo mixer, and that mixer is the stream started.
            if (tracks.Count == 1)
            {
                tracks[0].Play();
                singleStream = tracks[0].CreateStream(flags);
                tracks[0].ResetPosition(milliseconds);
                tracks[0].ConfigureTrack();
            }
            else if (tracks.Count > 0)
            {
                // in case multiple tracks are to be played at the same time we need
                // a mixer stream
                singleStream = BassMix.BASS_Mixer_StreamCreate(44100, 2, flags);

                foreach (SequencerTrack track in tracks)
                {
                    track.Play();
                    int stream = track.CreateStream(BASSStream.BASS_STREAM_DECODE);
                    track.ResetPosition(milliseconds);

                    // configure track according to its parameters
                    track.ConfigureTrack();
                    BassMix.BASS_Mixer_StreamAddChannel(singleStream, stream, BASSStream.BASS_DEFAULT);
                    // Each source stream is tracked so Stop frees it along with the mixer.
                    _channels.Add(stream);
                }
            }

            if (singleStream != 0)
            {
                _channels.Add(singleStream);
            
                // start playing the stream
                if (mixerStream == 0)
                {
                    Bass.BASS_ChannelPlay(singleStream, false);
                }
                else if (mixerStream < 0)
                {
                    BassMix.BASS_Mixer_StreamAddChannel(mixerStream, singleStream, BASSStream.BASS_DEFAULT);
                }
            }
        }
    }
}
