/*
 * Genre record whose Name the XPath-driven extractor fills from the text content of the matched
 * node.
 */
using ObvaTo.WebContentExtractor;

using Hyena;
using Banshee.Collection;
using Banshee.Collection.Database;

namespace ObvaTo.IMDB
{
    public class ExtractorDBGenreInfo : DatabaseGenreInfo {
        [XPath("text()")]
        public string X_Name {
            get { return Name; }
            set { Name = value; }
        }
    }
}
