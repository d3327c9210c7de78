/*
 * Ogg variant: runs oggenc2.exe, reading standard input ("-") and writing to the constructor's
 * filename through -o.
 */
namespace drarinex.shared.Sequencer
{
    public class OggSequencerEncoder : BassSequencerEncoder
    {
        public OggSequencerEncoder(string filename) : base(filename)
        {
        }

        public override string CommandLineArguments
        {
            get { return string.Format("oggenc2.exe - -o \"{0}\"",this.Filename); }
        }
    }
}
