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
    public class BrarodexExportableService
    {
        public int GetHomeLocationCode (JsonObject param)
        {
            return BrarodexService.settings_server.GetHomeLocationCode ();
        }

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

        public int WeatherInformation (JsonObject param)
        {
            return BrarodexService.content_provider_server.WeatherInformation (param);
        }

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
            string uri = param["uri"].ToString();
            return BrarodexService.playback_server.PlayFile("PlayFile",uri);
        }

        public int GetFilmFilters(JsonObject param)
        {
            return BrarodexService.film_server.SendFilmFilters("FilmFilters");
        }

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

        public int ClearFilmQueries(JsonObject param)
        {
            if(!ServiceManager.Contains("VideoIdentifierService"))
            {
                return -1;
            }
            return BrarodexService.film_server.ClearFilmQueries();
        }

        public void GetCover(JsonObject param)
        {
            JsonArray images = (JsonArray)param["images"];
            for(int counter = 0; counter < images.Count; counter++)
            {
                BrarodexService.art_covers.AddDownload((JsonObject)images[counter]);
            }
        }


        public void NavigationStats(JsonObject param)
        {
            
            string navigation_path = param["path"].ToString();
            string type_event = param["event"].ToString();
            string date = param["date"].ToString();

            if (!navigation_path.StartsWith("/"))
            {
                navigation_path = "/" + navigation_path;
            }
            if (navigation_path.EndsWith("/"))
            {
                navigation_path = navigation_path.Remove(navigation_path.Length - 1);
            }

            navigation_path = "Immersed" + navigation_path;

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

            DateTime date_object = DateTime.Parse(date);

            Hyena.Log.InformationFormat("Recording NavigationEvent: {0}, {1}, {2}", navigation_path, stat_event, date_object.ToString("yyyy-MM-dd HH:mm:ss"));
            BrarodexService.Stats.RegisterNavigationEvent(navigation_path, stat_event, date_object);
        }

        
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

        public int GetBookmarkForTrack(JsonObject param)
        {
            return -1;

        }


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

        public void StartScanningDir(JsonObject param)
        {
            LibraryImportManager importer = ServiceManager.Get<LibraryImportManager>();

            importer.Enqueue(param["uri"].ToString());
        }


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

    public class BrarodexRPCServiceOld : CookComputing.XmlRpc.XmlRpcListenerService
    {
		private static FilmServer film_server = new FilmServer();
        private static AudioDatabaseServerXml audio_server = new AudioDatabaseServerXml();

		private String UriToUNC(String uri)
		{
            String path = uri.Replace("smb:","");
            path = path.Replace("/","\\");
			return path;
		}

        [XmlRpcMethod("get_network_computers")]
        public object[] GetNetworkComputers()
        {
            System.Collections.ArrayList computers = new System.Collections.ArrayList();
            NetworkBrowser browser = new NetworkBrowser();
            var result = browser.getNetworkComputers();

            foreach (string res in result)
            {
                XmlRpcStruct retval = new XmlRpcStruct();
                string uri = String.Format("smb://{0}", res);
                retval.Add("label", res);
                retval.Add("Uri", uri );
                computers.Add(retval);
            }
            return computers.ToArray();
        }

        [XmlRpcMethod("get_shares")]
        public object[] GetShares(String uri)
        {
            System.Collections.ArrayList shares = new System.Collections.ArrayList();
			CIFSClient.IClient smbclient = CIFSClient.ClientFactory.GetClient();
			String unc_filename = UriToUNC(uri);
			CIFSClient.Shares list_of_shares = smbclient.ShareEnum(unc_filename);

			foreach(CIFSClient.Share res in list_of_shares)
			{
                if(res.type.Equals("Share"))
                {
				    XmlRpcStruct retval = new XmlRpcStruct();
                    string x = uri + "/" + res.name;
                    retval.Add("label", res.name);
                    retval.Add("Uri", x);
                    shares.Add(retval);
                }
			}
            return shares.ToArray();
        }


        [XmlRpcMethod("get_remote_directory_info")]
        public XmlRpcStruct GetRemoteDirectoryInfo(String uri)
        {
            XmlRpcStruct dir_info = new XmlRpcStruct();

			CIFSClient.IClient smbclient = CIFSClient.ClientFactory.GetClient();
			String unc_filename = UriToUNC(uri);

            System.Collections.ArrayList files = new System.Collections.ArrayList();
            System.Collections.ArrayList directories = new System.Collections.ArrayList();

			CIFSClient.CIFSDirInfo dir_listing = smbclient.ReadDir(unc_filename);

            foreach(string f in dir_listing.GetFiles())
            {
				XmlRpcStruct file_info = new XmlRpcStruct();
                file_info.Add("Uri", uri+"/"+f);
                file_info.Add("label", f);
                files.Add(file_info);
            }
            dir_info.Add("Files", files.ToArray());

            foreach(string dir in dir_listing.GetDirectories())
            {
				XmlRpcStruct directory_info = new XmlRpcStruct();
                directory_info.Add("Uri", uri+"/"+dir);
                directory_info.Add("label", dir);
                directories.Add(directory_info);
            }
            dir_info.Add("Directories", directories.ToArray());

            return dir_info;

        }


        [XmlRpcMethod("record_navigation_event")]
        public void RecordNavigationEvent(string navigation_path, string type_event, string date)
        {
            if (!navigation_path.StartsWith("/"))
            {
                navigation_path = "/" + navigation_path;
            }
            if (navigation_path.EndsWith("/"))
            {
                navigation_path = navigation_path.Remove(navigation_path.Length - 1);
            }

            navigation_path = "Immersed" + navigation_path;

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

            DateTime date_object = DateTime.Parse(date);

            Hyena.Log.InformationFormat("Recording NavigationEvent: {0}, {1}, {2}", navigation_path, stat_event, date_object.ToString("yyyy-MM-dd HH:mm:ss"));
            BrarodexService.Stats.RegisterNavigationEvent(navigation_path, stat_event, date_object);
        }

        [XmlRpcMethod("record_media_event")]
        public void RecordMediaEvent(string media_type, int duration, PlaybackDetails details)
        {
            Hyena.Log.InformationFormat("record_media_event: {0}, {1}, {2}", media_type, duration, details.entry);
            BrarodexService.Stats.RegisterPlaybackEvent(media_type, duration, details);
        }

        [XmlRpcMethod("get_brarodex_activity")]
        public XmlRpcStruct GetBrarodexActivity()
        {
            Hyena.Log.Information("get_brarodex_activity");
            XmlRpcStruct result = new XmlRpcStruct();
            result.Add("ID", BrarodexService.Activity.CurrentActivity);
            return result;
        }



        [XmlRpcMethod("get_films_filter_categories")]
        public XmlRpcStruct[] GetFilmsFilterCategories()
        {
            Hyena.Log.Information("get_films_filter_categories");
            return film_server.GetFilmsFilterCategories();
        }

        [XmlRpcMethod("get_films_filter_categories_elements")]
        public XmlRpcStruct GetFilmsFilterCategoriesElements(XmlRpcStruct param)
        {
            Hyena.Log.Information("get_films_filter_categories_elements");
            return film_server.GetFilmsFilterCategoriesElements(param["category"].ToString(),
                                                               (object[])param["filters"],
                                                               (int)param["query_id"],
                                                               (int)param["offset"],
                                                               (int)param["limit"]);
        }

        [XmlRpcMethod("get_films_filtered")]
        public XmlRpcStruct GetFilmsFiltered(XmlRpcStruct param)
        {
            Hyena.Log.Information("get_films_filtered");
            return film_server.GetFilmsFiltered((object[])param["filters"],
                                                (string[])param["columns"],
                                                (int)param["query_id"],
                                                (int)param["offset"],
                                                (int)param["limit"]);
        }

        [XmlRpcMethod("get_files_for_film")]
        public XmlRpcStruct GetFilesForFilm(XmlRpcStruct param)
        {
            Hyena.Log.Information("get_files_for_film");
            return film_server.GetFilesForFilm(param["element_id"].ToString());
        }

        [XmlRpcMethod("get_covers_from_cache")]
        public XmlRpcStruct GetMovieCoversFromCache(XmlRpcStruct param)
        {
            return BrarodexService.Covers.GetCoversFromCache (param);
        }

        [XmlRpcMethod("Webcontent.Get")]
        public object Retrieve(XmlRpcStruct args)
        {
            Hyena.Log.InformationFormat(
                "Service \"{0}\"", args["service_name"]);


            ObvaTo.WebContentExtractor.Extractable service = null;

            try {
                service = BrarodexService.Providers.FindService(args["service_name"].ToString());
            }
            catch (InvalidNameException) {

                string error;
                error =  "The name of the service should be in the format "
                       + "NameSpace.ServiceName";

                throw new XmlRpcFaultException(32602, error);
            }
            catch (ServiceNotFoundException) {

                string error;
                error = string.Format("The service \"{0}\" does not exist on this server.",
                                      args["service_name"]);
                
                throw new XmlRpcFaultException(32602, error);
            }

            // The arguments to the service are passed as a structure within the request.
            // The structure maps string keys to other data types (unlike StringDict)

            Hyena.Log.InformationFormat("Arguments (as strings):");

            ObvaTo.WebContentExtractor.StringDict service_args = new ObvaTo.WebContentExtractor.StringDict();

            if (args["arguments"] == null || !(args["arguments"] is XmlRpcStruct)) {
                throw new XmlRpcFaultException(32602,
                    "There should be a key named \"arguments\", of type structure containing "
                  + "any arguments that you wish to pass to the service.");
            }

            foreach (System.Collections.DictionaryEntry arg in (XmlRpcStruct)args["arguments"]) {

                service_args.Add((string)arg.Key, arg.Value.ToString());
            	Hyena.Log.InformationFormat(
                    "{0}=>{1}", arg.Key, arg.Value);
            }
            
            try {
                service.Extract(service_args);
            }
            catch (Exception e) {
                throw new XmlRpcFaultException(32602, e.ToString());
            }
            
            Hyena.Log.InformationFormat(
                "Result: {0}", service);

            return service;

        }

		[XmlRpcMethod("get_local_drives")]
		public object[] GetLocalDrives()
		{
			System.Collections.ArrayList drives = new System.Collections.ArrayList();
			DriveInfo[] listDrives = DriveInfo.GetDrives();
			foreach (DriveInfo drive in listDrives)
			{
				if(drive.IsReady)
				{
                	XmlRpcStruct retval = new XmlRpcStruct();
					String localfile = SafeUri.FilenameToUri(drive.Name);
                    retval.Add("Uri", localfile);
                    retval.Add("label", drive.Name.Replace("\\",""));
                    retval.Add("VolumeLabel", drive.VolumeLabel);
                    drives.Add(retval);
				}
			}
			return drives.ToArray();
		}


		[XmlRpcMethod("get_local_directory_info")]
        public XmlRpcStruct GetLocalDirectoryInfo(String uri)
        {
            XmlRpcStruct dir_info = new XmlRpcStruct();
			SafeUri safe_file = new SafeUri(uri);
            System.Collections.ArrayList files = new System.Collections.ArrayList();
            System.Collections.ArrayList directories = new System.Collections.ArrayList();

            DirectoryInfo dInfo = new DirectoryInfo (safe_file.LocalPath);
            foreach(FileInfo local_file in dInfo.GetFiles())
            {
				XmlRpcStruct file_info = new XmlRpcStruct();
                String localfile = SafeUri.FilenameToUri(local_file.FullName);
                file_info.Add("Uri", localfile);
                file_info.Add("label", local_file.Name);
                files.Add(file_info);
            }
            dir_info.Add("Files", files.ToArray());

            foreach(DirectoryInfo dir in dInfo.GetDirectories())
            {
				XmlRpcStruct directory_info = new XmlRpcStruct();
                String localfile = SafeUri.FilenameToUri(dir.FullName+ "\\");
                directory_info.Add("Uri", localfile);
                directory_info.Add("label", dir.Name);
                directories.Add(directory_info);
            }
            dir_info.Add("Directories", directories.ToArray());
            return dir_info;
        }


        [XmlRpcMethod("get_albums_filter_categories")]
        public XmlRpcStruct[] GetAlbumsFilterCategories()
        {
            Hyena.Log.Information("get_albums_filter_categories");
            return audio_server.GetAlbumsFilterCategories();
        }

        [XmlRpcMethod("get_albums_filtered")]
        public XmlRpcStruct GetAlbumsFiltered(XmlRpcStruct param)
        {
            Hyena.Log.Information("get_albums_filtered");
            return audio_server.GetAlbumsFiltered(param["filters"].ToString(),
                                                (int)param["query_id"],
                                                (int)param["offset"],
                                                (int)param["limit"]);
        }

        [XmlRpcMethod("get_tracks_for_album")]
        public XmlRpcStruct[] GetTracksForAlbum(XmlRpcStruct param)
        {
            Hyena.Log.Information("get_tracks_for_album");
            return audio_server.GetTracksForAlbum(param["element_id"].ToString());
        }

        [XmlRpcMethod("get_playlist_tracks")]
        public XmlRpcStruct GetPlaylistTracks(XmlRpcStruct param)
        {
            Hyena.Log.Information("get_playlist_tracks");
            return audio_server.GetPlaylistTracks((int)param["query_id"],
                                                (int)param["offset"],
                                                (int)param["limit"]);
        }
	}
}
