/*
 * Maps a film search reply from the movie database service, collecting each movie element that has
 * an id child and a type of 'movie'.
 */
namespace ObvaTo.TheMovieDB
{
    [ObvaTo.WebContentExtractor.SourceURL("http://api.themoviedb.org/2.1/Movie.search/en/xml/@@APIKEY@@/@@TITLE@@")]
    public class XMLFilmResults: ObvaTo.WebContentExtractor.Extractable
    {
        [ObvaTo.WebContentExtractor.XPath("//movie[id and type='movie']")]
        public ExtractorDBFilmInfo[] films;
    }
}
