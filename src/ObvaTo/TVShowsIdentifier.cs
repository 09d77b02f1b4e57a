using System;
using System.Text;
using System.IO;
using System.Web;
using System.Collections;
using System.Text.RegularExpressions;
using System.Collections.Generic;

using Banshee.Collection;
using Banshee.Collection.Database;
using Banshee.Base;
using Banshee.Gui.Dialogs;

using Hyena.Collections;

using Mono.Unix;

using ObvaTo.TheTVDB;
using ObvaTo.TheMovieDB;
using ObvaTo.WebContentExtractor;

namespace ObvaTo
{
    /// <summary>
    /// Identifies TV episodes from file names and writes series, season and track records; only the
    /// first data source is consulted for extended details.
    /// </summary>
    public class TVShowsIdentifier : MediaIdentifier
    {
        #region Properties
        /// <summary>
        /// Cache of extended series keyed by TheTVDB id, filled by SearchExtendedInformation under
        /// a lock on this instance.
        /// </summary>
        protected Dictionary<int, object> extended_series;
        #endregion

        public TVShowsIdentifier() : base() 
        {
            extended_series = new Dictionary<int, object>();
            data_sources.Add(new ObvaTo.TheTVDB.TheTVDBSource());
        }

        protected override VideoNature SupportedVideoNature
        {
            get { return VideoNature.TVShow; }
        }

        /// <summary>
        /// Files below 25,000,000 bytes are not treated as TV shows.
        /// </summary>
        protected override long MinFileSize { get { return 25000000; } }

        public static int IsTVShow (string file_name, out string possible_name)
        {
            VideoDetails details;
            return IsTVShow(file_name, out details, out possible_name);
        }

        public static string CutSpecialNamesTV (string filename)
        {
            // Runs of three or more %XX escapes collapse to one dash before single escapes are
            // blanked two lines below, so the order of these replacements matters.
            filename = Regex.Replace (filename, "%[A-Z0-9]+%[A-Z0-9]+(%[A-Z0-9]+)+", "-");
            filename = Regex.Replace (filename, @"[_][_][_]*", "-");
            filename = Regex.Replace (filename, @"[=][=]+", "-");
            filename = Regex.Replace (filename, @"['][']+", "-");
            filename = Regex.Replace (filename, @"%[a-z0-9A-Z0-9][a-z0-9A-Z0-9]", " ");
            // Strips codec and format tokens such as "x264", "5.1", "1280x720" and "720p" so their
            // digits are not read as season or episode numbers.
            string full_reg = @"[HXhx][ \.\-]*264|([^a-zA-Z0-9]|^)(5[\.\,]1|7[\.\,]1)([^a-zA-Z0-9]|$)|[0-9][0-9][0-9]+[xX][0-9][0-9][0-9]+|[0-9][0-9][0-9]+[Pp]";
            filename = Regex.Replace (filename, full_reg, " ");
            //remove years
            filename = MediaIdentifier.RemoveYear(filename,false);
            return filename;
        }

