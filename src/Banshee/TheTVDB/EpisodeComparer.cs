                              /*
                               * Orders TV episodes by release date with the newest first. The
                               * public IComparer entry casts both objects to episode info and
                               * compares their ReleaseDate strings once parsed as dates.
                               */
                              using System;
using System.Collections;

using Banshee.Collection.Database;

namespace Banshee.TheTVDB
{
    public class EpisodeComparer : IComparer
    {
        private int CompareDates (string x, string y)
        {
            DateTime DateX = DateTime.Parse (x);
            DateTime DateY = DateTime.Parse (y);
            
            // The order is reversed so later dates sort ahead, e.g. 2010-05-01 before 2009-12-31.
            if (DateX > DateY)
                return -1;
            else if (DateX < DateY)
                return 1;
            else
                return 0;
        }

        private int Compare (DatabaseTVEpisodeInfo x, DatabaseTVEpisodeInfo y)
        {
            return CompareDates (x.ReleaseDate, y.ReleaseDate);
        }

        public int Compare (object x, object y)
        {
            return Compare (x as DatabaseTVEpisodeInfo, y as DatabaseTVEpisodeInfo);
        }
    }
}
