/*
 * Keeps a list of Track objects and finds tracks by name. CreateTrack adds a track to the end,
 * then returns its position using the same name search that FindTrack uses.
 */
using System.Collections.Generic;

namespace Lorvetro
{
    class Sync
    {
        private List<Track> tracks;

        public Sync()
        {
            tracks = new List<Track>();
        }
        public List<Track> Tracks
        {
            get { return tracks; }
            set { tracks = value; }
        }

        public int TrackCount
        {
            get { return tracks.Count; }
        }

        public int CreateTrack(string name)
        {
            Track t = new Track(name);
            tracks.Add(t);
            // Gives the first index with that name, so if the name is already used this is the
            // earlier track's index, not the new one's.
            return FindTrack(name);
        }
        
        public int FindTrack(string n)
        {
            int idx = -1;
            if (tracks != null)
                 idx = tracks.FindIndex(tk => tk.name == n);
            return idx;
        }
    }
}
