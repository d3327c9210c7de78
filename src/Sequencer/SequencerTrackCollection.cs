/*
 * Lets each track announce its removal before it leaves the list: RemoveItem and ClearItems call
 * RaiseRemoving while the track is still present, then let BindingList remove it.
 */
using System.ComponentModel;

namespace drarinex.shared.Sequencer
{
    public class SequencerTrackCollection : BindingList<SequencerTrack>
    {
        protected override void RemoveItem(int index)
        {
            this[index].RaiseRemoving();
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            foreach (SequencerTrack track in this)
                track.RaiseRemoving();
            base.ClearItems();
        }
    }
}
