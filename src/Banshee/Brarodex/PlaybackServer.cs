/*
 * Bridges the Banshee player to remote clients. Player events and library or playlist changes are
 * forwarded as JSON messages through SendData, and calls are exposed that start playlists, queues
 * and files, step tracks, toggle playback and read or set the volume. Library handlers can only be
 * attached once both the music and video libraries exist, so startup is retried on each added
 * source until it succeeds. Track details for every state message come from GetTrackInfo, which
 * also tags the active playlist.
 */
namespace Banshee.Brarodex {
	using System;
	using System.Collections.Generic;

	using Mono.Unix;
	using CookComputing.XmlRpc;

	using Hyena;
	using Hyena.Data;
	using Hyena.Json;

	using Banshee.Base;
	using Banshee.Sources;
	using Banshee.Metadata;
	using Banshee.MediaEngine;
	using Banshee.Playlist;
	using Banshee.PlayQueue;
	using Banshee.ServiceStack;
	using Banshee.Collection;
	using Banshee.SmartPlaylist;
	using Banshee.Collection.Gui;
	using Banshee.Collection.Database;

	public class PlaybackServer : CommonDatabaseExportJson {
		/// <summary>
		/// Playlists of the music library whose Reloaded event is hooked; filled at startup and
		/// whenever a playlist child source is added.
		/// </summary>
		List<PlaylistSource> music_playlists;

		#region PlaybackServer Constructors

		public PlaybackServer() {
			ServiceManager.PlayerEngine.ConnectEvent(OnPlayerStateChanged, PlayerEvent.StateChange);
			ServiceManager.PlayerEngine.ConnectEvent(OnNextTrack, PlayerEvent.EndOfStream);
			ServiceManager.PlayerEngine.ConnectEvent(OnPlaybackError, PlayerEvent.Error);
			ServiceManager.PlayerEngine.ConnectEvent(OnVolumeChanged, PlayerEvent.VolumeChanged);

			// If either library is not yet available, wait for SourceAdded and try again each time
			// a source appears.
			if (!ServiceStartup())	{
				ServiceManager.SourceManager.SourceAdded += OnSourceAdded;
			}
		}

		void OnSourceAdded(SourceAddedArgs args) {
			// Unhooks itself after the first successful startup so handlers are not attached
			// twice.
			if (ServiceStartup()) {
				ServiceManager.SourceManager.SourceAdded -= OnSourceAdded;
			}
		}

		/// <summary>
		/// Returns false without touching anything when a library is missing; on success it hooks
		/// track events, child source events and the Reloaded event of each existing playlist.
		/// </summary>
		bool ServiceStartup() {
			// all our services must be started
			if (ServiceManager.SourceManager.MusicLibrary == null) { 
				return false;
			}

			if (ServiceManager.SourceManager.VideoLibrary == null) {
				return false;
			}

			ServiceManager.SourceManager.MusicLibrary.TracksAdded += OnMusicTrackAdded;
			ServiceManager.SourceManager.MusicLibrary.TracksDeleted += OnMusicTrackDeleted;

			ServiceManager.SourceManager.VideoLibrary.TracksDeleted += OnVideoDeleted;

			// we're searching in the existing list of playlists
			// and we'll be noticed of all the new created playlists
			music_playlists = new List<PlaylistSource>();
			ServiceManager.SourceManager.MusicLibrary.ChildSourceAdded += OnMusicSourcesAdded;
			ServiceManager.SourceManager.MusicLibrary.ChildSourceRemoved += OnMusicSourceRemoved;

			foreach(Source source in ServiceManager.SourceManager.MusicLibrary.Children) {
				if (source is PlaylistSource) {
					PlaylistSource playlist = source as PlaylistSource;
					playlist.TrackModel.Reloaded += OnPlaylistReloaded;

					music_playlists.Add(playlist);
				}
			}
			return true;
		}

		#endregion

        #region PlaybackServer Callbacks

