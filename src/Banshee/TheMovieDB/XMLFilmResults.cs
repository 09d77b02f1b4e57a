/*
 * Holds film search results extracted from XML, keeping only movie nodes that have an id and type
 * 'movie'.
 */
using ObvaTo.WebContentExtractor;

namespace Banshee.TheMovieDB
{
    [SourceURL ("http://api.themoviedb.org/2.1/Movie.search/en/xml/@@APIKEY@@/@@TITLE@@")]
    public class XMLFilmResults : Extractable
    {
        [XPath ("//movie[id and type='movie']")]
        public ExtractorDBFilmInfo [] films;
    }
}
