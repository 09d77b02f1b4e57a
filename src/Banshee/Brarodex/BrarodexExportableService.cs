/*
 * Exposes a set of request handlers that each take a JsonObject of parameters, pull typed values
 * out of it and hand them to the static servers and services held by BrarodexService (playback,
 * film, TV series, audio, cover art, stats, last play position), returning whatever int those
 * calls return. Most required keys are read with the indexer and cast directly, so a missing key
 * or a value of another type raises instead of defaulting. The exceptions are SaveSettings, which
 * checks each key first, and the bookmark methods, which parse with TryParse. A few handlers act
 * locally instead: settings schemas, library import, statistics logging and clearing database
 * tables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Gdk;

using Gtk;

using Banshee.ServiceStack;
using Banshee.Library;
using Banshee.Base;
using Banshee.Bookmarks;
using Banshee.Collection;
using Banshee.PlayQueue;
using Hyena.Json;
using Hyena.Data.Sqlite;

using CookComputing.XmlRpc;


namespace Banshee.Brarodex
{
    /// <summary>
    /// Stateless: every handler reads only its parameter object and the shared static servers on
    /// BrarodexService.
    /// </summary>
    public class BrarodexExportableService
    {
        public int GetHomeLocationCode (JsonObject param)
        {
            return BrarodexService.settings_server.GetHomeLocationCode ();
        }

        /// <summary>
        /// Each setting is optional and written only when its key is present. The three display
        /// values arrive one-based and are stored zero-based, so "resolution": 1 becomes 0. Volume
        /// is rescaled with integer math, times 100 then divided by 7: 7 gives 100, 3 gives 300/7 =
        /// 42, 0 gives 0.
        /// </summary>
        public void SaveSettings (JsonObject param)
        {
            if(param.ContainsKey("resolution"))
            {
                int res = (int)param["resolution"]-1;
                BrarodexImmersed.ResolutionSchema.Set(res);
            }
            if(param.ContainsKey("antialiasing"))
            {
                int aa = (int)param["antialiasing"]-1;
                BrarodexImmersed.AntialiasingSchema.Set(aa);
            }
            if(param.ContainsKey("background"))
            {
                int bg = (int)param["background"]-1;
                BrarodexImmersed.BackgroundSchema.Set(bg);
            }
            if(param.ContainsKey("volume"))
            {
                int volume = ((int)param["volume"]*100)/7;
                Banshee.MediaEngine.PlayerEngineService.VolumeSchema.Set (volume);
            }
        }

        /// <summary>
        /// Hands the whole parameter object through unchanged.
        /// </summary>
        public int WeatherInformation (JsonObject param)
        {
            return BrarodexService.content_provider_server.WeatherInformation (param);
        }

        /// <summary>
        /// playlist_id and playlist_track must be ints and playlist_type a string, or the casts
        /// throw before playback is reached.
        /// </summary>
        public int PlayPlaylistTrack (JsonObject param)
        {
          return BrarodexService.playback_server.PlayPlaylistTrack((int)param["playlist_id"], 
                                                                  (string)param["playlist_type"], 
                                                                  (int)param["playlist_track"]);
        }

        public int PlayTracks (JsonObject param)
        {
          return BrarodexService.playback_server.PlayTracks((JsonArray)param["tracks"]);
        }

        public int ClearPlayQueue (JsonObject param)
        {
            return BrarodexService.playback_server.ClearPlayQueue ();
        }

        /// <summary>
        /// Reads the location from "file_uri", while RemotePlayFile reads "uri". Both end in the
        /// same PlayFile call.
        /// </summary>
        public int PlayFile(JsonObject param)
        {
            return BrarodexService.playback_server.PlayFile("PlayFile", (string)param["file_uri"]);
        }

        public int PausePlaying(JsonObject param)
        {
            return BrarodexService.playback_server.PausePlaying("PausePlaying");
        }

        public int NextTrack(JsonObject param)
        {
            return BrarodexService.playback_server.NextTrack((bool)param["forward"]);
        }

        public int TogglePlaying(JsonObject param)
        {
            return BrarodexService.playback_server.TogglePlaying("TogglePlaying", (bool)param["restart"]);
        }

        public int CurrentTrack(JsonObject param)
        {
            return BrarodexService.playback_server.CurrentTrack("CurrentTrack");
        }

        public int GetCurrentVolume(JsonObject param)
        {
            return BrarodexService.playback_server.GetCurrentVolume("CurrentVolume");
        }

        public int SetCurrentVolume(JsonObject param)
        {
            return BrarodexService.playback_server.SetCurrentVolume("CurrentVolume", (int)param["volume"]);
        }

        public int RemotePlayFile(JsonObject param)
        {
            // ToString is used here instead of a cast, so any value type is accepted.
            string uri = param["uri"].ToString();
            return BrarodexService.playback_server.PlayFile("PlayFile",uri);
        }

        public int GetFilmFilters(JsonObject param)
        {
            return BrarodexService.film_server.SendFilmFilters("FilmFilters");
        }

        /// <summary>
        /// category and source_id are converted with ToString, so non-string values are accepted.
        /// The filters, columns and query_id casts must match exactly.
        /// </summary>
        public int GetFilmsFiltered(JsonObject param)
        {
            return BrarodexService.film_server.GetFilmsFiltered("FilmsFiltered",
                                                              (JsonArray)param["filters"],
                                                              (JsonArray)param["columns"],
                                                              (int)param["query_id"],    
                                                              param["category"].ToString(),
                                                              param["source_id"].ToString());
        }

        public int GetFilmExtendedInformation(JsonObject param)
        {
            return BrarodexService.film_server.GetFilmExtendedInformation("FilmExtendedInformation",
                                                                         (int)param["query_id"],
                                                                         param["element_id"].ToString(),
                                                                         param["category"].ToString());

        }

        /// <summary>
        /// Returns -1 without touching the film server when no VideoIdentifierService is
        /// registered. Otherwise it returns the film server's own result.
        /// </summary>
        public int ClearFilmQueries(JsonObject param)
        {
            if(!ServiceManager.Contains("VideoIdentifierService"))
            {
                return -1;
            }
            return BrarodexService.film_server.ClearFilmQueries();
        }

        /// <summary>
        /// Queues one cover download per entry in "images". Each entry must be a JsonObject, and an
        /// empty array queues nothing.
        /// </summary>
        public void GetCover(JsonObject param)
        {
            JsonArray images = (JsonArray)param["images"];
            for(int counter = 0; counter < images.Count; counter++)
            {
                BrarodexService.art_covers.AddDownload((JsonObject)images[counter]);
            }
        }


        /// <summary>
        /// Records one navigation enter or exit event. Nothing is returned, and a rejected event is
        /// only logged.
        /// </summary>
        public void NavigationStats(JsonObject param)
        {
            
            string navigation_path = param["path"].ToString();
            string type_event = param["event"].ToString();
            string date = param["date"].ToString();

            // Normalises the path to one leading slash and no single trailing slash before
            // prefixing it. "films/" becomes "/films" and then "Immersed/films". "/" becomes "",
            // giving just "Immersed". Only one trailing slash is removed, so "a//" keeps one.
            if (!navigation_path.StartsWith("/"))
            {
                navigation_path = "/" + navigation_path;
            }
            if (navigation_path.EndsWith("/"))
            {
                navigation_path = navigation_path.Remove(navigation_path.Length - 1);
            }

            navigation_path = "Immersed" + navigation_path;

            // The initial value is overwritten by either branch. The comparison ignores case, so
            // "enter" and "Exit" are accepted. Any other value logs a message and returns before
            // the date is parsed.
            Banshee.Brarodex.Stats.StatEventValue stat_event = Banshee.Brarodex.Stats.StatEventValue.start;
            if (type_event.ToUpper() == "ENTER")
            {
                stat_event = Banshee.Brarodex.Stats.StatEventValue.start;
            }
            else if (type_event.ToUpper() == "EXIT")
            {
                stat_event = Banshee.Brarodex.Stats.StatEventValue.stop;
            }
            else
            {
                Hyena.Log.Information("Wrong event value. Should be 'ENTER' or 'EXIT'");
                return;
            }

            // DateTime.Parse throws on an unparseable date, so a bad date aborts the call before
            // anything is logged or registered.
            DateTime date_object = DateTime.Parse(date);

            Hyena.Log.InformationFormat("Recording NavigationEvent: {0}, {1}, {2}", navigation_path, stat_event, date_object.ToString("yyyy-MM-dd HH:mm:ss"));
            BrarodexService.Stats.RegisterNavigationEvent(navigation_path, stat_event, date_object);
        }

        
        /// <summary>
        /// Copies the "info" object field by field into a PlaybackDetails. Every listed field must
        /// be present, and year must be an int. Tags are converted with ToString into a new array
        /// of the same length, so an empty tags array gives an empty string array.
        /// </summary>
        public void MediaStats(JsonObject param)
        {
            
            string media_type = param["media_type"].ToString();
            int duration = (int)param["duration"];
            PlaybackDetails details = new PlaybackDetails();
            JsonObject info = (JsonObject)param["info"];
            details.artist = info["artist"].ToString();
            details.collection = info["collection"].ToString();
            details.entry = info["entry"].ToString();
            details.year = (int)info["year"];
            details.language = info["language"].ToString();
            details.source = info["source"].ToString();
            JsonArray tags = (JsonArray)info["tags"];
            details.tags = new string[tags.Count];
            for (int counter = 0; counter < tags.Count; counter++)
            {
                details.tags[counter] = tags[counter].ToString();
            }
            BrarodexService.Stats.RegisterPlaybackEvent(media_type, duration, details);
        }

        public int GetTVSeriesFilters(JsonObject param)
        {
            return BrarodexService.tvseries_server.SendTVSeriesFilters("TVSeriesFilters");
        }

        public int GetTVSeriesFilterElements(JsonObject param)
        {
            return BrarodexService.tvseries_server.GetTVSeriesFilterElements("TVSeriesFilterElements",
                                                              param["category"].ToString(),
                                                              (JsonArray)param["filters"],
                                                              (int)param["query_id"]);
        }


        public int GetTVSeasonsFiltered(JsonObject param)
        {
            return BrarodexService.tvseries_server.GetTVSeasonsFiltered("TVSeasonsFiltered",
                                                              (JsonArray)param["filters"],
                                                              (JsonArray)param["columns"],
                                                              (int)param["query_id"]);
        }


        public int GetTVSeasonExtendedInformation(JsonObject param)
        {
            return BrarodexService.tvseries_server.GetTVSeasonExtendedInformation("TVSeriesExtendedInformation",
                                                                                 (int)param["query_id"], 
                                                                                 (int)param["season_id"]);

        }

        /// <summary>
        /// A track_id that fails to parse leaves track_id at 0, and 0 is still passed on to the
        /// lookup.
        /// </summary>
        public int GetBookmarkForTrack(JsonObject param)
        {
            int track_id = 0;
            int.TryParse(param["track_id"].ToString(), out track_id);
            return BrarodexService.last_play_position_server.GetLastPositionForTrack("BookmarkForTrack", track_id);

        }


        /// <summary>
        /// Stores a position only when both values parse to numbers greater than zero. For example,
        /// track 12 at position 0 is silently skipped. The method returns 0 whether or not anything
        /// was stored.
        /// </summary>
        public int SetBookmarkForTrack(JsonObject param)
        {
            int track_id = 0;
            int position = 0;
            int.TryParse(param["track_id"].ToString(), out track_id);
            int.TryParse(param["position"].ToString(), out position);
            if(track_id > 0 && position > 0)
            {
                BrarodexService.last_play_position_server.SetLastPositionForTrack("BookmarkForTrack", track_id, position);
            }
            return 0;
        }

        public int GetAlbumsFiltered(JsonObject param)
        {
            return BrarodexService.audio_server.GetAlbumsFiltered("AlbumsFiltered",
                                                              (param["filter"].ToString()),
                                                              (int)param["query_id"]);
        }

        public int GetAlbumExtendedInformation(JsonObject param)
        {
            return BrarodexService.audio_server.GetTracksForAlbum("ExtendedAlbumInformation",
                                                                 (param["element_id"].ToString()),
                                                                 (int)param["query_id"]);

        }



        public int GetPlaylists(JsonObject param)
        {
            return BrarodexService.audio_server.GetPlaylists("Playlists",
                                                            (int)param["query_id"]);
        }

        public int GetPlaylistTracks(JsonObject param)
        {
            return BrarodexService.audio_server.GetPlaylistTracks("PlaylistTracks",
                                                                 (int)param["playlist_id"], 
                                                                 (string)param["playlist_type"], 
                                                                 (int)param["query_id"]);
        }

        /// <summary>
        /// Unlike the other playlist edits, this passes a fixed name string and a query_id along
        /// with the tracks.
        /// </summary>
        public void UpdatePlaylist(JsonObject param)
          {
            BrarodexService.audio_server.UpdatePlaylist("UpdatePlaylist", 
                                                      (int)param["playlist_id"],
                                                      (JsonArray)param["tracks"],
                                                      (int)param["query_id"]);
        }

        public void AddToPlaylist(JsonObject param)
        {
            BrarodexService.audio_server.AddToPlaylist((int)param["playlist_id"], 
                                                     (JsonArray)param["tracks"],
                                                     (int)param["position"]);
        }

        public void CreatePlaylist(JsonObject param)
        {
            BrarodexService.audio_server.CreatePlaylist((int)param["query_id"]);
        }

        public void RemoveFromPlaylist(JsonObject param)
        {            
            BrarodexService.audio_server.RemoveFromPlaylist((int)param["playlist_id"], 
                                                          (JsonArray)param["track_positions"]);
        }

        /// <summary>
        /// Enqueues the given location on the library import manager. The cast from
        /// ServiceManager.Get is not null-checked.
        /// </summary>
        public void StartScanningDir(JsonObject param)
        {
            LibraryImportManager importer = ServiceManager.Get<LibraryImportManager>();

            importer.Enqueue(param["uri"].ToString());
        }


        /// <summary>
        /// Deletes every row from a fixed list of tables, one statement per table, in the listed
        /// order. The table names come only from this array and are formatted into the SQL text.
        /// There is no surrounding transaction in this method, so if one statement throws, tables
        /// already cleared stay empty and later ones are left untouched.
        /// </summary>
        public void EraseDatabase(JsonObject param)
        {
            
            Hyena.Log.Information("erase_db");

            string[] tables = new string[] {
                    "CoreTracks",
                    "CoreAlbums",
                    "CoreArtists",
                    "Films",
                    "Genres",
                    "Persons",
                    "CoverArtDownloads",
                    "VideosIdentified",
                    "Film2Genre",
                    "Film2Person",
                    "CoreSmartPlaylistEntries"
            };

            foreach (string tablename in tables) {  
                ServiceManager.DbConnection.Execute(String.Format ("DELETE FROM {0}", tablename));
            }
        }

        public void GetStatus(JsonObject param)
        {

        }
    }
}
