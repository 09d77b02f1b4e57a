/*
 * Maps season XML onto a TV season record. XPath expressions are attached for the season number,
 * banner path and language, and the first two properties write straight into the season_number and
 * poster fields.
 */
using Hyena.Data.Sqlite;
using System.Web;
using System.Net.Security;

using Hyena;

using Banshee.Sources;
using Banshee.Collection ;
using Banshee.Collection.Database;

using ObvaTo.WebContentExtractor;

namespace ObvaTo.TheTVDB
{
        public class ExtractorDBSeasonInfo : DatabaseTVSeasonInfo
    {
	[WebContentExtractor.XPath ("Season/text()")]
	public int X_SeasonNumber {
	    get { return season_number; }
	    set { season_number = value; }
	}

	[WebContentExtractor.XPath ("BannerPath/text()")]
	public string X_Poster {
	    get { return poster; }
	    set { poster = value; }
	}

	[WebContentExtractor.XPath ("Language/text()")]
	public string X_Language;
    }

}
