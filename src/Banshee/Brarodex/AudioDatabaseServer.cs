/*
 * Answers remote requests about the music library by querying the Banshee database and passing
 * results to the base class's SendData and SendElements. Album browsing runs in two stages.
 * GetAlbumCategories lists the values of a filter, then GetAlbumsInSubCategory fetches the albums
 * for each value, and GetAlbumsFiltered adds cover and track-count data before emitting them in
 * batches. Playlist methods read the library's PlaylistSource children or rewrite
 * CorePlaylistEntries directly; writes renumber ViewOrder from zero, then refresh the cached
 * count. Long-running requests store their query_id in a static field under a lock, so a newer
 * request, or a query_id of -1, makes an older one stop with -1.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;

using Hyena;
using Hyena.Json;
using Hyena.Data.Sqlite;
using Banshee.Sources;
using Banshee.Base;
using Banshee.Collection;
using Banshee.Collection.Database;
using Banshee.ServiceStack;
using Banshee.Playlist;

namespace Banshee.Brarodex
{
	/// <summary>
	/// Query ids and their locks are static, so all instances share one current request for each
	/// kind: album lists, playlist lists and playlist tracks. UpdatePlaylist also writes the
	/// playlist-tracks id.
	/// </summary>
	public class AudioDatabaseServer : CommonDatabaseExportJson
	{
		private static object albums_query_mutex = new object ();
		private static int albums_query_id = 0;
		
		private static object playlist_tracks_query_mutex = new object ();
		private static int playlist_tracks_query_id = 0;
		
		private static object playlist_query_mutex = new object ();
		private static int playlist_query_id = 0;

		
		/// <summary>
		/// The four labels are the same strings that GetAlbumCategories and GetAlbumsInSubCategory
		/// switch on. query_id is always 0 here, and the result is whatever SendData returns.
		/// </summary>
		public int SendAlbumFilters (string service_name)
		{
			Dictionary<string, object> artist_filter = new Dictionary<string, object > {
				{"id", "0"},
				{"label", "ARTIST"}
			};
			 
			Dictionary<string, object> genre_filter = new Dictionary<string, object > {
				{"id", "1"},
				{"label", "GENRE"}
			};
			
			Dictionary<string, object> name_filter = new Dictionary<string, object > {
				{"id", "2"},
				{"label", "NAME"}
			};
			
			Dictionary<string, object> year_filter = new Dictionary<string, object > {
				{"id", "3"},
				{"label", "YEAR"}
			};
			
			JsonObject json = new JsonObject ();
			json.Add ("elements", toJsonObject (new Dictionary<string, object>[] {artist_filter, genre_filter, name_filter, year_filter}));
			json.Add ("query_id", 0);
			
			return SendData (service_name, json);
		}

		
		/// <summary>
		/// Returns one id/label pair per distinct value of the filter, or null for a filter not
		/// handled below; NAME and ALBUM share one query. For GENRE and YEAR the id and label are
		/// the same text, with a placeholder for missing values.
		/// </summary>
		public ArrayList GetAlbumCategories (string filter)
		{
			//Get categories
			string qryGetCategories;
			
			switch (filter) {
			case "ARTIST":
				qryGetCategories = @"SELECT DISTINCT 
                        Artist.ArtistID, Artist.Name 
                      FROM CoreTracks Track, CoreArtists Artist 
                      WHERE Track.ArtistID = Artist.ArtistID
                        AND Track.PrimarySourceID = {0} AND Track.LastStreamError <> {1}
                      ORDER BY Artist.Name";
				break;
			
			case "GENRE":
				qryGetCategories = @"SELECT DISTINCT 
                        ifnull(Track.Genre, 'Unknown Genre'),
                        ifnull(Track.Genre, 'Unknown Genre')
                      FROM CoreTracks Track
                      WHERE Track.PrimarySourceID = {0} AND Track.LastStreamError <> {1}
                      ORDER BY Track.Genre";
				break;
			
			case "NAME":
			case "ALBUM":
				qryGetCategories = @"SELECT 
                        Album.AlbumID,
                        Album.Title
                      FROM CoreTracks Track, CoreAlbums Album
                      WHERE Track.AlbumID = Album.AlbumID
                        AND Track.PrimarySourceID = {0}  AND Track.LastStreamError <> {1}
                      GROUP BY Album.AlbumID
                      ORDER BY upper(substr(Album.Title, 1, 1))";
				break;
			
			case "YEAR":
				qryGetCategories = @"SELECT DISTINCT 
                        ifnull(nullif(Track.Year, 0), 'Unknown Year'),
                        ifnull(nullif(Track.Year, 0), 'Unknown Year')
                      FROM CoreTracks Track
                      WHERE Track.PrimarySourceID = {0} AND Track.LastStreamError <> {1}
                      ORDER BY Track.Year";
				break;
			
			default:
				return null;
			}
			
			// {0} limits rows to the music library's tracks and {1} drops tracks whose
			// LastStreamError is 1; every query in this class uses the same exclusion.
			qryGetCategories = String.Format (qryGetCategories,
				ServiceManager.SourceManager.MusicLibrary.DbId, 1);
			
			var unknown_elements = new ArrayList ();
			var categories = new ArrayList ();
			using (var reader = new HyenaDataReader (ServiceManager.DbConnection.Query (qryGetCategories, new ArrayList ().ToArray ()))) {
				while (reader.Read ()) {
				   var c = new Dictionary<string, object> ();
				   c.Add ("id", reader.Get<string> (0));
				   c.Add ("label", reader.Get<string> (1));
				   
				   var label = c ["label"] as string;
				   // Empty and placeholder labels are held back and appended after the sorted
				   // ones. Example: SQL sorts NULL genres first, so rows 'Unknown Genre', 'Jazz',
				   // 'Rock' are returned as 'Jazz', 'Rock', 'Unknown Genre'.
				   if (String.IsNullOrEmpty (label) || label.StartsWith ("Unknown ")) {
					    unknown_elements.Add (c);
					} else {
					    categories.Add (c);
					}
				}
			}
			
			categories.AddRange (unknown_elements);
			
			return categories;
		}
		
		
		/// <summary>
		/// Turns one category id back into a SQL condition and returns the matching albums, one
		/// dictionary of strings per AlbumID, or null for an unknown filter. label is passed by ref
		/// because the NAME/ALBUM case replaces it for the caller.
		/// </summary>
		public ArrayList GetAlbumsInSubCategory (string filter, string element_id, ref string label)
		{
			var qry_parameters = new ArrayList ();
			
			string category_sql = "";
			switch (filter) {
			case "ARTIST":
				category_sql += " AND CoreAlbums.ArtistID = ?";
				qry_parameters.Add (element_id);
				break;
			
			case "GENRE":
				// The placeholder ids from GetAlbumCategories are mapped back to the stored
				// values: 'Unknown Genre' to a NULL genre and, below, 'Unknown Year' to Year = 0.
				if (element_id.Equals ("Unknown Genre")) {
					category_sql += " AND CoreTracks.Genre IS NULL";
				} else {
					category_sql += " AND CoreTracks.Genre = ?";
					qry_parameters.Add (element_id);
				}
				break;
			
			case "NAME":
			case "ALBUM":
				// Here each album is its own category. The label is then cut to its first
				// character, e.g. 'Abbey Road' becomes 'A', and the caller stores that as
				// CategoryLabel.
				category_sql = " AND CoreAlbums.AlbumID = ?";
				qry_parameters.Add (element_id);
			
				// need to shorten the label string here so that the parser does
				// not complain about a wrong JSON string when he encounters 
				// '<unicode char>' characters
				label = label.Substring (0, 1);
				break;
			
			case "YEAR":	
				category_sql += " AND CoreTracks.Year = ?";
				if (element_id.Equals ("Unknown Year")) {
					qry_parameters.Add ("0");
				} else {
					qry_parameters.Add (element_id);
				}
				break;
			
			default:
				return null;
			}
			
			// Year gets the same 'Unknown Year' placeholder as in GetAlbumCategories; the six
			// columns are read back as strings in this order.
			var columns = "CoreAlbums.AlbumID, CoreAlbums.ArtistID, " +
				"ifnull(nullif(CoreTracks.Year, 0), 'Unknown Year'), " +
				"CoreAlbums.Title, CoreAlbums.ArtistName, CoreTracks.Genre";
			
			// NOTE: we need to select the album id and the artist id here, since we need
			// then later because there may be albums with the same title but 
			// different artists and differnt id (for example 'Greatest Hits')
			var qryGetCategories = String.Format (@"SELECT {0} 
                  FROM CoreAlbums, CoreTracks 
                  WHERE CoreTracks.AlbumID = CoreAlbums.AlbumID
                  AND CoreTracks.PrimarySourceID = {1}
                  AND CoreTracks.LastStreamError <> {2} {3}
                  GROUP BY CoreAlbums.AlbumID",
		      columns,
		      ServiceManager.SourceManager.MusicLibrary.DbId, 
		      1,
		      category_sql
	    );
			
			var albums = new ArrayList ();
			try {
				// Only the ids are bound as parameters; the library id and the fixed 1 are
				// formatted into the text. On any failure the error is logged and the albums read
				// so far, possibly none, are returned.
				using (var reader = new HyenaDataReader (ServiceManager.DbConnection.Query (qryGetCategories, qry_parameters.ToArray ()))) {
					while (reader.Read ()) {
					   var track = new Dictionary<string, object> ();
					   track.Add ("AlbumID", reader.Get<string> (0));
					   track.Add ("ArtistID", reader.Get<string> (1));
					   track.Add ("Year", reader.Get<string> (2));
					   track.Add ("Title", reader.Get<string> (3));
					   track.Add ("Artist", reader.Get<string> (4));
					   track.Add ("Genre", reader.Get<string> (5));
					   albums.Add (track);
					}
				}
			} catch (Exception e) {
				Log.ErrorFormat ("!!! SQL Error !!!");
				Log.ErrorFormat ("Error: {0}\n", e);
			}
			return albums;
		}
		
		
		/// <summary>
		/// Streams every album of every category for the filter. Storing the shared id first lets a
		/// newer call, or one with -1, cancel a loop that is already running: its check before each
		/// album sees a different id and returns -1. Returns 0 when called with -1, otherwise the
		/// result of the final SendElements.
		/// </summary>
		public int GetAlbumsFiltered (string service_name, string filter, int query_id)
		{
			lock (albums_query_mutex) {
				albums_query_id = query_id;
			}
			if (query_id == -1) {
				return 0;
			}
			
			var categories_array = new ArrayList ();
			
			var categories = GetAlbumCategories (filter);
			foreach (Dictionary<string, object> categoryObject in categories) {
				//Get track info
				var element_id = categoryObject ["id"];
				var label = categoryObject ["label"] as string;
				if (element_id != null && label != null) {
					var tracks = GetAlbumsInSubCategory (filter, element_id.ToString (), ref label);
					foreach (Dictionary<string, object> track in tracks) {
						lock (albums_query_mutex) {
							if (albums_query_id != query_id)
								return -1;
						}
						// Albums with no title or with the title 'None' are skipped, so they are
						// neither enriched nor sent.
						if (track ["Title"] != null && track ["Title"].ToString () != "None") {
							track.Add ("CategoryLabel", label);
							
							//Get Cover's information
							AddAlbumCoverInformation (track, (string)track ["Artist"], (string)track ["Title"]);
							
							//Get extended information about the track, so that the client knowns how many results
							//to get before requesting the next batch of info (number of lines per track)
							AddExtendedInformation (track);
						 
							categories_array.Add (track);
						
							//Send Response
							if (categories_array.Count > 10) {
								// Once more than ten albums have been collected, that is from the
								// eleventh on, an intermediate batch goes out with the final flag
								// false; a negative result aborts the whole request with -1.
								if (SendElements (
									service_name, 
									null, 
									categories_array, 
									albums_query_mutex, 
									albums_query_id, 
									query_id, 
									false
								) < 0) {
									return -1;
								}
							}
						}
					}
				}
			}
			// The closing call passes true as the final flag with whatever remains, even an empty
			// list.
			return SendElements (service_name, 
				null, 
				categories_array, 
				albums_query_mutex,
				albums_query_id, 
				query_id, 
				true
			);
		}
		
		/// <summary>
		/// Covers are looked up by artist and album name at size 0. CoverUri and CoverFilename are
		/// added only when that file exists, so consumers must allow them to be absent.
		/// </summary>
		public void AddAlbumCoverInformation (Dictionary<string, object> current_track, string artist, string album)
		{
			string cover_uri = CoverArtSpec.CreateArtistAlbumId (artist, album);
			if (CoverArtSpec.CoverExistsForSize (cover_uri, 0)) {
				current_track.Add ("CoverUri", cover_uri);
				current_track.Add ("CoverFilename", CoverArtSpec.GetPathForSize (cover_uri, 0));
			}		
		}
		
		/// <summary>
		/// NumTracks counts the album's tracks in all sources, excluding LastStreamError 1; count()
		/// yields exactly one row, so the key is added once.
		/// </summary>
		public void AddExtendedInformation (Dictionary<string, object> album)
		{
			var album_id = album ["AlbumID"] as string;
			
			var qry = String.Format (@"SELECT count(CoreTracks.TrackID) FROM CoreTracks WHERE
                                CoreTracks.AlbumID = ?
                            AND CoreTracks.LastStreamError <> {0}",
			      1
		    );
			using (var reader = new HyenaDataReader (ServiceManager.DbConnection.Query (qry, new object[] {album_id}))) {
				while (reader.Read ()) {
					album.Add ("NumTracks", reader.Get<int> (0));
				}
			}
		}
		
		/// <summary>
		/// Sends all tracks of one album in a single message, with no batching or query-id check;
		/// query_id is only echoed back.
		/// </summary>
		public int GetTracksForAlbum (string service_name, string iAlbumID, int query_id)
		{
			string sql = string.Format ("CoreTracks.AlbumID = ? AND CoreTracks.LastStreamError <> {0}", 1);

			var tracks = new ArrayList ();
			foreach (DatabaseTrackInfo dbi in DatabaseTrackInfo.Provider.FetchAllMatching (sql, iAlbumID)) {
				var current_track = new JsonObject ();
				current_track.Add ("TrackID", dbi.TrackId);
				current_track.Add ("TrackTitle", dbi.TrackTitle);
				current_track.Add ("TrackNumber", dbi.TrackNumber);
				current_track.Add ("AlbumID", dbi.AlbumId);
				current_track.Add ("AlbumTitle", dbi.AlbumTitle);
				current_track.Add ("ArtistID", dbi.ArtistId);
				current_track.Add ("ArtistName", dbi.ArtistName);
				current_track.Add ("Uri", dbi.Uri.AbsoluteUri);
				tracks.Add (current_track);
			}
			
			var json = new JsonObject ();
			json.Add ("tracks", toJsonObject (tracks));
			json.Add ("query_id", query_id);
			return SendData (service_name, json);
		}
		
		/// <summary>
		/// Lists the library's playlist children with id, name, the fixed type 'Core' and track
		/// count, batched like GetAlbumsFiltered. The batch-size check runs for every child,
		/// including children that are not playlists.
		/// </summary>
		internal int GetPlaylists (string service_name, int query_id)
		{
			lock (playlist_query_mutex) {
				playlist_query_id = query_id;
			}
			if (query_id == -1) {
				return 0;
			}
			
			var playlists = new ArrayList ();
			foreach (var child in ServiceManager.SourceManager.MusicLibrary.Children) {
				JsonObject json = null;
				var playlist = child as PlaylistSource;
				if (playlist != null) {
					if (playlist.DbId != null) {
						json = new JsonObject ();
						json.Add ("id", playlist.DbId);
						json.Add ("name", playlist.Name);
						json.Add ("playlist_type", "Core");
						json.Add ("track_count", playlist.Count);
						playlists.Add (json);
					}
				}
				
				//Send Response
				if (playlists.Count > 10) {
					if (SendElements (
						service_name,
						null,
						playlists,
						playlist_query_mutex,
						playlist_query_id, 
						query_id, 
						false
					) < 0) {
						return -1;
					}
				}
			}

			return SendElements (
				service_name, 
				null, 
				playlists, 
				playlist_query_mutex, 
				playlist_query_id, 
				query_id, 
				true
			);
		}
		
		/// <summary>
		/// TrackCount is stored as a string computed as the highest ViewOrder plus one; for
		/// example, orders 0 to 4 give 5. This equals the entry count only while orders run
		/// contiguously from 0, which the writers below keep. Always returns 0.
		/// </summary>
		public int AddPlaylistInformation (JsonObject current_playlist, int playlist_id)
		{
			// track count
			var count = (int)ServiceManager.DbConnection.Query<long> (
				"SELECT MAX(ViewOrder) + 1 FROM CorePlaylistEntries WHERE PlaylistID = ?",
				playlist_id);
			current_playlist.Add ("TrackCount", count.ToString ());
			
			return 0;
		}
		
		/// <summary>
		/// Only the 'Core' type, or no type, is looked up. Any other type, or a playlist id that is
		/// not found, ends with an empty final batch.
		/// </summary>
		public int GetPlaylistTracks (string service_name, int playlist_id, string playlist_type, int query_id)
		{
			lock (playlist_tracks_query_mutex) {
				playlist_tracks_query_id = query_id;
			}
			if (query_id == -1) {
				return 0;
			}
			
			var tracks = new ArrayList ();
			if (String.IsNullOrEmpty (playlist_type) || playlist_type.Equals ("Core")) {
				foreach (var source in ServiceManager.SourceManager.MusicLibrary.Children) {
					var playlist = source as PlaylistSource;
					if (playlist != null && playlist.DbId == playlist_id) {
						// Reloading the model and counts first makes Count and the indexer reflect
						// the current rows, including rows written directly by the methods below.
						playlist.TrackModel.Reload ();
						playlist.UpdateCounts ();
						for (int i = 0; i < playlist.Count; i++) {
							TrackInfo tr = playlist.TrackModel[i];
							if (SendPlaylistTrackInformation (tr, tracks, service_name, query_id) == -1) {
								return -1;
							}
						}
						break;
					}
				}
			}
			return SendElements (
				service_name, 
				null, 
				tracks, 
				playlist_tracks_query_mutex,
				playlist_tracks_query_id, 
				query_id, 
				true
			);
		}
		
		/// <summary>
		/// Adds the track's title, album and album artist plus cover data to the shared list, and
		/// emits an intermediate batch once the list holds more than ten; -1 tells the caller to
		/// stop.
		/// </summary>
		private int SendPlaylistTrackInformation (TrackInfo track, 
			ArrayList tracks, string service_name, int query_id)
		{
			//Album Data
			var current_track = new Dictionary<string, object>();
			current_track.Add ("TrackTitle", track.TrackTitle);
			current_track.Add ("AlbumTitle", track.AlbumTitle);
			current_track.Add ("ArtistName", track.AlbumArtist);
			
			//Get Cover Information
			AddAlbumCoverInformation (current_track, (string)current_track ["ArtistName"],
			                        (string)current_track ["AlbumTitle"]);
			tracks.Add (current_track);
			
			//Send response
			if (tracks.Count > 10) {
				if (SendElements (
					service_name,
					null, 
					tracks, 
					playlist_tracks_query_mutex,
					playlist_tracks_query_id, 
					query_id, 
					false
				) < 0) {
					return -1;
				}
			}
			return 0;
		}
		
		/// <summary>
		/// Replaces the playlist's entries with the given track ids, in order. The query id is
		/// stored even when nothing else happens; a playlist id of 0 or null tracks changes
		/// nothing.
		/// </summary>
		public void UpdatePlaylist (string service_name, int playlist_id, 
			JsonArray tracks, int query_id)
		{
			lock (playlist_tracks_query_mutex) {
				playlist_tracks_query_id = query_id;
			}
			if (query_id == -1) {
				return;
			}

			if (playlist_id != 0 && (tracks != null)) {
				//Drop old entries
				ServiceManager.DbConnection.Execute (
					"DELETE FROM CorePlaylistEntries WHERE CorePlaylistEntries.PlaylistID = ?",
					playlist_id
				);
							
				//Add table again
				int i = 0;
				// Entries get ViewOrder 0, 1, 2, … in array order and a null EntryID, leaving the
				// key to the database.
				foreach (int id in tracks) {
					ServiceManager.DbConnection.Execute (
						@"INSERT INTO CorePlaylistEntries 
                          (EntryID, PlaylistID, TrackID, ViewOrder)
                          VALUES (null, ?, ?, ?)",
						playlist_id, id, i
					);
					i++;
				}
				
				UpdateTrackCountPlaylist (playlist_id);
			}
		}
		
		private int CountTracksInPlaylist (int playlist_id)
		{
			// find out how many songs there are in playlist
			return ServiceManager.DbConnection.Query<int> (
					"SELECT count(*) FROM CorePlaylistEntries \r\n                              WHERE PlaylistID = ?", playlist_id);
		}

		
		/// <summary>
		/// Writes the actual entry count into CachedCount and sets SortColumn to -1 and SortType to
		/// 0.
		/// </summary>
		private void UpdateTrackCountPlaylist (int playlist_id)
		{
			ServiceManager.DbConnection.Execute (
@"UPDATE CorePlaylists
                            SET SortColumn = -1,
                                SortType = 0, 
                                CachedCount = ? 
                            WHERE PlaylistID = ?", CountTracksInPlaylist (playlist_id), playlist_id);
		}
		
		/// <summary>
		/// Saves the list order as ViewOrder 0 to n-1. Entries created by AddToPlaylist reach the
		/// database only through this Save. Afterwards it refreshes CachedCount and reloads every
		/// PlaylistSource with this id.
		/// </summary>
		internal void ReorderPlaylist (List<DatabasePlaylistEntryInfo> playlist_to_reorder, int playlist_id)
		{
			//Reorder tracks
			int view_order = 0;
			foreach (DatabasePlaylistEntryInfo dpei in playlist_to_reorder) {
				dpei.ViewOrder = view_order++;
				dpei.Save ();
			}
			
			// Update the track count for this playlist
			UpdateTrackCountPlaylist (playlist_id);

			// find playlist and reload it
			foreach (PlaylistSource source in ServiceManager.SourceManager.FindSources<PlaylistSource> ()) {
				if (source.DbId == playlist_id) {
					source.Reload ();
				}
			}
		}
		
		/// <summary>
		/// Inserts the track ids as a block at position, or appends them when position is negative
		/// or past the last entry. Example: entries A, B, C with position 1 and tracks x, y become
		/// A, x, y, B, C, renumbered 0 to 4.
		/// </summary>
		internal void AddToPlaylist (int playlist_id, JsonArray tracks, int position)
		{
			if (playlist_id != 0 && tracks != null) {
				var current_playlist = new List<DatabasePlaylistEntryInfo> ();
				
				//Get tracks
				foreach (DatabasePlaylistEntryInfo playlist_entry in 
					DatabasePlaylistEntryInfo.Provider.FetchAllMatching (
					"CorePlaylistEntries.PlaylistID = ? ORDER BY CorePlaylistEntries.ViewOrder",
					playlist_id)) {
					current_playlist.Add (playlist_entry);
				}
				
				//Inster at the end
				bool insert_at_end = true;
				if (position >= 0 && position < current_playlist.Count) {
					insert_at_end = false;
				}
				
				//Add tracks
				int i = position;
				foreach (int track_id in tracks) {
					//Create the new playlist entry
					var track = new DatabasePlaylistEntryInfo ();
					track.PlaylistID = playlist_id;
					track.TrackID = track_id;
					if (insert_at_end) {
						current_playlist.Add (track);
					} else {
						current_playlist.Insert (i, track);
						i++;
					}
				}
				
				//Save playlist
				ReorderPlaylist (current_playlist, playlist_id);
			}
		}
		
		/// <summary>
		/// track_positions holds ViewOrder values, not track ids. Matching entries are deleted and
		/// the rest are renumbered; for example, A0, B1, C2, D3 with positions 1 and 3 leave A0,
		/// C1.
		/// </summary>
		internal void RemoveFromPlaylist (int playlist_id, JsonArray track_positions)
		{
			if (playlist_id != 0 && track_positions != null) {
				var playlist_entries = new List<DatabasePlaylistEntryInfo> ();
				var final_playlist = new List<DatabasePlaylistEntryInfo> ();
				
				//Get tracks
				foreach (DatabasePlaylistEntryInfo playlist_entry in 
					DatabasePlaylistEntryInfo.Provider.FetchAllMatching (
					"CorePlaylistEntries.PlaylistID = ? ORDER BY CorePlaylistEntries.ViewOrder",
					playlist_id)) {
					playlist_entries.Add (playlist_entry);
				}
				
				//Remove the entries
				foreach (DatabasePlaylistEntryInfo playlist_entry in playlist_entries) {
					if (track_positions.Contains (playlist_entry.ViewOrder)) {
						//Remove this entry...
						DatabasePlaylistEntryInfo.Provider.Delete (playlist_entry);
					} else {
						//Keep it
						final_playlist.Add (playlist_entry);
					}
				}
				
				//Update the view order
				ReorderPlaylist (final_playlist, playlist_id);
			}
		}
		
		/// <summary>
		/// Picks the next 'New Playlist' name, saves and adds the playlist, reports its id to
		/// 'PlaylistCreated', then resends the playlist list under query_id.
		/// </summary>
		internal void CreatePlaylist (int query_id)
		{
			lock (playlist_query_mutex) {
				playlist_query_id = query_id;
			}

			// find out what the highest number that appears is in "New Playlist"
			// (example: New Playlist14 will become name to be used
			int highestPlaylistNum = 0, qtyOfNewPlaylistIn = 0,
				playlistPostNumber = 0;

			foreach (Source child in ServiceManager.SourceManager.MusicLibrary.Children) {
				// Names shorter than 'New Playlist' are skipped, so Substring cannot run past the
				// end.
				if (child.Name.Length >= 12) {
				    if (child.Name.Substring (0, 12) == "New Playlist") {
					    // increment count
					    qtyOfNewPlaylistIn++;
					    if (child.Name.Length > 12) {
						    // "New Playlist" has something after it
						    // get the rest of the string
						    // see if it is a number
						    string sTemp = child.Name.Substring (12,
						                                     child.Name.
						                                     Length - 12);
						    // TryParse accepts surrounding whitespace, so the trailing space of
						    // names made here still parses: 'New Playlist4 ' yields 4, while 'New
						    // Playlist ' and 'New Playlist Four' count as 0.
						    if (Int32.TryParse (sTemp, out playlistPostNumber)) {
							    // the rest of the string is a number -
							    // get that number
							    playlistPostNumber =
								    Int32.Parse (child.Name.Substring (12,
								                                     child.
								                                     Name.
								                                     Length -
								                                     12).
						                     ToString ());
						    } else {
							    // for some reason it could not be converted
							    // perhaps it is a playlist named
							    // "New Playlist Four"
							    // just give it a lowest playlist number
							    playlistPostNumber = 0;
						    }

						    if (playlistPostNumber > highestPlaylistNum)
							    highestPlaylistNum = playlistPostNumber;
					    }
				    }
				}
			}
			// now create the new name
			string playlistName = "";
			// Example: existing 'New Playlist ' and 'New Playlist4 ' give a count of 2 and a
			// highest number of 4, so the new name is 'New Playlist5 '. Both branches keep a
			// trailing space.
			if (qtyOfNewPlaylistIn == 0) {
				// no "New Playlist" playlists found - name this one
				// "New Playlist"
				playlistName = "New Playlist ";
			} else {
				highestPlaylistNum++;
				playlistName = "New Playlist" + highestPlaylistNum.ToString () + " ";
			}
			//Create new playlist
			var pl = new PlaylistSource (playlistName, ServiceManager.SourceManager.MusicLibrary);
			pl.Save ();
			
			ServiceManager.SourceManager.MusicLibrary.AddChildSource (pl);

			//Respond
			JsonObject json = new JsonObject ();
			json.Add ("id", pl.DbId);
			SendData ("PlaylistCreated", json);

			// repopulate playlist list
			GetPlaylists ("Playlists", query_id);
		}
	}
}