		/// <summary>
		/// Detaches the player events and the library track and child-added handlers.
		/// </summary>
		public void Dispose() {
			ServiceManager.PlayerEngine.DisconnectEvent(OnPlayerStateChanged);
			ServiceManager.PlayerEngine.DisconnectEvent(OnNextTrack);
			ServiceManager.PlayerEngine.DisconnectEvent(OnPlaybackError);
			ServiceManager.PlayerEngine.DisconnectEvent(OnVolumeChanged);
			ServiceManager.SourceManager.MusicLibrary.TracksAdded -= OnMusicTrackAdded;
			ServiceManager.SourceManager.MusicLibrary.TracksDeleted -= OnMusicTrackDeleted;
			ServiceManager.SourceManager.VideoLibrary.TracksDeleted -= OnVideoDeleted;
			ServiceManager.SourceManager.MusicLibrary.ChildSourceAdded -= OnMusicSourcesAdded;
		}
		
		/// <summary>
		/// Notifications carry only a type name; no track details are sent with them.
		/// </summary>
		void OnMusicTrackAdded(Source sender, TrackEventArgs args) {
			JsonObject response = new JsonObject();
			response.Add("type", "MusicTrackAdded");
			SendData("Notify", response);
		}

		void OnMusicTrackDeleted(Source sender, TrackEventArgs args) {
			JsonObject response = new JsonObject();
			response.Add("type", "MusicTrackDeleted");
			SendData("Notify", response);
		}

		void OnVideoDeleted(Source sender, TrackEventArgs args) {
			JsonObject response = new JsonObject();
			response.Add("type", "VideoDeleted");
			SendData("Notify", response);
		}

		void OnMusicSourcesAdded(SourceEventArgs args) {
			if (args.Source is PlaylistSource) {
				PlaylistSource playlist = args.Source as PlaylistSource;
				playlist.TrackModel.Reloaded += OnPlaylistReloaded;
				music_playlists.Add(playlist);

				JsonObject response = new JsonObject();
				response.Add("type", "OnMusicSourcesAdded");
				SendData("Notify", response);
			}
		}

		void OnMusicSourceRemoved(SourceEventArgs args) {
			if (args.Source is PlaylistSource)	{
				JsonObject response = new JsonObject();
				response.Add("type", "OnMusicSourcesRemoved");
				SendData("Notify", response);
			}
		}

		void OnPlaylistReloaded(object sender, EventArgs args) {
			JsonObject response = new JsonObject();
			response.Add("type", "PlaylistUpdated");
			SendData("Notify", response);
		}

		/// <summary>
		/// At end of stream the next item of the active playlist is reported as "NEXT"; other
		/// sources send nothing.
		/// </summary>
		void OnNextTrack(PlayerEventArgs args) {
			lock(this) {
				if (ServiceManager.SourceManager.ActiveSource is PlaylistSource ||
					ServiceManager.SourceManager.ActiveSource is SmartPlaylistSource) {

					AbstractPlaylistSource apl = ServiceManager.SourceManager.ActiveSource as AbstractPlaylistSource;
					int curIndex = apl.TrackModel.IndexOf(ServiceManager.PlayerEngine.CurrentTrack);
					// The next track is the item after the current one's index; when no TrackInfo
					// comes back, GetTrackInfo gives an empty dictionary, so only player_state is
					// sent.
					TrackInfo nextTrack = apl.TrackModel.GetItem(curIndex + 1) as TrackInfo;

					Dictionary<string, object> track = GetTrackInfo(nextTrack);					
					track.Add("player_state", "NEXT");

					JsonObject response = toJsonObject(track);
					SendData("PlayerState", response);
				}
			}
		}

		void OnPlaybackError(PlayerEventArgs args) {
			JsonObject response = new JsonObject();
			response.Add("type", "PlaybackError");
			SendData("Notify", response);
		}

