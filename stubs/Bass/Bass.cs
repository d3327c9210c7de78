// Stand-in for the BASS audio library and its Bass.Net wrapper (Un4seen.Bass): only the members that
// drarinex.shared calls. It does the work in memory: streams decode 16-bit PCM WAV data, mixers sum
// their channels; there is no sound device, so playing a channel only marks it.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Un4seen.Bass
{
    [Flags]
    public enum BASSStream
    {
        BASS_DEFAULT = 0,
        BASS_STREAM_RESTRATE = 0x80000,
        BASS_STREAM_DECODE = 0x200000
    }

    public static class Bass
    {
        private static readonly Dictionary<int, Channel> _channels = new Dictionary<int, Channel>();
        private static int _lastHandle = 0;

        // handles have the high bit set, as the real library's do; 0 is failure
        internal static int NewHandle()
        {
            return unchecked((int)0x80000000) | System.Threading.Interlocked.Increment(ref _lastHandle);
        }

        internal static int Add(Channel channel)
        {
            int handle = NewHandle();
            lock (_channels)
                _channels[handle] = channel;
            return handle;
        }

        internal static Channel Get(int handle)
        {
            Channel channel;
            lock (_channels)
                _channels.TryGetValue(handle, out channel);
            return channel;
        }

        /// <summary>
        /// The real library loads the plugin file and gives 0 when it can't; this stub loads
        /// nothing and gives a new handle for any file.
        /// </summary>
        public static int BASS_PluginLoad(string file)
        {
            return NewHandle();
        }

        /// <summary>
        /// Only 16-bit PCM WAV data opens here, and the flags are ignored. The real library also
        /// decodes other formats such as MP3, and a stream made without BASS_STREAM_DECODE plays on
        /// the output device.
        /// </summary>
        public static int BASS_StreamCreateFile(byte[] memory, long offset, long length, BASSStream flags)
        {
            WaveChannel channel = WaveChannel.Parse(memory, (int)offset, (int)length);
            return channel == null ? 0 : Add(channel);
        }

        /// <summary>Gives a handle for the URL without fetching it: it plays silence.</summary>
        public static int BASS_StreamCreateURL(string url, int offset, BASSStream flags, Delegate proc, int user)
        {
            return Add(new WaveChannel(new byte[0], 0, 0, 44100, 2));
        }

        public static bool BASS_StreamFree(int handle)
        {
            lock (_channels)
                return _channels.Remove(handle);
        }

        /// <summary>
        /// A channel made with BASS_STREAM_DECODE is marked playing here, whereas the real library
        /// refuses to play a decoding channel.
        /// </summary>
        public static bool BASS_ChannelPlay(int handle, bool restart)
        {
            return SetPlaying(handle, true);
        }

        public static bool BASS_ChannelStop(int handle)
        {
            return SetPlaying(handle, false);
        }

        private static bool SetPlaying(int handle, bool playing)
        {
            Channel channel = Get(handle);
            if (channel == null)
                return false;
            channel.Playing = playing;
            return true;
        }

        public static long BASS_ChannelGetLength(int handle)
        {
            Channel channel = Get(handle);
            return channel == null ? -1 : channel.Length;
        }

        public static long BASS_ChannelSeconds2Bytes(int handle, double pos)
        {
            Channel channel = Get(handle);
            return channel == null ? -1 : (long)(pos * channel.Frequency) * channel.FrameSize;
        }

        public static double BASS_ChannelBytes2Seconds(int handle, long pos)
        {
            Channel channel = Get(handle);
            return channel == null ? -1 : (double)(pos / channel.FrameSize) / channel.Frequency;
        }

        /// <summary>
        /// A position past the end is clamped to the end and succeeds here; the real library fails
        /// for it.
        /// </summary>
        public static bool BASS_ChannelSetPosition(int handle, long pos)
        {
            Channel channel = Get(handle);
            if (channel == null || pos < 0)
                return false;
            channel.SetPosition(pos);
            return true;
        }

        /// <summary>Volume 0..100 and pan -100..100 apply to the data handed out; -1 leaves one as it is.</summary>
        public static bool BASS_ChannelSetAttributes(int handle, int freq, int volume, int panning)
        {
            Channel channel = Get(handle);
            if (channel == null)
                return false;
            if (volume != -1)
                channel.Volume = volume;
            if (panning != -1)
                channel.Pan = panning;
            return true;
        }

        /// <summary>The next bytes of the channel; -1 at its end.</summary>
        public static int BASS_ChannelGetData(int handle, byte[] buffer, int length)
        {
            Channel channel = Get(handle);
            if (channel == null)
                return -1;
            int[] samples = new int[length / 2];
            int count = channel.Read(samples, samples.Length);
            if (count <= 0)
                return -1;
            for (int i = 0; i < count; i++)
            {
                short sample = Channel.Clip(samples[i]);
                buffer[2 * i] = (byte)sample;
                buffer[2 * i + 1] = (byte)(sample >> 8);
            }
            return 2 * count;
        }

        public static unsafe int BASS_ChannelGetData(int handle, ref int buffer, int length)
        {
            byte[] data = new byte[length];
            int read = BASS_ChannelGetData(handle, data, length);
            fixed (int* target = &buffer)
            {
                if (read > 0)
                    Marshal.Copy(data, 0, (IntPtr)target, read);
            }
            return read;
        }
    }

    /// <summary>A source of 16-bit samples, interleaved by channel.</summary>
    internal abstract class Channel
    {
        internal int Frequency;
        internal int Chans;
        internal int Volume = 100;
        internal int Pan = 0;
        internal bool Playing;

        internal int FrameSize
        {
            get { return 2 * Chans; }
        }

        internal abstract long Length { get; }

        internal abstract void SetPosition(long bytes);

        /// <summary>Reads up to count samples unchanged; the number read, 0 at the end.</summary>
        protected abstract int ReadRaw(int[] samples, int count);

        /// <summary>Reads up to count samples with the channel's volume and pan applied.</summary>
        internal int Read(int[] samples, int count)
        {
            count = ReadRaw(samples, count - count % Chans);
            for (int i = 0; i < count; i++)
            {
                int gain = Volume;
                if (Chans == 2)
                    gain = gain * (i % 2 == 0 ? Math.Min(100, 100 - Pan) : Math.Min(100, 100 + Pan)) / 100;
                samples[i] = samples[i] * gain / 100;
            }
            return count;
        }

        internal static short Clip(int sample)
        {
            return (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, sample));
        }
    }

    /// <summary>A stream over the data of a 16-bit PCM WAV file.</summary>
    internal class WaveChannel : Channel
    {
        private byte[] _data;
        private int _start;
        private int _length;
        private int _position;

        internal WaveChannel(byte[] data, int start, int length, int frequency, int chans)
        {
            _data = data;
            _start = start;
            _length = length;
            Frequency = frequency;
            Chans = chans;
        }

        /// <summary>The stream over a RIFF WAV file's data chunk; null for what isn't 16-bit PCM WAV.</summary>
        internal static WaveChannel Parse(byte[] file, int offset, int length)
        {
            if (file == null || length < 12 || Encoding.ASCII.GetString(file, offset, 4) != "RIFF"
                || Encoding.ASCII.GetString(file, offset + 8, 4) != "WAVE")
                return null;
            int end = offset + length, chans = 0, frequency = 0, bits = 0;
            for (int chunk = offset + 12; chunk + 8 <= end; )
            {
                string id = Encoding.ASCII.GetString(file, chunk, 4);
                int size = BitConverter.ToInt32(file, chunk + 4);
                if (id == "fmt " && BitConverter.ToInt16(file, chunk + 8) == 1)
                {
                    chans = BitConverter.ToInt16(file, chunk + 10);
                    frequency = BitConverter.ToInt32(file, chunk + 12);
                    bits = BitConverter.ToInt16(file, chunk + 22);
                }
                else if (id == "data" && bits == 16)
                {
                    size = Math.Min(size, end - chunk - 8);
                    return new WaveChannel(file, chunk + 8, size - size % (2 * chans), frequency, chans);
                }
                chunk += 8 + size + size % 2;
            }
            return null;
        }

        internal override long Length
        {
            get { return _length; }
        }

        internal override void SetPosition(long bytes)
        {
            _position = (int)Math.Min(_length, bytes - bytes % FrameSize);
        }

        protected override int ReadRaw(int[] samples, int count)
        {
            count = Math.Min(count, (_length - _position) / 2);
            for (int i = 0; i < count; i++, _position += 2)
                samples[i] = BitConverter.ToInt16(_data, _start + _position);
            return count;
        }
    }
}
