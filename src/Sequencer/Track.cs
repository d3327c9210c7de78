/*
 * Holds one audio track's encoded bytes in memory and renders a waveform image from them.
 * LoadFromDrarinex picks a local file or a server response as the source, and Load copies it into
 * _data while reporting progress. UpdateWaveFormFromStream then decodes _data to set the length
 * fields and fill the waveform frames that GetImage draws. Static members run a single preview
 * stream for all instances under a lock on the type, and parse track ids out of link HTML.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.ComponentModel;
using System.Collections;
using Un4seen.Bass;
using Un4seen.Bass.Misc;
using drarinex.shared.Entities;

namespace drarinex.shared.Sequencer
{
    public class Track
    {
        private WaveForm2 _waveForm;
        /// <summary>
        /// Seconds of audio per waveform frame, read only while the waveform is built in Load; 0.01
        /// gives 100 frames per second of audio.
        /// </summary>
        private float _resolution = 0.01f;
        private byte[] _data;
        private long _length;
        private float _lengthInSeconds;
        TrackInfo _trackInfo;

        public Track()
        {
            InitializeWaveForm();
        }

        public void InitializeWaveForm()
        {
            // configure the waveform object
            _waveForm = new WaveForm2(string.Empty, new WAVEFORMPROC(WaveProgress), null);
            // The black background matches the colour GetImage makes transparent, so only the wave
            // and markers remain visible.
            _waveForm.FrameResolution = 0.1f;
            _waveForm.CallbackFrequency = 2000;
            _waveForm.ColorBackground = Color.Black;
            _waveForm.ColorLeft = Color.LightGreen;
            _waveForm.ColorLeftEnvelope = Color.Green;
            _waveForm.ColorRight = Color.LightGreen;
            _waveForm.ColorRightEnvelope = Color.Green;
            _waveForm.ColorMarker = Color.Red;
            _waveForm.DrawWaveForm = WaveForm2.WAVEFORMDRAWTYPE.HalfMono;
            _waveForm.DrawMarker = WaveForm2.MARKERDRAWTYPE.Line | WaveForm2.MARKERDRAWTYPE.Name;
            _waveForm.MarkerLength = 0.75f;
            _waveForm.RenderStart(true, BASSStream.BASS_DEFAULT);
        }

        public float Resolution
        {
            get { return _resolution; }
            set { _resolution = value; }
        }

        public long LengthInBytes
        {
            get { return _length; }
        }

        public float LengthInSeconds
        {
            get { return _lengthInSeconds; }
        }

        public long LengthInMilliseconds
        {
            // Example: 2.5 seconds gives 2500.
            get { return Convert.ToInt64(1000f * _lengthInSeconds); }
        }

        public byte[] Buffer
        {
            get { return _data; }
        }

        public TrackInfo TrackInfo
        {
            get { return _trackInfo; }
        }

        private void Load(string id, Stream stream, BackgroundWorker worker)
        {
            // Relies on stream.Length, so the stream must support it.
            Load(id, stream, stream.Length, worker);
        }

        /// <summary>
        /// Fetches the track info using id parsed as a Guid, then copies the stream into _data. The
        /// stream is closed even when reading fails, and the waveform is built only after a
        /// successful read.
        /// </summary>
        private void Load(string id, Stream stream, long streamLength, BackgroundWorker worker)
        {
            try
            {
                _trackInfo = TrackInfo.GetTrackbyGuid(new Guid(id));
                if (worker != null)
                    worker.ReportProgress(0, _trackInfo);

                using (MemoryStream data = new MemoryStream())
                {
                    byte[] bytes = new byte[16834];
                    long i = 0;

                    // the reported length may be unknown (-1), so read until the stream ends
                    while (streamLength < 0 || i < streamLength)
                    {
                        int count = bytes.Length;
                        // Reads are capped at the remaining byte count so no more than
                        // streamLength bytes are taken; a read of 0 ends the loop early.
                        if (streamLength >= 0 && streamLength - i < count)
                            count = (int)(streamLength - i);

                        int bytesRead = stream.Read(bytes, 0, count);
                        if (bytesRead <= 0)
                            break;

                        data.Write(bytes, 0, bytesRead);
                        i += bytesRead;

                        // Progress is reported only for a known positive length; e.g. 50000 of
                        // 100000 bytes reports 50.
                        if (worker != null && streamLength > 0)
                            worker.ReportProgress(Convert.ToInt32((100D / streamLength) * i));
                    }

                    _data = data.ToArray();
                }
            }
            finally
            {
                stream.Close();
            }
            UpdateWaveFormFromStream();
        }

        /// <summary>
        /// Empty while no preview is playing; IsPreviewTrackPlaying reads only this, so it stays
        /// true until StopPreview even if the stream has finished.
        /// </summary>
        private static string _previewTrackId = string.Empty;
        /// <summary>
        /// -1 marks that there is no preview stream; the value is shared by all instances.
        /// </summary>
        private static int _previewStream = -1;

        public static bool IsPreviewTrackPlaying
        {
            get { return !string.IsNullOrEmpty(_previewTrackId); }
        }

        public static void PreviewTrack(string id)
        {
            lock (typeof(Track))
            {
                // Asking for the track that is already previewing does nothing; otherwise the
                // previous stream is stopped and freed before the new one starts.
                if (id == _previewTrackId)
                    return;
                if (_previewStream != -1)
                {
                    Bass.BASS_ChannelStop(_previewStream);
                    Bass.BASS_StreamFree(_previewStream);
                }

                _previewStream = Bass.BASS_StreamCreateURL(string.Format("{0}song_manager.php?track_id={1}&playflash=YOUR_PLAYFLASH_KEY", "http://www.mixsite.example/quadrangle/", id), 0, BASSStream.BASS_STREAM_RESTRATE, null, 0);
                Bass.BASS_ChannelPlay(_previewStream, true);
                _previewTrackId = id;
            }
        }

        public static void StopPreview()
        {
            lock (typeof(Track))
            {
                if (_previewStream != -1)
                {
                    Bass.BASS_ChannelStop(_previewStream);
                    Bass.BASS_StreamFree(_previewStream);
                    _previewStream = -1;
                    _previewTrackId = string.Empty;
                }
            }
        }

        public static string ExtractTrackIdFromMixTrackHtml(string html)
        {
            if (!html.ToUpper().StartsWith("<A"))
                return string.Empty;
            string s = "href=\"drarinex://";
            int startIndex = html.IndexOf(s);
            if (startIndex == -1)
                return string.Empty;
            startIndex += s.Length;
            int length = (html.IndexOf("\"", startIndex)) - startIndex;
            return html.Substring(startIndex, length);
        }

        /// <summary>
        /// Takes the arguments inside jackplayer( ... ); and returns the fourth with its first and
        /// last characters removed; e.g. jackplayer(1,2,3,'xyz'); gives xyz. At least four
        /// comma-separated arguments are expected.
        /// </summary>
        public static string ExtractTrackIdFromPlayTrackHtml(string html)
        {
            if (!html.ToUpper().StartsWith("<A"))
                return string.Empty;
            string s = "javascript:jackplayer(";
            int startIndex = html.IndexOf(s);
            if (startIndex == -1)
                return string.Empty;
            startIndex += s.Length;
            int length = (html.IndexOf(");", startIndex)) - startIndex;
            string value = html.Substring(startIndex, length);
            string[] values = value.Split(',');
            return values[3].Substring(1, values[3].Length - 2);
        }

        /// <summary>
        /// Decodes _data once to set the length fields, then reads it in Resolution-sized chunks
        /// and stores one value per chunk as the waveform's frame data.
        /// </summary>
        private void UpdateWaveFormFromStream()
        {
            // start recording
            _waveForm.RenderStartRecording(1, 1, 1);

            // retrieve the waveform data from pointer/memory
            int stream = Bass.BASS_StreamCreateFile(_data, 0, _data.Length, BASSStream.BASS_STREAM_DECODE);
            _length = Bass.BASS_ChannelGetLength(stream);
            _lengthInSeconds = (float)Bass.BASS_ChannelBytes2Seconds(stream, _length);

            // we need to know how much we read each time to get the timing right
            int read = (int)Bass.BASS_ChannelSeconds2Bytes(stream, Resolution);
            // Bytes per frame; e.g. at 44.1 kHz 16-bit stereo and 0.01 s this is 1764, giving a
            // 441-int buffer.
            _waveForm.Wave.bpf = read;

            // read the complete thing and add to the waveform data
            int[] peakLevels = new int[read / 4];
            ArrayList peaks = new ArrayList();

            // Each call fills up to read bytes into peakLevels, and the returned count becomes the
            // next request size, so the loop ends once the decoder returns 0 or less.
            read = Bass.BASS_ChannelGetData(stream, ref peakLevels[0], read);

            while (read > 0)
            {
                // add values for both channels
                if (read > 0)
                {
                    ArrayList bytes = new ArrayList();
                    // Only the first two 32-bit values of the chunk are packed, in order, into one
                    // 64-bit frame value.
                    bytes.AddRange(BitConverter.GetBytes(peakLevels[0]));
                    bytes.AddRange(BitConverter.GetBytes(peakLevels[1]));
                    peaks.Add(BitConverter.ToInt64((byte[])bytes.ToArray(typeof(byte)), 0));
                }
                read = Bass.BASS_ChannelGetData(stream, ref peakLevels[0], read);
            }

            _waveForm.Wave.chans = 2;
            _waveForm.Wave.resolution = Resolution;
            _waveForm.Wave.data = (long[])peaks.ToArray(typeof(long));

            // release the stream
            Bass.BASS_StreamFree(stream);
        }

        /// <summary>
        /// Progress callback required by the WaveForm2 constructor; it does nothing.
        /// </summary>
        private static void WaveProgress(int framesDone, int framesTotal, TimeSpan elapsedTime, bool finished)
        {
            // deactivate feedback
        }

        public Bitmap GetImage(int width, int height)
        {
            Bitmap image = _waveForm.CreateBitmap(width, height, -1, -1, true);
            image.MakeTransparent(Color.Black);

            return image;
        }

        public static Track LoadFromDrarinex(string id, BackgroundWorker worker)
        {
            // otherwise download from Drarinex
            Stream stream = null;
            long contentLength = 0;

            // An existing local path is read directly and its id replaced with a fixed value for
            // the track info lookup. Anything else is requested from the server, whose
            // ContentLength may be -1 when unknown, a case Load handles.
            if (File.Exists(id))
            {
                stream = new FileStream(id, FileMode.Open, FileAccess.Read);
                contentLength = stream.Length;
                id = "bf1ad66232e206246f457cea2291ae38";
            }
            else
            {
                // request the track data from Drarinex
                HttpWebResponse response = Requester.GetResponse(string.Format("song_manager.php?track_id={0}&playflash=YOUR_PLAYFLASH_KEY", id));
                stream = response.GetResponseStream();
                contentLength = response.ContentLength;
            }

            Track track = new Track();
            track.Load(id, stream, contentLength, worker);
            return track;
        }
    }
}