        //Search for Name, if filename contain an episode_number with format name s01e01 it will corresponde to a TVSerie
        //Otherwise it is a generic video o possible a movie
        public static int IsTVShow (string filename, out VideoDetails details, out string possible_name)
        {
            details = new VideoDetails ();
            possible_name = "";

            filename = CutSpecialNamesTV(filename);
        
            //Try to find most of the video details first

            for (int subsearch=1;subsearch<=2;subsearch++)
            {
                //Split path in folders
                string[] path_parts = filename.Split(new char[]{'/','\\'});
                int ret_value = 0;
                for (int j= 0; j<path_parts.Length;j++)
                {
                    string[] parts = path_parts[j].Split (new char[]{'(', ')', '[', ']', '{', '}', '#'});
                    for (int i = 0; i < parts.Length; i++) {
                        string roman_conv = MediaIdentifier.ConvertRomanicNumbers(parts[i]);
                        //ignore short names
                        if (roman_conv.Length >= 3) {
                            string ep_info;

                            //We know most special special chars are not part of the first searc,
                            //so we clean them here to avoid complicating more the regex expresions
                            //This function leaves also unknown characters without removing.
                            string good_part = MediaIdentifier.CutSpecialNames (roman_conv, false, true);
                            int is_part = IsTVShowPart (good_part, details, out ep_info);

                            //We may find episode details without knowing what serie they belong to
                            if (is_part == subsearch) {

                                //just in case. it could be somewhere with LESS information.
                                //we don't replace allways, only if the name substring found
                                //allow us to asume this is the correct episode
                                string name_cleaned = BasicCleanTVShow (roman_conv);
                                // The episode token is looked up in the cleaned name but cut out
                                // of roman_conv, past the separators that the cleaning trimmed
                                // from its start; when the cleaning shifted other positions the
                                // index may not line up, and a miss (-1) leaves the part untouched.
                                int index_ep = name_cleaned.IndexOf(ep_info);
                                if (index_ep >= 0)
                                {
                                    index_ep += roman_conv.Length - roman_conv.TrimStart(" .,-_:+|{[()]}~".ToCharArray()).Length;
                                    roman_conv = roman_conv.Substring(0,index_ep) + "[]" + roman_conv.Substring(index_ep+ep_info.Length);
                                    parts[i]= roman_conv;
                                    if (ret_value == 0)
                                        ret_value = subsearch;
                                }
                            }
                        }
                    }
                    path_parts[j] = string.Join("[]", parts);
                }

                if (ret_value > 0)
                {
                    // An episode with no season, such as "Show - 05 -", is taken as season 1.
                    if (details.SeasonNo == "" && details.EpisodeNo != "") {
                        details.SeasonNo = "1";
                    }
                    //Rejoin the path. The Serie Name go to possible_name
                    possible_name = string.Join("\\",path_parts);
                    return ret_value;
                }

            }
        
            return 0;
        }
        
        public static string BasicCleanTVShow(string file_name)
        {
            // Remove % fields (unknows characters
            string cleaned = Regex.Replace(file_name,"%[A-Z0-9][A-Z0-9]","   ");
        
            //We also clean common separators
            cleaned = Regex.Replace(cleaned, @"\.|,|-|_|:|[ ]|\+|\||\{|\[|\(|\)|\]|\}|~", " ");
            cleaned = cleaned.Trim();
        
            //We try to convert roman numbers to digits
            cleaned = MediaIdentifier.ConvertRomanicNumbers(cleaned);
        
            return cleaned;
        }

