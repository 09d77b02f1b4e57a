/*
 * Declares the classes the web content extractor fills from a TheMovieDB XML movie search, whose
 * URL template carries @@apikey@@ and @@query@@ placeholders.
 */
using ObvaTo.WebContentExtractor;

namespace Banshee.Brarodex.Providers.TheMovieDB
{
    /*Example of how repreaated elements get extracted*/
    [SourceURLAttribute("http://api.themoviedb.org/2.1/Movie.search/en/xml/@@apikey@@/@@query@@")]
    public class MovieSearchResults : ObvaTo.WebContentExtractor.Extractable
    {
        /// <summary>
        /// Keeps only movie nodes whose type is 'movie' and whose id is non-empty; each match
        /// becomes one Movie whose XPaths are read relative to that node.
        /// </summary>
        [XPathAttribute("OpenSearchDescription/movies/movie[type/text()='movie' and string-length(id/text())>0]")]
        public Movie[] movies;
    }
    public class Movie
    {
        [XPathAttribute("id/text()")]
        public string id;
        [XPathAttribute("name/text()")]
        public string name;
        [XPathAttribute("alternative_name/text()")]
        public string alternative_name;
        [XPathAttribute("imdb_id/text()")]
        public string imdb_id;
        [XPathAttribute("overview/text()")]
        public string overview;
        /// <summary>
        /// The XML element is named released, but it is stored as release_date.
        /// </summary>
        [XPathAttribute("released/text()")]
        public string release_date;
        [XPathAttribute("images/image")]
        public Image[] images;
    }
    /*Example of how repeated elements with multiple attributes are mapped*/
    public class Image
    {
        /// <summary>
        /// Each field reads an attribute of one image node.
        /// </summary>
        [XPathAttribute("@url")]
        public string url;
        [XPathAttribute("@type")]
        public string type;
        [XPathAttribute("@size")]
        public string size;
    }
}
