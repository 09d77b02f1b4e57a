/*
 * Declares how the extractor maps movie records to objects. The SourceURL placeholders take the
 * API key and an id, and each XPath field receives the nodes its expression selects, relative to
 * the matched movie element. The imdb variant reuses the same result mapping with a different
 * lookup address.
 */
using ObvaTo.WebContentExtractor;

namespace ObvaTo.TheMovieDB
{
    [SourceURL ("http://api.themoviedb.org/2.1/Movie.getInfo/en/xml/@@APIKEY@@/@@TMDBID@@")]
    public class XMLFilmExtendedResults : Extractable
    {
        /// <summary>
        /// Only movie elements with an id child and type 'movie' become results.
        /// </summary>
        [XPath("//movie[id and type='movie']")]
        public XMLFilmExtendedResult [] results;
    }

    [SourceURL ("http://api.themoviedb.org/2.1/Movie.imdbLookup/en/xml/@@APIKEY@@/@@IMDB@@")]
    public class XMLFilmExtendedResultsImdb : XMLFilmExtendedResults
    {
    }
    
    public class XMLFilmExtendedResult: ExtractorDBFilmInfo {
        
        [XPath ("trailer/text()")]
        public string X_Trailer;

        [XPath ("categories/category[@type=\"genre\"]")]
        public ExtractorDBGenreInfo[] X_Genres;

        [XPath ("cast/person[@job=\"Director\" or @job=\"Actor\"]")]
        public ExtractorDBPersonInfo[] X_Persons;

        /// <summary>
        /// Stores straight into the inherited Runtime, so the extracted runtime needs no separate
        /// copy.
        /// </summary>
        [XPath ("runtime/text()")]
        public string X_Runtime {
            get { return Runtime; }
            set { Runtime = value; }
        }
    }

    public class ExtractorDBPosterInfo
    {
        [XPath ("@type")]
        public string type;

        [XPath ("@url")]
        public string url;

        [XPath ("@size")]
        public string size;

        [XPath ("@width")]
        public string width;

        [XPath ("@height")]
        public string height;
    }
}
