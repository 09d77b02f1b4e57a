/*
 * Identifies a video as a TV episode and stores the match in the library. Identify cleans the file
 * name, asks each video data source for a series, loads the series' seasons and picks the episode
 * whose season and episode numbers match those read from the video. A match is written onto the
 * track and saved as series, season and episode rows plus genre and person link rows, all tied
 * together by database ids. Removal reverses this: the episode's season, series, genres and
 * persons are loaded, any of them no other episode uses are deleted, then the link rows and the
 * episode. GetAllResults and CompleteSearchResult serve manual search: candidates are wrapped as
 * bare episodes and only get season data once one is picked.
 */
using System;
using System.Data;
using System.Text;
using System.Collections;
using System.Timers;

using Mono.Unix;

using Hyena;
using Banshee.Database;
using Banshee.Gui.TrackEditor;
using Banshee.Collection;
using Banshee.Collection.Database;
using ObvaTo;
using Hyena.Data.Sqlite;

namespace Banshee.VideoIdentifier
{
	public class TVShowsIdentifier : Identifier
	{	
		public TVShowsIdentifier () : base ()
		{
		}
		
		protected override VideoNature SupportedVideoNature { 
			get { return VideoNature.TVEpisode; }
		}
		
		public override bool Identify (DatabaseTrackInfo track, DatabaseVideosIdentified video)
		{
			video.Type = VideoNature.TVEpisode;
			// narrow the search more and more each time
			video.CurrentString = NameCleaner.Instance.CleanName (video.FileName, video.Algorithm);
			// Incremented after cleaning, so the next call to Identify for the same video cleans
			// the name with the following algorithm.
			++video.Algorithm;

			DatabaseTVEpisodeInfo episode_extended = null;
			
			// probes all the video data sources available
			foreach (IVideoDataSource data_source in data_sources) {				
				// Every source is probed; a later source that finds the episode replaces the
				// episode found by an earlier one.
				object result = data_source.Search (video);
				// A null result or anything other than a series skips this source.
				if (result is DatabaseTVSerieInfo == false){
					continue;
				}
					
				DatabaseTVSerieInfo serie = result as DatabaseTVSerieInfo;

				// GetMoreInfo is expected to fill serie.seasons; without seasons there is nothing
				// to match the episode against, so the source is skipped.
				data_source.GetMoreInfo (serie);
				if (serie.seasons == null)
					continue;

				// When this series has no matching episode, the ?? keeps the episode an earlier
				// source found.
				episode_extended = GetEpisodeForVideo (video, serie) ?? episode_extended;
			}			
						
			if (episode_extended == null)
				return false;
			
			return WriteResult (track, episode_extended);
		}

		/// <summary>
		/// The order matters: WriteTrackInformationAndSave saves the episode and gives it its DbId,
		/// which WriteEpisodeInformation then uses as the key of every link row.
		/// </summary>
		public override bool WriteResult (DatabaseTrackInfo track, object result)
		{			
			if (result == null)
				return false;
				
			DatabaseTVEpisodeInfo episode_extended = result as DatabaseTVEpisodeInfo;			
			WriteTrackInformationAndSave (episode_extended, track);
			WriteEpisodeInformation (episode_extended);	
			return true;	
		}
		
		/// <summary>
		/// ConstructResultFromDB must run first: it loads the season, series, genres and persons
		/// that RemoveOrphans inspects. The orphan checks count rows that still include this
		/// episode's own, so the link rows and the episode are deleted only afterwards.
		/// </summary>
		public override bool RemoveResultFromDB (DatabaseTrackInfo track, object result)
		{
			bool ret = true;
			if (result == null)
				return ret;
				
			DatabaseTVEpisodeInfo episode = result as DatabaseTVEpisodeInfo;			
			ret &= ConstructResultFromDB (episode);
			ret &= RemoveOrphans (episode);

			DatabaseTVEpisode2GenreInfo.Provider.Delete (
				"TVEpisode2Genre.EpisodeID = ?", episode.DbId);
			DatabaseTVEpisode2PersonInfo.Provider.Delete (
				"TVEpisode2Person.EpisodeID = ?", episode.DbId);						
			DatabaseTVEpisodeInfo.Provider.Delete ((long) episode.DbId);

			return true;
		}
		
		public override bool RemoveOrphansFromDB ()
		{
			DatabaseTrackInfo track = new DatabaseTrackInfo();
			// Each orphan episode goes through the same removal path as a single result, with a
			// fresh empty track.
			foreach (DatabaseTVEpisodeInfo orphan in DatabaseTVEpisodeInfo.FindOrphans()) {
				RemoveResultFromDB (track, orphan);
			}
			return true;
		}
		
