/*
 * Exercises the entity layer against the site that TestSite starts in this process:
 * authentication, logon through a dialog, a subscriber's tracks, track lookup by GUID, error
 * reports and song upload. TestLogonDialog gives SubscriberInfo.Logon either a stored logon object
 * or credentials it accepts only once. The constructor reads TestSite.Site, so the site is running
 * before any test reaches it. Several tests log on and so replace SubscriberInfo.Current, and
 * later calls such as the upload run as that subscriber.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using drarinex.shared.Dialogs;
using drarinex.shared.Entities;
using drarinex.shared.Exceptions;
using drarinex.shared.Sequencer;
using Xunit;

namespace drarinex.shared.Tests
{
    /// <summary>A logon dialog that answers OK with its credentials once, then Cancel.</summary>
    internal class TestLogonDialog : ILogonDialog
    {
        /// <summary>
        /// Returned by TryLogon; when it is set, the logon test expects Logon to return it without
        /// showing the dialog.
        /// </summary>
        internal object Stored;
        /// <summary>
        /// Counts ShowDialog calls, because only the first call can answer OK.
        /// </summary>
        internal int Shown;
        /// <summary>
        /// Set by Confirm; the logon test expects Logon to call it after a successful dialog logon.
        /// </summary>
        internal bool Confirmed;

        internal TestLogonDialog(string username, string password)
        {
            Username = username;
            Password = password;
        }

        public string Username { get; set; }
        public string Password { get; set; }

        public object TryLogon()
        {
            return Stored;
        }

        public DialogResult ShowDialog()
        {
            // The pre-increment makes the first call see 1. A null Username gives Cancel even
            // then, so a dialog built with null credentials always cancels.
            return ++Shown == 1 && Username != null ? DialogResult.OK : DialogResult.Cancel;
        }

        public void Confirm()
        {
            Confirmed = true;
        }
    }

    public class EntitiesTests
    {
        public EntitiesTests()
        {
            // Reading Site starts the site on first use, so every test in this class talks to a
            // running site.
            Assert.NotNull(TestSite.Site);
        }

        [Fact]
        public void AuthenticateGivesTheSubscriberOrTheSitesError()
        {
            SubscriberInfo alice = SubscriberInfo.Authenticate("alice", "secret");
            Assert.Equal("Alice", alice.Pseudonym);
            Assert.Equal("f2df75f564504dd6b3ed666d8fe5e2ec", alice.GuidAsString);
            Assert.Equal("EUR", alice.Currency);
            // A pseudonym with a non-ASCII letter and an ampersand must come back from the site
            // fully decoded.
            Assert.Equal("Zo\u00eb & Co", SubscriberInfo.Authenticate("zoe & co", "rain").Pseudonym);

            DrarinexException error = Assert.Throws<DrarinexException>(() => SubscriberInfo.Authenticate("alice", "wrong"));
            Assert.Equal("Unknown user name or wrong password.", error.Message);
        }

        [Fact]
        public void LogonTakesAStoredLogonOrAsksTheDialog()
        {
            SubscriberInfo bob = SubscriberInfo.Authenticate("bob", "hunter2");
            TestLogonDialog stored = new TestLogonDialog(null, null) { Stored = bob };
            // On the stored path, Logon returns the stored object itself and sets Current, and
            // Shown stays 0.
            Assert.Same(bob, SubscriberInfo.Logon(stored));
            Assert.Same(bob, SubscriberInfo.Current);
            Assert.Equal(0, stored.Shown);

            TestLogonDialog cancelled = new TestLogonDialog(null, null);
            // With no stored logon and a cancelled dialog, Logon gives null after showing the
            // dialog once.
            Assert.Null(SubscriberInfo.Logon(cancelled));
            Assert.Equal(1, cancelled.Shown);

            TestLogonDialog dialog = new TestLogonDialog("alice", "secret");
            SubscriberInfo alice = SubscriberInfo.Logon(dialog);
            Assert.Equal("Alice", alice.Pseudonym);
            Assert.Same(alice, SubscriberInfo.Current);
            Assert.True(dialog.Confirmed);
        }

        [Fact]
        public void TracksAreThoseOfTheSubscriber()
        {
            // other tests may have uploaded songs of alice's
            List<TrackInfo> tracks = SubscriberInfo.Authenticate("alice", "secret").Tracks;
            // Beat must come before Bass at the head of the list.
            Assert.Equal(new[] { "Beat", "Bass" }, tracks.Take(2).Select(t => t.Name));
            Assert.All(tracks, t => Assert.Equal("Alice", t.SubscriberPseudonym));

            TrackInfo pad = SubscriberInfo.Authenticate("bob", "hunter2").Tracks.Single();
            Assert.Equal("Pad", pad.Name);
            Assert.Equal(120f, pad.Tempo);
            Assert.Equal(2, pad.SubscriberId);
            Assert.Equal("Bob", pad.SubscriberPseudonym);
        }

        [Fact]
        public void GetTrackByGuidFindsTheTrackOrThrows()
        {
            // A 32-digit GUID string without dashes parses in the plain digits format.
            TrackInfo beat = TrackInfo.GetTrackbyGuid(new Guid("bf1ad66232e206246f457cea2291ae38"));
            Assert.Equal("Beat", beat.Name);
            Assert.Equal(1, beat.Id);

            // A fresh random GUID matches no track, so the lookup throws instead of returning
            // null.
            Assert.Throws<DrarinexException>(() => TrackInfo.GetTrackbyGuid(Guid.NewGuid()));
        }

        [Fact]
        public void ErrorReportReachesTheSite()
        {
            // Logging on first sets Current before the report is sent.
            TestSite.LogOn("alice", "secret");
            Error.SendErrorReport("<error>it broke</error>");

            Assert.Contains("<error>it broke</error>", TestSite.Site.ErrorReports);
        }

        [Fact]
        public void UploadedSongIsServedUnderItsTrackId()
        {
            TestSite.LogOn("alice", "secret");
            // The upload works on a temporary copy of pad.wav, which is deleted at the end.
            string file = Path.GetTempFileName();
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pad.wav"), file, true);

            UploadSong upload = UploadSong.Upload(file, null);

            // 32 characters is the length of a GUID written without dashes or braces.
            Assert.Equal(32, upload.TrackId.Length);
            // Loading the new id through the shared TrackLoader must give back exactly the
            // uploaded bytes.
            Assert.Equal(File.ReadAllBytes(file), TrackLoader.Current.LoadTrack(upload.TrackId, null).Buffer);
            File.Delete(file);
        }
    }
}
