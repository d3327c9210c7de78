/*
 * MP3 variant: runs Lame.exe, reading from standard input ("-") and writing to the path given to
 * the constructor.
 */
namespace drarinex.shared.Sequencer
{
    public class Mp3SequencerEncoder : BassSequencerEncoder
    {
        public Mp3SequencerEncoder(string filename) : base(filename)
        {
        }

        public override string CommandLineArguments
        {
            get { return string.Format("Lame.exe --nohist --noreplaygain --preset fast medium - \"{0}\"",this.Filename); }
        }
    }
}
