/*
 * An encoder's three calls: Start with an int stream, Encode with a long byte count, and Stop.
 */
namespace drarinex.shared.Sequencer
{
    public interface ISequencerEncoder
    {
        void Start(int stream);

        void Encode(long bytes);

        void Stop();
    }
}
