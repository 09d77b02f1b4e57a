/*
 * Serves named XML-RPC methods for a remote front end. These cover browsing network computers, SMB
 * shares, remote and local directories and drives; recording navigation and playback statistics;
 * querying film and album catalogues and cached covers; and running web-content extractors. Each
 * method hands its request values to a helper: two static catalogue servers, a CIFS client, or
 * services reached through BrarodexService. Results are packed into XmlRpcStruct entries, mostly
 * label plus Uri. Struct parameters are read by key and cast directly, so a missing key or a value
 * of another XML-RPC type makes the method throw.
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
    public class BrarodexRPCServiceOld : CookComputing.XmlRpc.XmlRpcListenerService
    {
		/// <summary>
		/// Static, so every instance of this service, and every request, uses the same two
		/// catalogue server objects.
		/// </summary>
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
                    string share_uri = uri + "/" + res.name;
                    retval.Add("label", res.name);
                    retval.Add("Uri", share_uri);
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

			// The listing gives bare names, so each child Uri is the caller's URI plus /name,
			// ready to be passed back for the next level.
			CIFSClient.CIFSDirInfo dir_listing = smbclient.ReadDir(unc_filename);

            foreach(string f in dir_listing.GetFiles())
            {
				XmlRpcStruct file_info = new XmlRpcStruct();
                file_info.Add("Uri", uri+"/"+f);
                file_info.Add("label", f);
                files.Add(file_info);
            }
            // Files and Directories are always present, as empty arrays when the directory has no
            // entries of that kind.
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
            // Normalizes to one leading slash and no trailing slash before the Immersed prefix.
            // For example, "music/albums/" becomes "/music/albums/", then "/music/albums", then
            // "Immersed/music/albums". Only one trailing slash is removed.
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
            // The comparison ignores case, so "enter" and "Exit" both match. Any other value is
            // logged and the method returns before anything is registered, so the initial start
            // value never reaches the registration call.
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

            // Parsed with the current culture; a date it cannot read throws FormatException before
            // anything is registered.
            DateTime date_object = DateTime.Parse(date);

            Hyena.Log.InformationFormat("Recording NavigationEvent: {0}, {1}, {2}", navigation_path, stat_event, date_object.ToString("yyyy-MM-dd HH:mm:ss"));
            BrarodexService.Stats.RegisterNavigationEvent(navigation_path, stat_event, date_object);
        }

        [XmlRpcMethod("record_media_event")]
        public void RecordMediaEvent(string media_type, int duration, PlaybackDetails details)
        {
            // details arrives as a PlaybackDetails built from the request struct, and is passed
            // through unchanged.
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
            // category is taken as text. filters must arrive as an array, and query_id, offset and
            // limit as ints; all are handed to the film server as they are.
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
            // Both filters and columns must arrive as arrays of the cast types, and the three
            // paging values as ints.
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


            // Looks up the extractor by service_name. A malformed name and an unknown service each
            // become an XmlRpcFaultException with code 32602 and a readable message.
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

            // A missing key reads as null from the struct, so both absence and a non-struct value
            // raise the same fault. StringDict holds only strings, so each value is flattened with
            // ToString; an int 5 reaches the extractor as "5".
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
                // The extractor object itself is returned after Extract, so its state after
                // extraction is what gets serialized as the response. Any extraction error becomes
                // a fault carrying the full exception text.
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
				// Drives that are not ready, such as an empty optical drive, are skipped, because
				// their VolumeLabel cannot be read.
				if(drive.IsReady)
				{
                	XmlRpcStruct retval = new XmlRpcStruct();
					// Uri is the drive root as a file URI. label is the root name with backslashes
					// removed, so C:\ is shown as C:.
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

            // The URI is turned back into a local path; GetFiles and GetDirectories throw if it is
            // missing or unreadable.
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
                // Directory Uris get a trailing backslash before conversion, so they end with a
                // separator while file Uris do not.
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
            // Unlike the film calls, filters is passed on as text through ToString rather than
            // cast to an array.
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
