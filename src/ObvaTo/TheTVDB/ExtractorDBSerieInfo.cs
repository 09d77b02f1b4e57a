using Banshee.Collection.Database;
using ObvaTo.WebContentExtractor;

namespace ObvaTo.TheTVDB
{
    /// <summary>
    /// A series found by TheTVDB's series search, mapped from one Series node onto the base
    /// class's properties.
    /// </summary>
    public class ExtractorDBSerieInfo : DatabaseTVSerieInfo
    {
        [XPath("seriesid/text()", 0)]
            public int X_TheTVDBID { get { return (TheTVDBID); } set { TheTVDBID = value; } }

        [XPath("SeriesName/text()")]
            public string X_Name { get { return (Name); } set { Name = value; } }

        [XPath("FirstAired/text()")]
            public string X_ReleaseDate { get { return (ReleaseDate); } set { ReleaseDate = value; } }

        [XPath("IMDB_ID/text()")]
            public string X_IMDBID { get { return (IMDBID); } set { IMDBID = value; } }

        [XPath("Overview/text()")]
            public string X_Synopsis { get { return (Synopsis); } set { Synopsis = value; } }

        /// <summary>
        /// Other names of the series, joined with '|', often with bars at both ends.
        /// </summary>
        [XPath("AliasNames/text()")]
            public string X_AliasNames;
    }
}
