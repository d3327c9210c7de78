/*
 * A process-wide singleton that caches loaded tracks by id. LoadTrack returns the cached track, or
 * loads it from the server and stores it. The lock guards only the dictionary, not the load
 * itself. Two threads asking for the same uncached id may therefore both load it, and the later
 * store replaces the earlier entry.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace drarinex.shared.Sequencer
{
    public class TrackLoader
    {
        private static TrackLoader _current = new TrackLoader();
        private TrackLoader()
        { }

        private Dictionary<string, Track> _trackCache = new Dictionary<string, Track>();

        public static TrackLoader Current
        {
            get { return _current; }
        }

        public Track LoadTrack(string id, BackgroundWorker trackLoaderWorker)
        {
            Track track;

            bool cached = false;

            lock (_trackCache)
            {
                if (_trackCache.ContainsKey(id))
                {
                    cached = true;
                }
            }

            if (cached)
            {
                lock (_trackCache)
                    track = _trackCache[id];
            }
            else
            {
                // Runs outside the lock, so slow downloads do not block lookups of other ids.
                track = Track.LoadFromDrarinex(id, trackLoaderWorker);

                lock (_trackCache)
                    _trackCache[id] = track;
            }

            return track;
        }
    }
}
