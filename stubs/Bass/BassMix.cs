// Stand-in for the BASS audio library's mixer add-on (Un4seen.Bass.AddOn.Mix): a mixer hands out the
// sum of what its channels give from the moment they are added, clipped to 16 bits.
using System.Collections.Generic;

namespace Un4seen.Bass.AddOn.Mix
{
    public static class BassMix
    {
        public static int BASS_Mixer_StreamCreate(int freq, int chans, BASSStream flags)
        {
            return Bass.Add(new MixerChannel(freq, chans));
        }

        public static bool BASS_Mixer_StreamAddChannel(int handle, int channel, BASSStream flags)
        {
            MixerChannel mixer = Bass.Get(handle) as MixerChannel;
            Channel source = Bass.Get(channel);
            if (mixer == null || source == null)
                return false;
            lock (mixer.Sources)
                mixer.Sources.Add(source);
            return true;
        }
    }

    internal class MixerChannel : Channel
    {
        internal readonly List<Channel> Sources = new List<Channel>();

        internal MixerChannel(int frequency, int chans)
        {
            Frequency = frequency;
            Chans = chans;
        }

        // a mixer goes on for ever, silent where its channels have ended
        internal override long Length
        {
            get { return -1; }
        }

        internal override void SetPosition(long bytes)
        {
        }

        protected override int ReadRaw(int[] samples, int count)
        {
            int[] source = new int[count];
            System.Array.Clear(samples, 0, count);
            lock (Sources)
            {
                foreach (Channel channel in Sources)
                {
                    int read = channel.Read(source, count);
                    for (int i = 0; i < read; i++)
                        samples[i] += source[i];
                }
            }
            for (int i = 0; i < count; i++)
                samples[i] = Clip(samples[i]);
            return count;
        }
    }
}
