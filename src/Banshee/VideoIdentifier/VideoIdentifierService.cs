using System;
using System.Collections.Generic;
using System.Net;

using Hyena;

using Banshee.Collection;
using Banshee.Collection.Database;
using Banshee.ServiceStack;
using Banshee.Sources;

using ObvaTo;

namespace Banshee.VideoIdentifier
{
	// Identifies the video library's tracks as films or TV episodes: at startup, the tracks not
	// tried yet, then each video that the library adds.
	public class VideoIdentifierService : IExtensionService, IDelayedInitializeService, IDisposable
	{
		// Any answer from the movie data service means the identification can reach it.
		private const string online_check_uri = "http://api.moviedata.example/";

		private object online_lock = new object ();
		private bool? online;

		public VideoIdentifierService ()
		{
		}

		void IExtensionService.Initialize ()
		{
			// The identification's tables, made by their models' providers.
			object [] providers = { DatabaseFilmInfo.Provider, DatabaseFilm2GenreInfo.Provider,
				DatabaseFilm2PersonInfo.Provider, DatabaseGenreInfo.Provider, DatabasePersonInfo.Provider,
				DatabaseVideosIdentified.Provider, DatabaseTVSerieInfo.Provider, DatabaseTVSeasonInfo.Provider,
				DatabaseTVEpisodeInfo.Provider, DatabaseTVEpisode2GenreInfo.Provider,
				DatabaseTVEpisode2PersonInfo.Provider, DatabaseAlbumExt.Provider,
				DatabaseAlbumGenre.Provider, DatabaseAlbumPerson.Provider };
			ServiceManager.SourceManager.VideoLibrary.TracksAdded += OnVideoTracksAdded;
		}

		public void DelayedInitialize ()
		{
			IdentifyNewTracks ();
		}

		private void OnVideoTracksAdded (Source sender, TrackEventArgs args)
		{
			IdentifyNewTracks ();
		}

		// The video tracks with no identification row yet go to a job.
		private void IdentifyNewTracks ()
		{
			List<object> tracks = new List<object> ();
			foreach (DatabaseTrackInfo track in DatabaseTrackInfo.Provider.FetchAllMatching (
				"CoreTracks.PrimarySourceID = ?", ServiceManager.SourceManager.VideoLibrary.DbId)) {
				if (DatabaseVideosIdentified.Provider.FetchFirstMatching ("VideosIdentified.TrackID = ?", track.TrackId) == null)
					tracks.Add (track);
			}
			if (tracks.Count > 0)
				ServiceManager.JobScheduler.Add (new VideoIdentifierJobExt (tracks, this, null));
		}

		// Searches the track's file name in the movie and TV services and stores what it is.
		public void AutomaticIdentifyTrack (DatabaseTrackInfo track)
		{
			DatabaseVideosIdentified video = DatabaseVideosIdentified.FetchOrCreate (track.TrackId);
			object result = VideoSearch.Instance.SearchByUri (track.Uri, true, track.FileSize);
			if (result != null && VideoSearch.Instance.FetchIdentificationFromUri (track.Uri, video, result)) {
				VideoSearch.Instance.WriteResult (track, result, video);
			} else {
				video.Uri = track.Uri;
				video.LastAttempt = DateTime.Now;
				video.Save ();
			}
		}

		// Forgets what the track was identified as, so that it is identified again.
		public void ClearTrackIdentification (DatabaseTrackInfo track)
		{
			DatabaseVideosIdentified.Provider.Delete ("VideosIdentified.TrackID = ?", track.TrackId);
			track.Composer = null;
			track.Save ();
		}

		public void UpdateAllTracks ()
		{
			ServiceManager.SourceManager.VideoLibrary.NotifyTracksChanged ();
		}

		public void ClearOnlineCheck ()
		{
			lock (online_lock) {
				online = null;
			}
		}

		public bool IsOnline ()
		{
			lock (online_lock) {
				if (online == null) {
					try {
						HttpWebRequest request = (HttpWebRequest) WebRequest.Create (online_check_uri);
						request.Timeout = 10000;
						request.GetResponse ().Close ();
						online = true;
					} catch (WebException e) {
						online = e.Response != null;
					}
				}
				return online.Value;
			}
		}

		public void Dispose ()
		{
			ServiceManager.SourceManager.VideoLibrary.TracksAdded -= OnVideoTracksAdded;
		}

		string IService.ServiceName {
			get { return "VideoIdentifierService"; }
		}
	}
}
