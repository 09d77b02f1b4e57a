/*
 * Maps a series XML document into fields by XPath: each Episode element becomes an episode record
 * and the Series element's text fills the plain strings. The helper methods then build grouped
 * seasons, actor records and genre records from those values, so they are called after extraction.
 * CreateSeasonsFromEpisodes also takes season banner entries to choose each season's poster.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Banshee.Collection;
using Banshee.Collection.Database;
using Banshee.Base;
using Banshee.Gui.Dialogs;

using ObvaTo.TheTVDB;
using ObvaTo.TheMovieDB;
using ObvaTo.WebContentExtractor;

namespace ObvaTo.TheTVDB {
    [SourcePath("@@FILE@@")]
    public class XMLEpisodesResults : Extractable {

        [XPath("/Data/Episode")]
        public ExtractorDBEpisodeInfo[] episodes;

        [XPath("/Data/Series/Status/text()")]
        public string Status;

        [XPath("/Data/Series/poster/text()")]
        public string Poster;

        [XPath("/Data/Series/Actors/text()")]
        public string Actors;

        [XPath("/Data/Series/Genre/text()")]
        public string Genres;

        [XPath("/Data/Series/id/text()")]
        public string SeriesID;

        [XPath("/Data/Series/SeriesName/text()")]
        public string SeriesName;

        [XPath("/Data/Series/Rating/text()")]
        public string Rating;

        [XPath("/Data/Series/Overview/text()")]
        public string Overview;

        [XPath("/Data/Series/FirstAired/text()")]
        public string FirstAired;
		
		
        /// <summary>
        /// Builds one season per distinct episode season number, keyed by that number, then assigns
        /// posters from the banners; banners for seasons that have no episodes are ignored.
        /// </summary>
        public Dictionary<int, DatabaseTVSeasonInfo> CreateSeasonsFromEpisodes(ExtractorDBSeasonInfo[] banner_seasons) {
            //I tried first with SortedList, but i took a long time and i don't know why I thought it would be quickly than this.
            Dictionary<int, DatabaseTVSeasonInfo> list = new Dictionary<int, DatabaseTVSeasonInfo>();
            DatabaseTVSeasonInfo season_info;
            
            //We ll create the episode lists
            foreach (DatabaseTVEpisodeInfo episode in episodes) {
                // The first episode seen for a season supplies its TVDBSeasonID; later episodes
                // are only appended, so each season's list keeps document order.
                if (!list.ContainsKey(episode.SeasonNumber)) {
                    season_info = new DatabaseTVSeasonInfo();
                    season_info.SeasonNumber = episode.SeasonNumber;
                    season_info.TheTVDBID = episode.TVDBSeasonID;
                    season_info.episodes = new ArrayList();
                    list[season_info.SeasonNumber] = season_info;
                }
                list[episode.SeasonNumber].episodes.Add(episode);
            }

            DatabaseTVSeasonInfo season;
            //We will try to get seasson posters first in english, than others. In the XLM the language seasson poster don't match with the episodes one
            for (int language=0;language < 2; language++)
            {
                foreach (ExtractorDBSeasonInfo season_banner in banner_seasons) {
                    if (list.ContainsKey(season_banner.SeasonNumber))
                    {
                        season = list[season_banner.SeasonNumber];
                        // Pass 0 takes English banners; pass 1 takes a non-English banner only
                        // when its season has no English banner at all, so an English banner wins
                        // wherever one exists.
                        if (language == 0 && season_banner.X_Language == "en" || 
                            language == 1 && season_banner.X_Language != "en" &&
                            !Array.Exists(banner_seasons, other => other.SeasonNumber == season_banner.SeasonNumber && other.X_Language == "en"))
                        {
                            if (season.Poster == null || season.Poster.Length == 0)
                                season.Poster = season_banner.Poster;
                            // Among eligible banners the shorter Poster string is kept, e.g.
                            // lengths 40 then 32 leave the 32-character one; the empty check
                            // before it lets the first banner fill a season with no poster.
                            if (season.Poster.Length > season_banner.Poster.Length)  
                                season.Poster = season_banner.Poster;
                        }
                    }
                }
            
            }
            return list;
        }
        
        /// <summary>
        /// Actors text is '|'-separated, so '|Ann|Bob|' yields empty pieces at both ends that are
        /// skipped, giving two records with Role Actor; null Actors gives an empty list.
        /// </summary>
        public ArrayList CreateActors()
        {
            ArrayList actors = new ArrayList();
            string[] actor_names = (Actors ?? string.Empty).Split('|');
            DatabasePersonInfo actor;
            foreach (string actor_name in actor_names)
            {
                if (actor_name != string.Empty) //we found this error actor_names=string.Empty
                {
                    actor = new DatabasePersonInfo();
                    actor.Name = actor_name;
                    actor.Role = "Actor";
                    actors.Add(actor);
                }
            }
            return actors;
        }
        
        /// <summary>
        /// Each non-empty piece becomes one genre with only Name set; repeated names are not
        /// merged.
        /// </summary>
        public ArrayList CreateGenres()
        {
            ArrayList genre_list = new ArrayList();
            // Same '|' format as actors; no genre text gives an empty list.
            string[] genre_names = (Genres ?? string.Empty).Split('|');
            DatabaseGenreInfo genre;
            foreach (string genre_name in genre_names)
            {
                if (genre_name != string.Empty) //And we also found error genre_names= string.Empty
                {
                    genre = new DatabaseGenreInfo();
                    genre.Name = genre_name;
                    genre_list.Add(genre);
                }
            }
            return genre_list;
        }    
    }
}
