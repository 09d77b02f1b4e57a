/*
 * Fills an episode record from an episode node in the TV database reply. Each property reads and
 * writes an inherited field, and its XPath attribute names the child node that supplies the value.
 */
using Banshee.Collection.Database;
using ObvaTo.WebContentExtractor;

namespace ObvaTo.TheTVDB
{


    public class ExtractorDBEpisodeInfo : DatabaseTVEpisodeInfo
    {
        /// <summary>
        /// The paths are relative, so they are resolved against each episode node rather than the
        /// document root.
        /// </summary>
        [XPath("id/text()", 0)]
            public int X_TheTVDBID { get { return(tvdb_episode_id); } set { tvdb_episode_id = value; } }

        [XPath("seriesid/text()", 0)]
            public int X_TVDBSeriesID { get { return(tvdb_series_id); } set { tvdb_series_id = value; } }

        [XPath("seasonid/text()", 0)]
            public int X_TVDBSeasonID { get { return (tvdb_season_id); } set { tvdb_season_id = value; } }

        [XPath("IMDB_ID/text()")]
            public string X_IMDBID      { get { return (imdb_id); } set { imdb_id = value; } }

        [XPath("EpisodeName/text()")]
            public string X_Name { get { return (episode_name); } set { episode_name = value; } }

        /// <summary>
        /// Season and episode numbers carry the same second attribute argument, 0, as the id
        /// properties.
        /// </summary>
        [XPath("SeasonNumber/text()", 0)]
            public int X_SeasonNumber         { get { return (season_number); } set { season_number = value; } }

        [XPath("EpisodeNumber/text()", 0)]
            public int X_EpisodeNumber        { get { return (episode_number); } set { episode_number = value; } }

        [XPath("Overview/text()")]
            public string X_Synopsis  { get { return (synopsis); } set { synopsis = value; } }

        [XPath("FirstAired/text()")]
            public string X_ReleaseDate     { get { return (release_date); } set { release_date = value; } }
 
        [XPath("GuestStars/text()")]
            public string X_GuestStars      { get { return (guest_stars); } set { guest_stars = value; } }

        /// <summary>
        /// Unlike the other int properties, the three airs-before and airs-after properties give no
        /// second attribute argument.
        /// </summary>
        [XPath("airsafter_season/text()")]
            public int X_AirsAfterSeason    { get { return (airs_after_season); } set { airs_after_season = value; } }

        [XPath("airsbefore_season/text()")]
            public int X_AirsBeforeSeason    { get { return (airs_before_season); } set { airs_before_season = value; } }

        [XPath("airsbefore_episode/text()")]
            public int X_AirsBeforeEpisode    { get { return (airs_before_episode); } set { airs_before_episode = value; } }

        /// <summary>
        /// The "filename" node fills the poster field.
        /// </summary>
        [XPath("filename/text()")]
            public string X_Poster  { get { return (poster); } set { poster = value; } }

        }

}