		void OnPlayerStateChanged(PlayerEventArgs args) {
			lock(this) {
				Dictionary<string, object> response = new Dictionary<string, object>();
				// Loaded maps to STOPPED, and the playing and paused states add the current track;
				// any other state leaves the dictionary empty, so nothing is sent.
				switch(((PlayerEventStateChangeArgs)args).Current) {
				case PlayerState.Loaded:
					response.Add("player_state", "STOPPED");
					break;

				case PlayerState.Playing:
					response = GetCurrentTrack();
					response.Add("player_state", "PLAYING");
					break;

				case PlayerState.Paused:
					response = GetCurrentTrack();
					response.Add("player_state", "PAUSED");
					break;
				}

				if (response.Count != 0) {
					JsonObject json_response = toJsonObject(response);
					SendData("PlayerState", json_response);
				}
			}
		}

		#endregion

		#region XMLRPC API Calls

		/// <summary>
		/// Each play queue is cleared. If tracks were given, they are inserted at position 0, the
		/// queue becomes the active source and its first track starts. An empty array only clears
		/// the queues, and the method always returns 0.
		/// </summary>
		public int PlayTracks(JsonArray tracks)	{
			foreach(PlayQueueSource source in ServiceManager.SourceManager.FindSources<PlayQueueSource>()) {
				source.Clear();
				if (tracks.Count > 0) {
					BrarodexService.audio_server.AddToPlaylist(source.DbId.Value, tracks, 0);
					source.UpdateCounts();
					ServiceManager.SourceManager.SetActiveSource(source);
					
                    TrackInfo track = source.TrackModel[0];
                    ServiceManager.PlayerEngine.OpenPlay(track);
				}
			}

			return 0;
		}

		public int PlayPlaylistTrack(int playlist_id, string playlist_type, int playlist_track) {
			// Stops playback and empties the play queues before switching to a playlist of the
			// given kind.
			ServiceManager.PlayerEngine.Close();

			// clearing all playqueues
			ClearPlayQueue();

			switch(playlist_type) {
			case "Core":
				foreach(PlaylistSource playlist in ServiceManager.SourceManager.FindSources<PlaylistSource>()) {
					int? id = playlist.DbId;
					// A playlist without a database id counts as id 0.
					if (id.GetValueOrDefault(0) == playlist_id) {
						// clearing all playqueues
						foreach(PlayQueueSource playqueue in ServiceManager.SourceManager.FindSources<PlayQueueSource>()) {
							playqueue.Clear();
						}

						playlist.UpdateCounts();
						ServiceManager.SourceManager.SetActiveSource(playlist);

						// An index at or past the end selects the playlist without starting
						// playback.
						if (playlist_track < playlist.TrackModel.Count) {
							TrackInfo track = playlist.TrackModel[playlist_track];
							ServiceManager.PlayerEngine.OpenPlay(track);
						}
					}
				}
				break;

			case "Smart":
				foreach(SmartPlaylistSource playlist in ServiceManager.SourceManager.FindSources<SmartPlaylistSource>()) {
					if (playlist.DbId.GetValueOrDefault(0) == playlist_id) {
						playlist.UpdateCounts();
						ServiceManager.SourceManager.SetActiveSource(playlist);

						if (playlist_track < playlist.TrackModel.Count) {
							TrackInfo track = playlist.TrackModel[playlist_track];
							ServiceManager.PlayerEngine.OpenPlay(track);
						}
					}
				}
				break;
			}
			return 0;
		}

		/// <summary>
		/// Next and Previous run under the instance lock, the same lock taken by the state and
		/// end-of-stream handlers.
		/// </summary>
		internal int NextTrack(bool forward) {
			lock(this) {
				if (forward) {
					ServiceManager.PlaybackController.Next();
				} else {
					ServiceManager.PlaybackController.Previous();
				}
			}
			return 0;
		}

		internal int ClearPlayQueue() {
			foreach(PlayQueueSource source in ServiceManager.SourceManager.FindSources<PlayQueueSource>()) {
				source.Clear();
			}
			return 0;
		}

		/// <summary>
		/// Looks the track up by URI in the database; returns -1 when no track matches and 0 once
		/// playback was started.
		/// </summary>
		public int PlayFile(string service_name, string file_uri) {
			DatabaseTrackInfo track = DatabaseTrackInfo.Provider.FetchSingle(
				DatabaseTrackInfo.GetTrackIdForUri(file_uri));

			if (track == null)	{
				return -1;
			}
			
			ServiceManager.PlayerEngine.OpenPlay(track);
			return 0;
		}

