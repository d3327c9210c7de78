/*
 * Feeds a mixer channel's sample data into an external command-line encoder through the BASS
 * encoding add-on. Subclasses supply the command line. The constructor loads the bassenc plugin.
 * Start then binds the channel and creates the encoder, each Encode call pulls a block of data
 * from the channel and writes it to the encoder, and Stop ends encoding. Start must come before
 * Encode and Stop, because they use the handles Start stores.
 */
using System.Runtime.InteropServices;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Enc;

namespace drarinex.shared.Sequencer
{
    public abstract class BassSequencerEncoder : ISequencerEncoder
    {
        private string _filename;
        private int _encoder;
        private int _mixerStream;

        #region ISequencerEncoder Members



        public abstract string CommandLineArguments { get;}

        public BassSequencerEncoder(string filename)
        {
            Bass.BASS_PluginLoad("bassenc.dll");

            _filename = filename;
        }
        public string Filename
        {
            get { return _filename; }
        }

        public void Start(int stream)
        {
            _mixerStream = stream;
            // Creates the encoder in the paused state. Data reaches it only through the explicit
            // writes in Encode.
            _encoder = BassEnc.BASS_Encode_Start(stream, this.CommandLineArguments, BASSEncode.BASS_ENCODE_PAUSE, null, 0);
        }

        /// <summary>
        /// bytes is the size of the block pulled from the mixer channel and handed to the encoder
        /// in this call.
        /// </summary>
        public void Encode(long bytes)
        {
            byte[] data = new byte[bytes];

            GCHandle pinnedData = GCHandle.Alloc(data, GCHandleType.Pinned);

            try
            {
                Bass.BASS_ChannelGetData(_mixerStream, data, data.Length);

                BassEnc.BASS_Encode_Write(_encoder, data, data.Length);
            }
            finally
            {
                pinnedData.Free();
            }

        }

        public void Stop()
        {
            BassEnc.BASS_Encode_Stop(_encoder);
        }
        #endregion
    }
}