        /// <summary>
        /// Returns 1, 2 or 0 like IsTVShow; serie_info_string receives the matched text so the
        /// caller can cut it out.
        /// </summary>
        public static int IsTVShowPart(string file_name, VideoDetails details, out string serie_info_string)
        {
            serie_info_string = "";
            Match match;
            
            //Search for specific structure ".... - 01 - ...." x264-Iona
            match = Regex.Match(file_name, @"[-]([0-9][0-9])[-]");
            //Search for anime codes
            if (match.Success)
            {
                details.IsTVEpisode = true;
                details.EpisodeNo = match.Groups[1].Value;
                serie_info_string = file_name.Substring(match.Index, match.Length);
            }
        
            string cleaned = BasicCleanTVShow(file_name);
        
            string[] reg = new string[] {
                @"[s][e]?[a]?[s]?[o]?[n]?[ ]*([0-9]{1,2})[ ]*[e][p]?[i]?[s]?[o]?[d]?[e]?[ ]*([0-9]{1,2})([ ]+|$)",
                @"([0-9]{1,2})[ ]*x[ ]*([0-9]{1,2})([ ]+|$)",
                @"(^|[ ])(sais|seas|serie|livre)[a-z]*[ ]*([0-9]+)[ ]+([0-9]+)",
                @"(^|[ ])(sais|seas|serie|livre)[a-z]*[ ]*([0-9]+)",
                @"[ ]+s[ ]*([0-9]+)[ ]*ep[ ]*([0-9]+)([ ]|$)",
                @"[ ]+s[ ]*([0-9]+)",
                @"(complet[a-z]*[ ]+serie|serie[a-z]*[ ]+complet[a-z]*)",
                @"(^|[ ])([0-9]+)[ ]*(sais|seas|serie|stag)",
                @"(^|[ ])t([0-9]+)",
                @"(^|[ ])([0]?[0-9])([0-9][0-9])([ ]|$)",
                @"(^|[ ])([0-9][0-9]?)[ ]+([0-9][0-9]?)([ ]|$)",
                @"(^|[ ])ep[a-z]*[ ]*([0-9]+)([ ]|$)",
                @"(^|[ ])(epis[o]?[d]?[e]?|epis[o]?[d]?[i]?[o]?|temp[o]?[r]?[a]?[d]?[a]?|stag[i]?[o]?[n]?[i]?)([ ]|$)",
                @"[-]([0-9][0-9])[-]"};
        
            // Parallel tables per pattern in reg: season and episode give the capture group to
            // read, -1 meaning none, and strong returns 1 (strong) rather than 2 (weak). The tables
            // have 13 entries and reg has 14, so the last pattern is never tried in the loop.
            int[] season = new int[] {1,1,3,3,1,1,-1,2,2,2,2,-1,-1};
            int[] episode = new int[] {2,2,4,-1,2,-1,-1,-1,-1,3,3,2,-1};
            bool[] strong = new bool[] {true,true,true,true,true,false,true,true,false,false,false,false,false};
        
            //Search a Serie name and details
            for (int i = 0;i<season.Length;i++)
            {
                // Patterns are tried in order and the first match wins, so the specific forms like
                // "s01e02" and "1x02" must stay ahead of the loose digit ones.
                match = Regex.Match(cleaned.ToLower(), reg[i]);
                if (match.Success)
                {
                    details.IsTVEpisode = true;
                    // Match positions from the lower-cased string are used on cleaned, which works
                    // because ToLower keeps the same length here.
                    serie_info_string = cleaned.Substring(match.Index,match.Length);
                    // "complete" only counts when it is past the start (> 0), and it marks the
                    // whole season with "All" unless the pattern also captures an episode.
                    if (cleaned.ToLower().IndexOf("complete") > 0)
                    {
                        details.EpisodeNo = "All";
                    }
                    if (season[i] >= 0)
                        details.SeasonNo = match.Groups[season[i]].Value;
                    if (episode[i] >= 0)
                        details.EpisodeNo = match.Groups[episode[i]].Value;
        
                    if (strong[i])
                        return 1;
                    return 2;
                }
            }
        
            // Only the dash form ("-01-") matched: a weak marker, an episode with no season.
            return serie_info_string != "" ? 2 : 0;
        }

        

        #region Public Override Methods

        public override object CreateDatabaseObjectFromResult(CResult result)
        {
            DatabaseTVSerieInfo tv_serie = new DatabaseTVSerieInfo();
            tv_serie.ReleaseDate = result.released;
            tv_serie.thetvdb_id = result.internal_id;
            tv_serie.IMDBID = result.imdb;
            tv_serie.Name = result.result;

            return tv_serie;
        }

        public override string GetImdb(object result)
        {
            DatabaseTVSerieInfo tv_serie = result as DatabaseTVSerieInfo;
            if (tv_serie != null)
                return tv_serie.IMDBID;
            return null;
        }

        public override int GetInternalId(object result)
        {
            DatabaseTVSerieInfo tv_serie = result as DatabaseTVSerieInfo;
            if (tv_serie != null)
                return tv_serie.TheTVDBID;
            return 0;
        }


        public override void FetchVideoIdentifier(string filename, DatabaseVideosIdentified video_identification)
        {	
            //Condition to check if it is a tv show part is already made by VideoIdentify and we make it again
            video_identification.Type = VideoNature.TVShow;

            VideoDetails details;
            string possible_name;
            int is_tvshow = IsTVShow(filename, out details, out possible_name);
            if (is_tvshow >= 1) {
                int number;

                // A failed parse leaves 0, so non-numeric values such as "All" are stored as "0".
                int.TryParse (details.EpisodeNo, out number);
                video_identification.EpisodeNo = number.ToString ();

                int.TryParse (details.SeasonNo, out number);
                video_identification.SeasonNo = number.ToString ();
            }
        }

