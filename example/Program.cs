// The caller's part, in short: log on, list the subscriber's tracks, load two, arrange them, master them
// to a file and publish them, against the drarinex site (or its stand-in, through the proxy on this machine).
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using drarinex.shared.Dialogs;
using drarinex.shared.Entities;
using drarinex.shared.Helpers;
using drarinex.shared.Sequencer;

namespace Example
{
    /// <summary>Answers OK with the user name and password from the command line once, then Cancel.</summary>
    internal class ArgumentsLogonDialog : ILogonDialog
    {
        private int _shown = 0;

        public ArgumentsLogonDialog(string username, string password)
        {
            Username = username;
            Password = password;
        }

        public string Username { get; private set; }
        public string Password { get; private set; }

        public object TryLogon()
        {
            return null;
        }

        public DialogResult ShowDialog()
        {
            return _shown++ == 0 ? DialogResult.OK : DialogResult.Cancel;
        }

        public void Confirm()
        {
        }
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("usage: example.exe USER PASSWORD MASTER-FILE");
                return 2;
            }
            ProxyHelper.UseProxy = true;

            SubscriberInfo subscriber = SubscriberInfo.Logon(new ArgumentsLogonDialog(args[0], args[1]));
            if (subscriber == null)
            {
                Console.WriteLine("not logged on");
                return 1;
            }
            Console.WriteLine("logged on as {0}", subscriber.Pseudonym);
            foreach (TrackInfo info in subscriber.Tracks)
                Console.WriteLine("  track {0}", info);

            Sequencer sequencer = new Sequencer();
            foreach (TrackInfo info in subscriber.Tracks.Take(2))
            {
                Track track = TrackLoader.Current.LoadTrack(Requester.MangleGuid(info.FlashId), null);
                Console.WriteLine("loaded {0}: {1} ms", track.TrackInfo.Name, track.LengthInMilliseconds);
                // each track starts halfway through the one before
                long position = sequencer.SequencerTracks.Select(t => t.MillisecondPosition + t.Track.LengthInMilliseconds / 2).LastOrDefault();
                sequencer.SequencerTracks.Add(new SequencerTrack(sequencer, track, position));
            }
            sequencer.EndPosition = sequencer.SequencerTracks.Max(t => t.MillisecondEndPosition);

            sequencer.Record(new Mp3SequencerEncoder(args[2]), null);
            Console.WriteLine("mastered {0} ms to {1}: {2} bytes", sequencer.EndPosition, args[2], new FileInfo(args[2]).Length);

            Console.WriteLine("published: {0}", Encoding.ASCII.GetString(sequencer.Publish(null)));
            return 0;
        }
    }
}
