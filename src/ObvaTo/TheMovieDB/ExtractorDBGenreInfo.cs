/*
 * Genre record that the XPath extractor fills from a node's attributes: name goes to Name and url
 * goes to TheMovieDbId.
 */
using ObvaTo.WebContentExtractor;

using Hyena;
using Banshee.Collection;
using Banshee.Collection.Database;

namespace ObvaTo.TheMovieDB
{
    public class ExtractorDBGenreInfo : DatabaseGenreInfo {
        [XPath("@name")]
        public string X_Name {
            get { return Name; }
            set { Name = value; }
        }

        [XPath("@url")]
        public string X_TheMovieDbId {
            get { return TheMovieDbId; }
            set { TheMovieDbId = value; }
        }
    }
}
