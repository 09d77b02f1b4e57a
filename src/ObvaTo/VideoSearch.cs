/*
 * Single entry point for video identification. It routes each call to a film identifier or a
 * TV-show identifier by the element's runtime type or the requested nature. Filename searches
 * parse the path, try one or both identifiers and turn the winning CResult into a database object,
 * optionally with extended information. A remote identification service is queried by id and sent
 * the id-to-media link, both tagged with IdentifierVersion. Elements travel as plain object, so
 * when the type matches neither identifier each dispatcher returns null, 0, false, Unknown or the
 * element unchanged.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using HttpUtility = System.Net.WebUtility; // Hyena.dll also defines a System.Web.HttpUtility
using Mono.Unix;
using Hyena;
using Hyena.Data.Sqlite;
using Hyena.Json;
using Hyena.Query;

using Banshee.Base;
using Banshee.Collection;
using Banshee.Collection.Database;
using Banshee.Configuration;
using Banshee.Configuration.Schema;
using Banshee.Web;

using ObvaTo.NameCleanerAlgos;

namespace ObvaTo {
    public class VideoSearch {

        /// <summary>
        /// Both enums are cast to int and sent as the support and method fields of the
        /// identification post, so their numbers must stay stable.
        /// </summary>
        public enum MediaSupport { File = 0, DVD = 1 }
        public enum IdentificationMethod { Automatic = 0, Manual = 1, Id = 2 }

        //Used to discriminate identifiers
        private const int IdentifierVersion = 1;

        private FilmIdentifier film_identifier;
        private TVShowsIdentifier tvshows_identifier;

        /// <summary>
        /// Shared instance built at type initialization; the constructor stays public, so other
        /// instances with their own identifiers and caches can also exist.
        /// </summary>
        public static VideoSearch Instance = new VideoSearch ();

        public VideoSearch ()
        {
            film_identifier = new FilmIdentifier ();
            tvshows_identifier = new TVShowsIdentifier ();
        }

        /// <summary>
        /// An Unknown nature gives an empty list, never null.
        /// </summary>
        public ArrayList SearchAll (string search, VideoNature nature)
        {
            if (nature == VideoNature.Movie)
                return film_identifier.SearchAll (search);
            if (nature == VideoNature.TVShow)
                return tvshows_identifier.SearchAll (search);

            return new ArrayList ();
        }

        public object SearchById (string id)
        {
            int media_type = 0, internal_id = 0;
            string imdb = "";

            // A 404 from the service yields false and so null here; other web errors reach the
            // caller.
            if (VideoSearch.SearchIdInBrarodexDB (id, out media_type, out imdb, out internal_id)) {
                //It is a film:
                if (media_type == 0) {
                    DatabaseFilmInfo dbfi = new DatabaseFilmInfo();
                    dbfi.ImdbId = imdb;
                    // An internal_id of 0 leaves TheMovieDbId unset, and the lookup then relies on
                    // the imdb id alone.
                    if (internal_id > 0)
                        dbfi.TheMovieDbId = internal_id.ToString();

                    dbfi = film_identifier.SearchExtendedInformation(dbfi) as DatabaseFilmInfo;
                    return dbfi;
                } else if (media_type == 1 && internal_id > 0) {
                    DatabaseTVSerieInfo db_serie = new DatabaseTVSerieInfo ();

                    db_serie.imdb_id = imdb;
                    db_serie.thetvdb_id = internal_id;

                    db_serie = tvshows_identifier.SearchExtendedInformation (db_serie) as DatabaseTVSerieInfo;
                    return db_serie;
                }
            }

            return null;
        }

        public void PostMediaIdIdentification (string id, string filename, object identified_element, IdentificationMethod method, MediaSupport support)
        {
            // Types other than film and series give a null imdb and an internal id of 0.
            string imdb = GetImdb (identified_element);
            int internal_id = GetInternalId (identified_element);
            imdb = imdb ?? "";

            // GetValidPath runs outside the try, so its exceptions reach the caller. Failures
            // inside the try are swallowed, and the caller is never told whether the post arrived.
            string path = GetValidPath (filename);
            try {
                // Any nature other than Movie, Unknown included, is sent as media 1.
                int type = (GetNature (identified_element) == VideoNature.Movie ? 0 : 1);
                // Only the file's own name is sent as filename. The path sent is GetValidPath's
                // result: at most the last three levels, without the root or the extension.
                filename = HttpUtility.UrlEncode (System.IO.Path.GetFileName (filename));
                path = HttpUtility.UrlEncode (path);

                var uristring = string.Format (
                    "http://api.mediadb.example/3.0/identification/{0}", id);

                //We post the association id to media
                var poststring = string.Format (
                    "path={0}&filename={1}&media={2}&method={3}&imdb={4}&internal_id={5}&version={6}&support={7}",
                    path, filename, type, (int) method, imdb, internal_id, IdentifierVersion,
                    (int) support);

                var instance_id = ConfigurationClient.Get<string> ("plugins.brarodex.stats", "instance_id", null);
                if (! string.IsNullOrEmpty (instance_id)) {
                    poststring += string.Format ("&iid={0}", instance_id);
                }

                //Prepare web request...
                HttpWebRequest myRequest = System.Net.WebRequest.Create(uristring) as HttpWebRequest;
                myRequest.KeepAlive = false;
                //Prepare the data to be posted
                byte[] data = System.Text.Encoding.ASCII.GetBytes(poststring);
                //Define the method
                myRequest.Method = "POST";
                // ContentLength must match the bytes written, because HttpWebRequest rejects
                // writing more than the declared length.
                myRequest.ContentLength = data.Length;
                //open the stream and write the streams
                Stream requestStream = myRequest.GetRequestStream();
                requestStream.Write(data, 0, data.Length);
                requestStream.Close();

                // Abort ends the request without reading any response, so the server's reply is
                // never checked.
                myRequest.Abort ();
            }  catch (Exception) {
            }
        }

        public static bool SearchIdInBrarodexDB (string id, out int media_type, out string imdb, out int internal_id)
        {
            // The out values get defaults first, so they are defined on every exit, including a
            // false return and a throw.
            imdb = null;
            media_type = -1;
            internal_id = 0;
            var uristring = string.Format (
                "http://api.mediadb.example/3.0/identification/{0}?version={1}&format=xml", id, IdentifierVersion);

            try {
                HttpWebRequest myRequest = System.Net.WebRequest.Create(uristring) as HttpWebRequest;
                myRequest.Method = "GET";
                myRequest.KeepAlive = true;

                var responseText = string.Empty;

                var response = myRequest.GetResponse () as HttpWebResponse;

                using (var reader = new StreamReader (response.GetResponseStream ())) {
                    responseText = reader.ReadToEnd ();
                }

                var document = new System.Xml.XmlDocument ();
                document.LoadXml (responseText);

                // The response's root element must be imdb: its text is the imdb id, and its media
                // and internal_id attributes hold the type and the id. A missing attribute throws
                // and is rethrown. int.TryParse writes 0 for a malformed number, so a bad media
                // value reads as a film.
                imdb = document["imdb"].InnerText;
                int.TryParse (document["imdb"].Attributes ["media"].Value, out media_type);
                int.TryParse (document["imdb"].Attributes ["internal_id"].Value, out internal_id);

                return true;
            } catch (WebException ex) {
                // Only a 404 counts as "not identified"; any other status, or a failure with no
                // response at all, is rethrown. The using disposes the error response in both
                // cases.
                using (HttpWebResponse response = ex.Response as HttpWebResponse) {
                    if (response != null && response.StatusCode == HttpStatusCode.NotFound)
                        return false;
                    else
                        throw ex;
                }
            } catch (Exception e) {
                throw e;
            }

        }


        public object SearchByUri (SafeUri uri, bool get_extended_information, long file_size)
        {
            // The search key is GetValidPath's shortened path, so parent folder names take part in
            // the search.
            string path = uri.AbsolutePath;
            var valid_path = GetValidPath (path);
            if (valid_path == null)
                return null;

            return SearchFilename (valid_path, get_extended_information, file_size);
        }

        public bool FetchIdentificationFromUri (SafeUri uri, DatabaseVideosIdentified video_identification,
                                                object identified_element)
        {
            //In case we don't have a valid previous identification
            video_identification.Uri = uri;
        
            // Uri was set before this check, so even a false result leaves video_identification
            // pointing at uri.
            if (identified_element == null)
                return false;

            var path = uri.AbsolutePath;

            string valid_path = GetValidPath (path);
            if (valid_path == null)
                return false;

            // Only films and series are handled; seasons and episodes return false.
            if (identified_element is DatabaseFilmInfo) {
                film_identifier.FetchVideoIdentifier (valid_path, video_identification);
                return true;
            } else if (identified_element is DatabaseTVSerieInfo) {
                tvshows_identifier.FetchVideoIdentifier (valid_path, video_identification);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds the film or series object with the identifier that matches type, then replaces it
        /// with the extended version when asked. A null result or any other type yields null.
        /// </summary>
        private object GetObjectFromResult (CResult result, string path, bool get_extended_information,
                                            VideoNature type)
        {
            if (result == null)
                return null;

            object film_or_series_object = null;

            if (type == VideoNature.Movie) {
                film_or_series_object = film_identifier.CreateDatabaseObjectFromResult (result);
                if (film_identifier != null && film_or_series_object != null)
                    if (get_extended_information)
                        film_or_series_object = film_identifier.SearchExtendedInformation (film_or_series_object);
            } else
            if (type == VideoNature.TVShow) {
                film_or_series_object = tvshows_identifier.CreateDatabaseObjectFromResult (result);
                if (film_or_series_object != null && film_or_series_object != null)
                    if (get_extended_information)
                        film_or_series_object = tvshows_identifier.SearchExtendedInformation (film_or_series_object);
            }

            return film_or_series_object;
        }

        public object SearchFilename (string path, bool get_extended_information, long file_size)
        {
            string filename = System.IO.Path.GetFileName (path);
            string clean_tv_path = "";

            // IsTVShow also fills clean_tv_path, the path that every TV search below uses, and its
            // return value picks one of three branches.
            int found_tv_show = TVShowsIdentifier.IsTVShow (path, out clean_tv_path);
        
            if (found_tv_show == 0) {
                //If it is neither TV Show nor Film and have a serie, we perform the search as a normal case
                //That is, first films being this is the most likely due to our seizing of identification
                CResult film_result = film_identifier.Search (path, file_size);

                //If still found, we assume we have got it
                var film_or_series_object = GetObjectFromResult (film_result, path, get_extended_information,
                                                             VideoNature.Movie) as DatabaseFilmInfo;
                // Only a DatabaseFilmInfo counts as a film hit; otherwise the TV identifier gets
                // the cleaned path.
                if (film_or_series_object != null)
                    return film_or_series_object;

                var tv_result = tvshows_identifier.Search (clean_tv_path, file_size);

                return GetObjectFromResult (tv_result, clean_tv_path, get_extended_information, VideoNature.TVShow);
            } else if (found_tv_show == 1) {
                // With 1, only the TV identifier is asked.
                CResult tv_result = tvshows_identifier.Search (clean_tv_path, file_size);
                
                return GetObjectFromResult (tv_result, clean_tv_path, get_extended_information, VideoNature.TVShow);
            }

            // Any other value asks both identifiers and lets CResult.GetBestResult choose, helped
            // by a year found in the file name.
            CResult tv_result_nf = tvshows_identifier.Search (clean_tv_path, file_size);
            CResult film_result_nf = null;

            int year_possible = MediaIdentifier.FindYearInFilename(filename);
            
            if (film_result_nf == null) {
                film_result_nf = film_identifier.Search (path, file_size);
            }

            CResult result = CResult.GetBestResult (film_result_nf, tv_result_nf, year_possible);
        
            // The choice is made by reference: the film branch runs only when the film result
            // itself came back. If both searches gave null, both sides are null and the film
            // branch returns null.
            if (result == film_result_nf)
                return GetObjectFromResult (result, path, get_extended_information, VideoNature.Movie);
            else
                return GetObjectFromResult (result, clean_tv_path, get_extended_information, VideoNature.TVShow);

        }

        public object SearchExtendedInformation (object identified_element)
        {
            if (identified_element is DatabaseFilmInfo) {
                //If there is a database id, we will load by id that film
                DatabaseFilmInfo dbfilm = (identified_element as DatabaseFilmInfo);
                // A positive DbId marks a stored film, which is reloaded and extended from the
                // database. When that finds nothing, the original element is searched online
                // instead.
                if (dbfilm.DbId > 0) {
                    dbfilm = DatabaseFilmInfo.FindById (dbfilm.DbId);
                
                    if (dbfilm != null && film_identifier.SearchExtendedInformationFromDB (dbfilm))
                        return dbfilm;
                }
                //even in case of id not found, try to search by imdb
                return film_identifier.SearchExtendedInformation (identified_element);
            } else if (identified_element is DatabaseTVSeasonInfo) {
                var season = identified_element as DatabaseTVSeasonInfo;

                // A season whose serie is already loaded comes back unchanged. Otherwise the serie
                // is looked up by SeriesID and the season is filled from the database, with no
                // online search.
                if (season.serie == null) {
                    season.serie = DatabaseTVSerieInfo.FindById (season.SeriesID);
                    SearchExtendedInformationFromDB (season);
                }
                return season;
            }
            // Other types, series and episodes included, come back unchanged.
            return identified_element;
        }

        public bool SearchExtendedInformationFromDB (object identified_element)
        {
            // Series and episodes return false; only films and seasons have a database path here.
            if (identified_element is DatabaseFilmInfo)
                return film_identifier.SearchExtendedInformationFromDB (identified_element);
            if (identified_element is DatabaseTVSeasonInfo)
                return tvshows_identifier.SearchExtendedInformationFromDB (identified_element);

            return false;
        }

        public string CleanVideoName (string path, bool displayable)
        {
            // Only IsTVEpisode is read from the details, to pick which identifier cleans the name.
            VideoDetails details = GetVideoDetailsFromFilename (path);
            
            string ret = System.IO.Path.GetFileNameWithoutExtension (path);

            if (details.IsTVEpisode) {
                ret = tvshows_identifier.CleanVideoName (path);
            } else {
                ret = film_identifier.CleanVideoName (path, displayable);
            }

            if (displayable) {
                //Now, capitalize and decapitalize so it looks better
                ret = Regex.Replace (ret.ToLower (), @"\b[a-z]\w+", match => {
                                         var word = match.ToString ();
                                         return char.ToUpper (word [0]) + word.Substring (1);
                                     });
            }

            // An empty cleaned name falls back to the raw file name, with slashes, brackets,
            // parentheses, dots, commas, dashes, underscores, colons and plus signs turned into
            // spaces. For example, "the.matrix_1999" becomes "the matrix 1999". This fallback is
            // not capitalized.
            if (ret == "") {
                ret = System.IO.Path.GetFileNameWithoutExtension (path);
                ret = Regex.Replace (ret, @"\\|[/]|\[|\]|\(|\)|\.|\,|-|_|:| |\+", " ");
            }
        
            return ret;
        }


        public VideoDetails GetVideoDetailsFromFilename (string path)
        {
            var filename = System.IO.Path.GetFileNameWithoutExtension (path).ToLower ();
            var ret = new VideoDetails ();

            //First, lets find out if we have a season/episode structure
            Match m;
            // There is no break, so when several patterns match, the last one that matches sets
            // SeasonNo and EpisodeNo.
            foreach (String regex in CommonRegexps.tvshows_matcher) {
                m = Regex.Match (filename, regex);
                if (m.Success && m.Groups.Count >= 2) {
                    ret.IsTVEpisode = true;
                    ret.SeasonNo = m.Groups [1].Value;
                    ret.EpisodeNo = m.Groups [2].Value;
                }
            }

            // Year and CD part are looked for only when no season/episode pattern matched, and
            // IsMovie is then always set, so IsMovie and IsTVEpisode never both hold.
            if (!ret.IsTVEpisode) {
                //Looks like a movie to me!
                Match md = Regex.Match (filename, CommonRegexps.year_finder);
                // The year is taken from group 2 of year_finder and the part number from group 1
                // of cd_part.
                if (md.Success)
                    ret.PossibleDate = md.Groups [2].Value;

                Match pNo = Regex.Match (filename, CommonRegexps.cd_part);
                if (pNo.Success)
                    ret.CdPart = pNo.Groups [1].Value;

                ret.IsMovie = true;
            }

            return ret;
        }


        public void ClearSearchCaches ()//Call this once a the discoverer has crawled a source for media, to prevent intensive caching.
        {
            film_identifier.ClearCache ();
            tvshows_identifier.ClearCache ();
        }

        public string GetImdb (object identified_element)
        {
            if (identified_element is DatabaseFilmInfo)
                return film_identifier.GetImdb (identified_element);
            if (identified_element is DatabaseTVSerieInfo)
                return tvshows_identifier.GetImdb (identified_element);

            return null;
        }

        public VideoNature GetNature (object identified_element)
        {
            if (identified_element is DatabaseFilmInfo)
                return VideoNature.Movie;
            if (identified_element is DatabaseTVSerieInfo)
                return VideoNature.TVShow;

            // Seasons and episodes also give Unknown here.
            return VideoNature.Unknown;
        }

        public int GetInternalId (object identified_element)
        {
            if (identified_element is DatabaseFilmInfo)
                return film_identifier.GetInternalId (identified_element);
            if (identified_element is DatabaseTVSerieInfo)
                return tvshows_identifier.GetInternalId (identified_element);
        
            return 0;
        }

        public bool WriteResult (Banshee.Collection.Database.DatabaseTrackInfo db_track, object result,
                                 Banshee.Collection.Database.DatabaseVideosIdentified video_identified)
        {
            // LastAttempt and Uri are set before the type check, so they are written even when the
            // result type is not handled and false is returned.
            video_identified.LastAttempt = DateTime.Now;
            video_identified.Uri = db_track.Uri;

            //First, mark that it is video in composer (currently there is no field to specify it)
            db_track.Composer = "YES";
            // An existing Conductor value is kept; only a null one is set to the file name.
            db_track.Conductor = db_track.Conductor ?? System.IO.Path.GetFileName (db_track.Uri.AbsolutePath);
        
            if (result is DatabaseFilmInfo) {
                return film_identifier.WriteResult (db_track, result, video_identified);
            } else if (result is DatabaseTVSerieInfo) {
                // Series and episode results both go to the TV identifier's WriteResult.
                return tvshows_identifier.WriteResult (db_track, result, video_identified);
            } else if (result is DatabaseTVEpisodeInfo) {
                return tvshows_identifier.WriteResult (db_track, result, video_identified);
            }

            return false;
        }

        public string GetValidPath (string filename)
        {
            //Extract filename from first path and go using path and filename
            string ret = filename;
            // Example: /home/u/Movies/Film/film.avi loses its root and becomes
            // home/u/Movies/Film/film.avi. GetFileName and GetFileNameWithoutExtension differ by
            // ".avi", so those four characters are cut next, giving home/u/Movies/Film/film.
            ret = ret.Substring (Path.GetPathRoot (ret).Length);
            ret = ret.Substring (0, ret.Length - (Path.GetFileName (ret).Length - Path.GetFileNameWithoutExtension (ret).Length));
            var filename_splits = ret.Split (Path.DirectorySeparatorChar);
            if (filename_splits.Length == 0)
                return null;
            ret = filename_splits [filename_splits.Length - 1];
            // The loop prepends at most the two parent parts. For five parts, i runs 4 then 3,
            // giving Movies/Film/film; a bare film.avi gives film, and a/film.avi gives a/film.
            for (int i = filename_splits.Length - 1; i > Math.Max (filename_splits.Length - 3, 0); i--) {
                ret = filename_splits [i - 1] + Path.DirectorySeparatorChar + ret;
            }
            return ret;
        }

        public object GetMoreInfo (object identified_element)
        {
            // More information exists only for films and episodes; series and seasons give null.
            if (identified_element is DatabaseFilmInfo)
                return film_identifier.GetMoreInfo (identified_element);
            if (identified_element is DatabaseTVEpisodeInfo)
                return tvshows_identifier.GetMoreInfo (identified_element);
        
            return null;
        }

    }
}