		/// <summary>
		/// Returns false without loading any links when the episode's season or series row cannot
		/// be fetched by the ids stored on the episode.
		/// </summary>
		public override bool ConstructResultFromDB (object result)
		{			
			if (result == null)
				return false;
				
			DatabaseTVEpisodeInfo episode = result as DatabaseTVEpisodeInfo;
				
			// OBJECT CONSTRUCTION		

			DatabaseTVSeasonInfo season = DatabaseTVSeasonInfo.Provider.FetchSingle(
				episode.SeasonID);
			DatabaseTVSerieInfo serie = DatabaseTVSerieInfo.Provider.FetchSingle(
			    episode.SeriesID);

			if (season == null || serie == null)
				return false;
				
			// Links are set both ways so code that reads episode.season.serie and code that reads
			// episode.serie both reach the same series.
			season.serie = serie;	
			
			episode.season = season;
			episode.serie = serie;
				
			DatabaseGenreInfo genre;
			// Genres are added to the series object, not the episode. Link rows whose genre no
			// longer exists are skipped.
			foreach (DatabaseTVEpisode2GenreInfo serie2genre in 
					 DatabaseTVEpisode2GenreInfo.Provider.FetchAllMatching(
					 "TVEpisode2Genre.EpisodeID = ?",
					 episode.DbId)) {
				genre = DatabaseGenreInfo.Provider.FetchSingle (
					serie2genre.GenreId);
				if (genre != null)
					episode.serie.genres.Add (genre);
			}
			
			DatabasePersonInfo person;
			foreach (DatabaseTVEpisode2PersonInfo episode2person in
					 DatabaseTVEpisode2PersonInfo.Provider.FetchAllMatching(
					 "TVEpisode2Person.EpisodeID = ?",
					 episode.DbId)) {
				person = DatabasePersonInfo.Provider.FetchSingle (
					episode2person.PersonId);
				if (person != null) {
					// The role is stored on the link row, since one person can have a different
					// role per episode, and is copied onto the fetched person.
					person.Role = episode2person.Role;
					episode.serie.persons.Add (person);
				}
			}	
			
			return true;
		}
		
		public override ArrayList GetAllResults (DatabaseVideosIdentified video)
		{
			ArrayList search_results = null;
			// Each source replaces search_results, so after the loop it holds the list returned by
			// the last data source.
			foreach (IVideoDataSource data_source in data_sources) {
				search_results = data_source.GetSearchResults (video);
			}
			
			ArrayList result = new ArrayList();
			
			// Every item is cast to a series and wrapped in an otherwise empty episode, so the
			// page can handle search results and identified results as the same type.
			foreach (DatabaseTVSerieInfo serie in search_results) {
			    DatabaseTVEpisodeInfo episode = new DatabaseTVEpisodeInfo();
			    episode.serie = serie;
				result.Add(episode);
			}
			
			return result;			
		}
		
	    public override object CompleteSearchResult(object result)
		{
		    DatabaseTVEpisodeInfo episode=null;
			if (result != null) 	{
			    episode  = result as DatabaseTVEpisodeInfo;
		    	// IsExtended is set before fetching so a result picked again is not fetched again.
		    	// The loop stops at the first source that fills the seasons. A null input returns
		    	// null.
		    	if (episode.IsExtended == false) {
		    		episode.IsExtended = true;
					foreach (IVideoDataSource data_source in data_sources) {
			    		data_source.GetMoreInfo (episode.serie);		
				    	if (episode.serie.seasons != null)
						    break;
					}
			    }
		    }
    		
            return episode;			
	    }
		
		public DatabaseTVEpisodeInfo GetEpisodeForVideo (DatabaseVideosIdentified video, 
			DatabaseTVSerieInfo serie)		
		{					
			DatabaseTVEpisodeInfo episode_info = null;
			
			// extracting season info from the video
			int season_index = System.Convert.ToInt32 (video.SeasonNo, 10);
			// extracting episode info from the video
			int episode_index = System.Convert.ToInt32 (video.EpisodeNo, 10);
			
		    // Every season is scanned and the last episode that matches wins. Matching uses the
		    // episode's own SeasonNumber, not the season it is stored under. Example: SeasonNo "2"
		    // and EpisodeNo "05" select the episode numbered 2 and 5. Returns null when none
		    // matches.
		    foreach (DatabaseTVSeasonInfo season in serie.seasons.Values) {
		    	foreach (DatabaseTVEpisodeInfo episode in season.episodes)
					if (episode.SeasonNumber == season_index &&
					    episode.EpisodeNumber == episode_index) {
						episode_info = episode;				    	
				}
			}
			return episode_info;						
		}
		
		private void WriteEpisodeInformation (DatabaseTVEpisodeInfo episode)
		{
			// FindOrCreate yields a saved row with a DbId for each genre. The link row takes the
			// episode's DbId, so the episode must already have been saved.
			foreach (DatabaseGenreInfo genre in episode.season.serie.genres) {
				DatabaseGenreInfo gen = DatabaseGenreInfo.FindOrCreate (genre);
				new DatabaseTVEpisode2GenreInfo {
					EpisodeId = episode.DbId,
					GenreId = gen.DbId,
				}.Save ();
			}
			 
			foreach (DatabasePersonInfo person in episode.season.serie.persons) {
				DatabasePersonInfo pers = DatabasePersonInfo.FindOrCreate (person);
				// The role is read from the input person, because the row FindOrCreate returns may
				// come from another episode with another role.
				new DatabaseTVEpisode2PersonInfo {
					EpisodeId = episode.DbId,
					PersonId = pers.DbId,
					Role = person.Role,
				}.Save ();
			}
		}
		
