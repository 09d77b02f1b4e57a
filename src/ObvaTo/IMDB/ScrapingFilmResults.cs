/*
 * Maps an HTML title search, with the title put in for @@TITLE@@, to films read from each //p/b
 * element.
 */
using ObvaTo.WebContentExtractor;

namespace ObvaTo.IMDB
{    
    [SourceURL ("http://akas.imdb.com/find?s=tt;q=@@TITLE@@", SourceDocFormat.HTML)]
    public class ScrapingFilmResults : Extractable {
        [XPath("//p/b")]
        public ScrapingDBFilmInfo[] popular_films; 
    }
}
