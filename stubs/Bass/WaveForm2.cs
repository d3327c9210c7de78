// Stand-in for Bass.Net's waveform renderer (Un4seen.Bass.Misc.WaveForm2): it keeps the levels that its
// caller records into Wave and draws them; it renders no file of its own.
using System;
using System.Drawing;

namespace Un4seen.Bass.Misc
{
    public delegate void WAVEFORMPROC(int framesDone, int framesTotal, TimeSpan elapsedTime, bool finished);

    public class WaveForm2
    {
        public enum WAVEFORMDRAWTYPE
        {
            Stereo,
            Mono,
            HalfMono
        }

        [Flags]
        public enum MARKERDRAWTYPE
        {
            None = 0,
            Line = 1,
            Name = 2
        }

        /// <summary>
        /// The recorded levels: bpf bytes of audio a frame, each frame's long holding two 32-bit words,
        /// each word a left and a right 16-bit level.
        /// </summary>
        public class WaveBuffer
        {
            public int bpf;
            public int chans;
            public float resolution;
            public long[] data;
        }

        private WaveBuffer _wave;

        public WaveForm2(string fileName, WAVEFORMPROC proc, object win)
        {
        }

        public float FrameResolution { get; set; }
        public int CallbackFrequency { get; set; }
        public Color ColorBackground { get; set; }
        public Color ColorLeft { get; set; }
        public Color ColorLeftEnvelope { get; set; }
        public Color ColorRight { get; set; }
        public Color ColorRightEnvelope { get; set; }
        public Color ColorMarker { get; set; }
        public WAVEFORMDRAWTYPE DrawWaveForm { get; set; }
        public MARKERDRAWTYPE DrawMarker { get; set; }
        public float MarkerLength { get; set; }

        public WaveBuffer Wave
        {
            get { return _wave; }
        }

        /// <summary>With no file to render, there is nothing to start.</summary>
        public bool RenderStart(bool background, BASSStream flags)
        {
            return false;
        }

        /// <summary>Starts a new, empty Wave for the caller to record into.</summary>
        public bool RenderStartRecording(int channel, int length, int resolution)
        {
            _wave = new WaveBuffer();
            return true;
        }

        /// <summary>
        /// Draws the frames from frameStart to frameEnd (-1: the first, the last) across the width: for each
        /// column, a line up from the bottom as high as the frame's largest level, on ColorBackground.
        /// </summary>
        public Bitmap CreateBitmap(int width, int height, int frameStart, int frameEnd, bool highQuality)
        {
            long[] data = _wave == null || _wave.data == null ? new long[0] : _wave.data;
            if (frameStart < 0)
                frameStart = 0;
            if (frameEnd < 0 || frameEnd >= data.Length)
                frameEnd = data.Length - 1;
            int frames = frameEnd - frameStart + 1;

            Bitmap bitmap = new Bitmap(width, height);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (Pen pen = new Pen(ColorLeft))
            {
                graphics.Clear(ColorBackground);
                for (int x = 0; x < width && frames > 0; x++)
                {
                    long frame = data[frameStart + (long)x * frames / width];
                    int level = 0;
                    for (int shift = 0; shift < 64; shift += 16)
                        level = Math.Max(level, Math.Abs((int)(short)(frame >> shift)));
                    graphics.DrawLine(pen, x, height - 1, x, height - 1 - (height - 1) * level / short.MaxValue);
                }
            }
            return bitmap;
        }
    }
}
