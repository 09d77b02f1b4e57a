/*
 * Declares an empty class with only a parameterless constructor; it holds no state and compares
 * nothing.
 */
using Hyena.Data.Sqlite;
using System.Web;
using System.Net.Security;

using Hyena;

using Banshee.Sources;
using Banshee.Playlists;
using Banshee.PlaybackController;
using Banshee.Collection ;
using Banshee.Collection.Database;

namespace ObvaTo
{
        public class TVShowsComparerEpisode 
        {
                public TVShowsComparerEpisode(){}
        }
}
