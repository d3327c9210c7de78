// Stand-in for the BASS audio library's encoder add-on (Un4seen.Bass.AddOn.Enc): the encoder program
// named in the command line is not run; what BASS_Encode_Write hands it is written as a 16-bit PCM WAV
// file to the file that the command line names last, in quotes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Un4seen.Bass.AddOn.Enc
{
    [Flags]
    public enum BASSEncode
    {
        BASS_ENCODE_PAUSE = 0x20
    }

    public static class BassEnc
    {
        private static readonly Dictionary<int, BinaryWriter> _encoders = new Dictionary<int, BinaryWriter>();

        public static int BASS_Encode_Start(int handle, string cmdline, BASSEncode flags, Delegate proc, int user)
        {
            Channel channel = Bass.Get(handle);
            int close = cmdline.LastIndexOf('"');
            int open = close > 0 ? cmdline.LastIndexOf('"', close - 1) : -1;
            if (channel == null || open < 0)
                return 0;

            BinaryWriter writer = new BinaryWriter(File.Create(cmdline.Substring(open + 1, close - open - 1)));
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            writer.Write(0);
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)channel.Chans);
            writer.Write(channel.Frequency);
            writer.Write(channel.Frequency * channel.FrameSize);
            writer.Write((short)channel.FrameSize);
            writer.Write((short)16);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(0);

            int encoder = Bass.NewHandle();
            lock (_encoders)
                _encoders[encoder] = writer;
            return encoder;
        }

        public static bool BASS_Encode_Write(int handle, byte[] buffer, int length)
        {
            BinaryWriter writer;
            lock (_encoders)
                if (!_encoders.TryGetValue(handle, out writer))
                    return false;
            writer.Write(buffer, 0, length);
            return true;
        }

        /// <summary>Finishes the WAV file: its sizes go into the header.</summary>
        public static bool BASS_Encode_Stop(int handle)
        {
            BinaryWriter writer;
            lock (_encoders)
            {
                if (!_encoders.TryGetValue(handle, out writer))
                    return false;
                _encoders.Remove(handle);
            }
            int length = (int)writer.BaseStream.Length;
            writer.Seek(4, SeekOrigin.Begin);
            writer.Write(length - 8);
            writer.Seek(40, SeekOrigin.Begin);
            writer.Write(length - 44);
            writer.Close();
            return true;
        }
    }
}