        public override object SearchExtendedInformation(object serie)
        {
            DatabaseTVSerieInfo serie_info = serie as DatabaseTVSerieInfo;
            if (serie_info != null) {

                // The lock keeps the cache check and its fill atomic so concurrent lookups don't
                // add the same id twice.
                lock (this) {
                    if (serie_info.TheTVDBID > 0) {
                        if (extended_series.ContainsKey (serie_info.TheTVDBID))
                            return extended_series[serie_info.TheTVDBID];
                        serie_info = data_sources[0].GetMoreInfo(serie) as DatabaseTVSerieInfo;
                        // Only results with a positive id are cached; others are fetched again on
                        // each call.
                        if (serie_info != null && serie_info.TheTVDBID > 0) {
                            extended_series.Add (serie_info.TheTVDBID, serie_info);
                        }
                        return serie_info;
                    } else
                        return data_sources[0].GetMoreInfo(serie);
                }
            } else
                return null;
        }

        public override bool WriteResult(DatabaseTrackInfo db_track, object result, DatabaseVideosIdentified video_identified)
        {
            //Useful to record again. Thise is not the case, it is a new writing in db
            DatabaseTVSerieInfo db_serie = null;
            if (result is DatabaseTVEpisodeInfo) {
                DatabaseTVEpisodeInfo episode_result = result as DatabaseTVEpisodeInfo;
                video_identified.SeasonNo = episode_result.season_number.ToString ();
                video_identified.EpisodeNo = episode_result.episode_number.ToString ();
                db_serie = episode_result.serie;
            } else
                db_serie = result as DatabaseTVSerieInfo;

            // Must run first: it sets db_serie.DbId, which is used for the season below. The lock
            // keeps the identification's other threads from writing the same series meanwhile.
            lock (this)
                WriteSerieInformation(db_serie);

            // Null when the series has no seasons: the track is then not written.
            DatabaseTVSeasonInfo db_season = UpdateTrackInformation(db_serie, db_track, video_identified);
            if (db_season == null)
                return false;
            db_season.SeriesID = db_serie.DbId;
            db_season.TitleSort = NameCleaner.FilterTitle (db_serie.Name.Trim ());
            
            // Reuses an existing season row for the same series and number instead of adding a
            // duplicate.
            DatabaseTVSeasonInfo other_db_season = DatabaseTVSeasonInfo.FindBySerieAndSeason(db_serie.DbId, db_season.SeasonNumber);
            if (other_db_season == null)
                db_season.Save();
            else 
                db_season.DbId = other_db_season.DbId;

            // The track is saved before SaveExtendedAlbum so that AlbumId is final.
            db_track.Save (false);

            WriteEpisodeInformation(db_serie, db_season, db_track);

            db_serie.SaveExtendedAlbum(db_season, db_track.AlbumId);

            video_identified.TrackId = db_track.TrackId;
            // FilmId holds the season id for TV shows.
            video_identified.FilmId = db_season.DbId;//In this case Film represent Season Id, need to be changed in future versions to a better term as EIId for example
            video_identified.Save ();

            return true;
        }

        public bool RemoveIdentifiedElementFromDB(object identified_element)
        {
            bool result = true;
            if (identified_element == null)
                return result;
            //Episodes asociated with Series and Seasson. 
            //Series could be several seassons asociated to a single Track
            DatabaseTVEpisodeInfo episode = identified_element as DatabaseTVEpisodeInfo;

            //This function will set serie info in episode extracting the corresponding data from db
            result &= SearchExtendedInformationFromDB (episode);

            // Orphans are checked before the episode is deleted, which is why the orphan tests use
            // count < 2: the row being removed still counts.
            result &= RemoveOrphans (episode);
        
            //Remove Episodes
            DatabaseTVEpisode2GenreInfo.Provider.Delete("TVEpisode2Genre.EpisodeID = ?", episode.DbId);
            DatabaseTVEpisode2PersonInfo.Provider.Delete("TVEpisode2Person.EpisodeID = ?", episode.DbId);
            DatabaseTVEpisodeInfo.Provider.Delete(episode.DbId);

            // Always returns true; the combined result is not returned.
            return true;
        }

