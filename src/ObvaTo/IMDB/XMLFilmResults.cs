/*
 * Describes how to map IMDB title-search XML into film info, keeping only results whose title type
 * is feature.
 */
using Hyena;

namespace ObvaTo.IMDB
{
	// For the IMDB XML plugin
	[ObvaTo.WebContentExtractor.SourceURL("http://webservice.imdb.com/?Action=Search&Title=@@TITLE@@")]
	public class XMLFilmResults : ObvaTo.WebContentExtractor.AmazonAuthExtractable
	{
		[ObvaTo.WebContentExtractor.XPath("//_:TitleResult[_:TitleType='feature']")]
		public ExtractorDBFilmInfo[] films;
	}
}