		private void WriteTrackInformationAndSave (DatabaseTVEpisodeInfo episode, DatabaseTrackInfo track)
		{
			// Numbers are padded to two digits: series "Show", season 1, episode 5, episode name
			// "Name" gives "Show S01E05: Name". Numbers of three or more digits are not cut.
			track.TrackTitle =  string.Format ("{0} S{1}E{2}: {3}",episode.season.serie.Name, 
											   episode.SeasonNumber.ToString ("00"), 
											   episode.EpisodeNumber.ToString ("00"),
											   episode.Name);
			track.Genre = Catalog.GetString ("TV Episode");
			
			// Naming the artist after the series with a " (TV Show)" suffix groups every episode
			// of one series under one artist.
			DatabaseArtistInfo artist = DatabaseArtistInfo.FindOrCreate (
				string.Format ("{0} (TV Show)", episode.season.serie.Name),
				string.Format ("{0} (TV Show)", episode.season.serie.Name));
				
			track.ArtistId = artist.DbId;
			track.ArtistName = artist.Name;
			
			// The album title is not padded ("Season 1") and is created under the series artist,
			// so each season becomes its own album.
			string albumTitle = string.Format ("Season {0}", 
											   episode.SeasonNumber);
			DatabaseAlbumInfo album = DatabaseAlbumInfo.FindOrCreate (
				artist, albumTitle, albumTitle, false);
			album.Save ();
			track.AlbumTitle = album.Title;
			track.AlbumArtist = album.ArtistName;
			track.AlbumId = album.DbId;
			
			// The track is saved before TrackId is read, so that a new track already has its id.
			track.Save ();

			episode.TrackID = track.TrackId;
			
			// The series and season rows are found or created first to get their DbIds. The season
			// is then tied to the series and the episode to both before both are saved.
			DatabaseTVSerieInfo serie = DatabaseTVSerieInfo.FindOrCreate (episode.season.serie);
			DatabaseTVSeasonInfo season = DatabaseTVSeasonInfo.FindOrCreate (episode.season);

			season.SeriesID = serie.DbId;
			episode.SeriesID = serie.DbId;
			episode.SeasonID = season.DbId;
			season.Save ();
			episode.Save();
		}
		
		private bool IsOrphanSerie (DatabaseTVSerieInfo input)
		{
			// an episode has added itself to the database, so 1 episode per serie is normal
			return DatabaseTVEpisodeInfo.Provider.Count ("TVEpisodes.SeriesID = ?", input.DbId) < 2;
		}
		
		/// <summary>
		/// Same threshold as IsOrphanSerie: the episode being removed still counts, so fewer than 2
		/// means no other episode uses this season.
		/// </summary>
		private bool IsOrphanSeason (DatabaseTVSeasonInfo input)
		{
			return DatabaseTVEpisodeInfo.Provider.Count ("TVEpisodes.SeasonID = ?", input.DbId) < 2;
		}
		
		/// <summary>
		/// Counts link rows, and the removed episode's own link rows still exist when this runs,
		/// hence fewer than 2.
		/// </summary>
		private bool IsOrphanGenre (DatabaseGenreInfo input)
		{
			return DatabaseTVEpisode2GenreInfo.Provider.Count ("TVEpisode2Genre.GenreID = ?", input.DbId) < 2;
		}
		
		private bool IsOrphanPerson (DatabasePersonInfo input)
		{
			return DatabaseTVEpisode2PersonInfo.Provider.Count ("TVEpisode2Person.PersonID = ?", input.DbId) < 2;
		}
		
		/// <summary>
		/// Relies on episode.season, episode.serie and its genre and person lists loaded by
		/// ConstructResultFromDB. The season and series are deleted by the ids stored on the
		/// episode, persons and genres by object.
		/// </summary>
		private bool RemoveOrphans (DatabaseTVEpisodeInfo episode)
		{
			if (IsOrphanSeason(episode.season)) {
				DatabaseTVSeasonInfo.Provider.Delete ((long) episode.SeasonID);
			}
			if (IsOrphanSerie(episode.serie)) {
				DatabaseTVSerieInfo.Provider.Delete ((long) episode.SeriesID);
			}
			
			foreach (DatabasePersonInfo person in episode.serie.persons) {
				if (IsOrphanPerson(person)) {
					DatabasePersonInfo.Provider.Delete (person);
				}
			}
			
			foreach (DatabaseGenreInfo genre in episode.serie.genres) {
				if (IsOrphanGenre(genre)) {
					DatabaseGenreInfo.Provider.Delete (genre);
				}
			}
			
			return true;
		}
	}
}									   