        public override bool RemoveOrphansFromDB()
        {
            DatabaseTVEpisodeInfo[] orphans = DatabaseTVEpisodeInfo.FindOrphans();
            foreach (DatabaseTVEpisodeInfo orphan in orphans)
                RemoveIdentifiedElementFromDB (orphan);
            return true;
        }

        //Asummes identified_season is of type DatabaseTVSeasonInfo
        public bool SearchExtendedInformationFromDB(object identified_season)
        {
            if (identified_season == null)
                return false;
            DatabaseTVSeasonInfo season = identified_season as DatabaseTVSeasonInfo;
            if (season == null)
                return false;
        
            //Serie info
            DatabaseTVSerieInfo serie = DatabaseTVSerieInfo.Provider.FetchSingle(season.SeriesID);
            // The season null check repeats the one above; only the serie check can fail here.
            if (season == null || serie == null)
                return false;
            season.serie = serie;
            return serie.SearchExtendedInformationFromDB();
        }

        public ArrayList SearchAll(string search)
        {
            if (search == "")
                return new ArrayList();

            List<CResult> all_results = new List<CResult>();

            foreach(IdentifierDataSource source in data_sources)
                source.QueryDataSource (all_results, search, search);

            ArrayList identified_results = new ArrayList();
            foreach (CResult res in all_results) {
                DatabaseTVSerieInfo serie_info = new DatabaseTVSerieInfo();
                res.SelectBestAka (search, true);
                serie_info.Name = res.result;
                serie_info.PossibleDate = res.released;
                // PossibleDate may be null but ReleaseDate is never null.
                serie_info.ReleaseDate = (res.released != null) ? res.released : "";
                serie_info.IMDBID = res.imdb;
                serie_info.TheTVDBID = res.internal_id;
                serie_info.CleanName = search;
                // Each series result is wrapped in an episode object with no episode data, so
                // callers get episode objects.
                serie_info.Score = res.internal_score;

                DatabaseTVEpisodeInfo episode_info = new DatabaseTVEpisodeInfo();
                episode_info.serie = serie_info;

                identified_results.Add(episode_info);
            }
            return identified_results;
        }

        //Episode should contain Serie ID to search
        public override object GetMoreInfo(object identified_element)
        {
            DatabaseTVEpisodeInfo episode_info = null;
            if (identified_element != null) {
                episode_info = identified_element as DatabaseTVEpisodeInfo;
                // IsExtended is set before fetching, so a failed fetch is not retried.
                if (!episode_info.IsExtended){
                    episode_info.IsExtended = true;
                
                    foreach(IdentifierDataSource source in data_sources)
                    {
                        source.GetMoreInfo (episode_info.serie);
                        // Stops at the first source that filled seasons; later sources are only
                        // asked when seasons stay null.
                        if (episode_info.serie.seasons != null)
                            break; //If we found it, The serie is deeply extended
                    }
                }
            }
            return episode_info;
        }

        public  DatabaseTVEpisodeInfo GetEpisodeForVideo (DatabaseVideosIdentified video,
                                                                        DatabaseTVSerieInfo serie)
        {
            // Throws on a non-numeric season or episode, for example "All" or an empty value.
            int season_number = System.Convert.ToInt32 (video.SeasonNo, 10);
            int episode_number = System.Convert.ToInt32 (video.EpisodeNo, 10);
        
            DatabaseTVEpisodeInfo episode_ret = null;
            if (episode_number > 0) {
                foreach (DatabaseTVSeasonInfo season in serie.seasons.Values) {
                    foreach (DatabaseTVEpisodeInfo episode in season.episodes) {
                        // A different season breaks out; in the video's season, the episode of
                        // its number is returned as it is.
                        if (episode.SeasonNumber != season_number)
                            break; //different season, go out
                        if (episode.EpisodeNumber != episode_number)
                            continue;
                        
                        episode_ret = episode;
                        break;
                    }
                }
            }
            return episode_ret;
        }