		public int PausePlaying(string service_name) {
			ServiceManager.PlayerEngine.Pause();
			return 0;
		}

		/// <summary>
		/// With restart the position is reset to zero before toggling, so a paused track resumes
		/// from its start.
		/// </summary>
		public int TogglePlaying(string service_name, bool restart) {
            // To return to the beginning of the track, just set the position back to zero
            if (restart) {
                ServiceManager.PlayerEngine.Position = 0;
            }

            ServiceManager.PlayerEngine.TogglePlaying();
			return 0;
		}

		/// <summary>
		/// Returns an empty dictionary for null. Otherwise the duration is sent as a string of
		/// milliseconds, and PlaylistType, PlaylistId and TrackIndex are added only when a regular
		/// or smart playlist is active.
		/// </summary>
		Dictionary<string, object> GetTrackInfo(TrackInfo track) {
			Dictionary<string, object> response = new Dictionary<string, object>();
			if (track == null)	{
				return response;
			}

			response.Add("TrackTitle", track.TrackTitle);
			response.Add("TrackNumber", track.TrackNumber);
			response.Add("ArtistName", track.ArtistName);
			response.Add("AlbumTitle", track.AlbumTitle);
			response.Add("Uri", track.Uri.AbsoluteUri);
			response.Add("Duration", track.Duration.TotalMilliseconds.ToString());
			response.Add("CoverUrl", new SafeUri(CoverArtSpec.GetPath(track.ArtworkId)).AbsoluteUri);

			if (ServiceManager.SourceManager.ActiveSource is PlaylistSource) {
				PlaylistSource playlist = ServiceManager.SourceManager.ActiveSource as PlaylistSource;

				response.Add("PlaylistType", "Core");
				response.Add("PlaylistId", playlist.DbId);
				response.Add("TrackIndex", playlist.TrackModel.IndexOf(track));

			} else if (ServiceManager.SourceManager.ActiveSource is SmartPlaylistSource) {
				SmartPlaylistSource playlist = ServiceManager.SourceManager.ActiveSource as SmartPlaylistSource;

				response.Add("PlaylistType", "Smart");
				response.Add("PlaylistId", playlist.DbId);
				response.Add("TrackIndex", playlist.TrackModel.IndexOf(track));
			}
			return response;
		}

		Dictionary<string, object> GetCurrentTrack() {
			TrackInfo track = ServiceManager.PlayerEngine.CurrentTrack;
			return GetTrackInfo(track);
		}

		/// <summary>
		/// Returns whatever SendData returns for the "CurrentTrack" message.
		/// </summary>
		public int CurrentTrack(string service_name) {
			Dictionary<string, object> response = GetCurrentTrack();

			JsonObject json_response = toJsonObject(response);
			return SendData("CurrentTrack", json_response);
		}

		/// <summary>
		/// service_name is used as the message name, so the reply goes out under whatever name the
		/// caller passed.
		/// </summary>
		public int GetCurrentVolume(string service_name) {
			int vol = ServiceManager.PlayerEngine.Volume;
			JsonObject response = new JsonObject();
			response.Add("volume", vol);
			return SendData(service_name, response);
		}

		public int SetCurrentVolume(string service_name, int volume) {
			// The volume is cast to ushort, so values outside 0 to 65535 wrap (for example, -1
			// becomes 65535), while the reply still echoes the value as passed.
			ServiceManager.PlayerEngine.Volume = (ushort)volume;

			// sending back an event
			JsonObject response = new JsonObject();
			response.Add("volume", volume);

			return SendData(service_name, response);
		}

		/// <summary>
		/// Engine volume changes are reported by reusing GetCurrentVolume under the "CurrentVolume"
		/// name.
		/// </summary>
		void OnVolumeChanged(PlayerEventArgs args) {
			GetCurrentVolume("CurrentVolume");
		}

		#endregion
	}
}
