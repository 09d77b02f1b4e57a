using ObvaTo.WebContentExtractor;

namespace ObvaTo.TheTVDB
{
    /// <summary>
    /// The series whose names match a search, one per Series node.
    /// </summary>
    [SourceURL ("http://www.thetvdb.com/api/GetSeries.php?seriesname=@@SERIESNAME@@")]
    public class XMLSeriesResults : Extractable
    {
        [XPath ("/Data/Series")]
        public ExtractorDBSerieInfo [] series;
    }

    /// <summary>
    /// The season posters of a series record's banners.xml. Wide season banners are left out, so
    /// each season gets a poster-shaped picture.
    /// </summary>
    [SourcePath ("@@FILE@@")]
    public class XMLBannersResults : Extractable
    {
        [XPath ("/Banners/Banner[BannerType='season' and not(BannerType2='seasonwide')]")]
        public ExtractorDBSeasonInfo [] seasons;
    }
}