        public string CleanVideoName(string path)
        {
            string filename = System.IO.Path.GetFileNameWithoutExtension(path);
            return NameCleaner.Instance.CleanName(filename, VideoDetailsOptions.None, path);
        }

#endregion
        #region Private Methods
        
        private void WriteSerieInformation(DatabaseTVSerieInfo serie)
        {
            // Series are deduplicated by IMDB id; when one exists, only its DbId is reused and
            // genres and people are not written again.
            DatabaseTVSerieInfo other_serie = DatabaseTVSerieInfo.FindByImdb(serie.IMDBID);
            if (other_serie == null) {
                //We write the information about, genres and actors
                serie.Save ();

                DatabaseGenreInfo genre_db;
                foreach (DatabaseGenreInfo genre in serie.genres) {
                    genre_db = DatabaseGenreInfo.FindOrCreate (genre);
        
                    DatabaseTVEpisode2GenreInfo tveg_info = new DatabaseTVEpisode2GenreInfo ();
                    tveg_info.SerieId = serie.DbId;
                    tveg_info.GenreId = genre_db.DbId;
                    tveg_info.Save ();
        
                }
        
        
                DatabasePersonInfo person_db;
                foreach (DatabasePersonInfo person in serie.persons) {
                    // People are deduplicated by IMDB id; new ones are saved before linking.
                    person_db = DatabasePersonInfo.FindByIMDB (person.IMDB);
                    if (person_db == null) {
                        person_db = person;
                        person_db.Save ();
                    }
                    DatabaseTVEpisode2PersonInfo tvep_info = new DatabaseTVEpisode2PersonInfo ();
                    tvep_info.SerieId = serie.DbId;
                    tvep_info.PersonId = person_db.DbId;
                    tvep_info.Role = person.Role;
                    tvep_info.Save ();
                }
            }
            else 
                serie.DbId = other_serie.DbId;
        }

        //The video's episode (the track number holds its number) with its series' genres and persons,
        //which the TV lists join through TVEpisodes
        private void WriteEpisodeInformation(DatabaseTVSerieInfo serie, DatabaseTVSeasonInfo season, DatabaseTrackInfo db_track)
        {
            foreach (DatabaseTVEpisodeInfo episode in season.episodes) {
                if (episode.EpisodeNumber != db_track.TrackNumber)
                    continue;
                episode.SeriesID = serie.DbId;
                episode.SeasonID = season.DbId;
                episode.TrackID = db_track.TrackId;
                episode.Save ();

                foreach (DatabaseGenreInfo genre in serie.genres) {
                    DatabaseTVEpisode2GenreInfo tveg_info = new DatabaseTVEpisode2GenreInfo ();
                    tveg_info.EpisodeId = episode.DbId;
                    tveg_info.GenreId = DatabaseGenreInfo.FindOrCreate (genre).DbId;
                    tveg_info.Save ();
                }

                foreach (DatabasePersonInfo person in serie.persons) {
                    DatabaseTVEpisode2PersonInfo tvep_info = new DatabaseTVEpisode2PersonInfo ();
                    tvep_info.EpisodeId = episode.DbId;
                    tvep_info.PersonId = DatabasePersonInfo.FindOrCreate (person).DbId;
                    tvep_info.Role = person.Role;
                    tvep_info.Character = person.Character;
                    tvep_info.Save ();
                }
            }
        }

