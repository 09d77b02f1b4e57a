/*
 * Music identification that hands each track to one LastFMSource, created with the identifier, and
 * returns whether that source's search succeeded.
 */
using Hyena;
using Mono.Unix;
using Banshee.Base;
using Banshee.Collection;
using Banshee.Collection.Database;
using Banshee.Configuration;
using ObvaTo.LastFM;

namespace ObvaTo
{
    public class MusicIdentifier : MediaIdentifier
    {

        LastFMSource source = new LastFMSource ();

        public MusicIdentifier ()
        {
        }

        public bool Search (DatabaseTrackInfo db_track)
        {
            return source.Search (db_track);
        }
    }
}