        //Update track information based on VideoIdentified, using a DatabaseTVSerieInfo as source
        //it has to return DatabaseTVSeasonInfo for extra information
        DatabaseTVSeasonInfo UpdateTrackInformation(DatabaseTVSerieInfo serie, DatabaseTrackInfo db_track, DatabaseVideosIdentified video_identified)
        {
            db_track.TrackTitle = serie.Name;
            int seasonno = 0;
            int episodeno = 0;
            if (video_identified.SeasonNo != null && video_identified.SeasonNo != "")
            {
                db_track.TrackTitle = db_track.TrackTitle + " - Season "+ video_identified.SeasonNo;
                int.TryParse(video_identified.SeasonNo, out seasonno);
            }

            // "All" comes from a "complete" match and replaces the episode part of the title.
            if (video_identified.EpisodeNo == "All")
                db_track.TrackTitle = db_track.TrackTitle + "- Complete";
            else if (video_identified.EpisodeNo != null && video_identified.EpisodeNo != "") 
            {
                db_track.TrackTitle = db_track.TrackTitle + " - Episode " + video_identified.EpisodeNo;
                // A non-numeric episode leaves episodeno at 0.
                int.TryParse(video_identified.EpisodeNo, out episodeno);
            }

            db_track.Genre = Catalog.GetString ("TV Episode");
        
            DatabaseTVSeasonInfo season = null;

            if (serie.seasons == null)
                return null;
            // Falls back to the first season when none matches the number; dictionary order
            // decides which one that is.
            foreach (DatabaseTVSeasonInfo season_i in serie.seasons.Values) {
                if (season == null)
                    season = season_i; //If any season searched by number is found, we put by default the first
        
                if (season_i.SeasonNumber == seasonno) {
                    season = season_i;
                    break;
                }
            }
            if (season == null)
                return null;

            // Episode maps to track number and season to disc number, so the player sorts by
            // season and then by episode.
            db_track.TrackNumber = episodeno;
            db_track.TrackCount = season.episodes.Count;
            db_track.DiscNumber = seasonno;
            db_track.DiscCount = serie.seasons.Count;

            // The season title is used as both artist name and sort name.
            DatabaseArtistInfo db_artist = DatabaseArtistInfo.FindOrCreate(season.Title, season.Title);
        
            db_track.ArtistId = db_artist.DbId;
            db_track.ArtistName = db_artist.Name;
        
            String album_name = serie.Name;
            DatabaseAlbumInfo db_album = DatabaseAlbumInfo.FindOrCreate(db_artist, album_name, album_name, false);
            db_album.Save();
        
            db_track.AlbumTitle = db_album.Title;
            db_track.AlbumArtist = db_album.ArtistName;
        
            db_track.AlbumId = db_album.DbId;
            return season;
        }

        //Orphans removal, tv show compatible
        private bool IsOrphanSerie(DatabaseTVSerieInfo input)
        {
            string filter = "TVEpisodes.SeriesID = ?";
            // A count below 2 means this episode is the last reference, because it is counted
            // before it is deleted.
            return (DatabaseTVEpisodeInfo.Provider.Count(filter, input.DbId)<2);
        }

        private bool IsOrphanSeason(DatabaseTVSeasonInfo input)
        {
            string filter = "TVEpisodes.SeasonID = ?";
            return (DatabaseTVEpisodeInfo.Provider.Count (filter, input.DbId)<2);
        }

        private bool IsOrphanGenre(DatabaseGenreInfo input)
        {
            string filter = "TVEpisode2Genre.GenreID = ?";
            return(DatabaseTVEpisode2GenreInfo.Provider.Count(filter, input.DbId)<2);
        }
        
        private bool IsOrphanPerson(DatabasePersonInfo input)
        {
            string filter = "TVEpisode2Person.PersonID = ?";
            return (DatabaseTVEpisode2PersonInfo.Provider.Count(filter, input.DbId)<2);
        }

        /// <summary>
        /// Must run before the episode rows are deleted, or the &lt; 2 counts would be off by one.
        /// </summary>
        private bool RemoveOrphans(DatabaseTVEpisodeInfo episode)
        {
            //Season and tvshow 
            if (IsOrphanSeason(episode.season))
            {
                DatabaseTVSeasonInfo.Provider.Delete(episode.SeasonID);
            }
            if (IsOrphanSerie(episode.serie))
            {
                DatabaseTVSerieInfo.Provider.Delete(episode.SeriesID);
            }

            //Actors & Directors
            foreach (DatabasePersonInfo person in episode.serie.persons)
            {
                if (IsOrphanPerson(person))
                {
                    DatabasePersonInfo.Provider.Delete(person);
                }
            }

            foreach (DatabaseGenreInfo genre in episode.serie.genres)
            {
                if (IsOrphanGenre(genre))
                {
                    DatabaseGenreInfo.Provider.Delete(genre);
                }
            }
            return true;
        }

        #endregion
    }
}
