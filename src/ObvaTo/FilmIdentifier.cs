using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Generic;
using Banshee.Collection.Database;
using Banshee.Collection;
using Banshee.Base;
using ObvaTo.TheMovieDB;
using ObvaTo.BrarodexDB;
using Hyena.Query;

using Mono.Unix;


namespace ObvaTo
{
	/// <summary>
	/// Identifies movie files. Queries TheMovieDB (data_sources[0]) and BrarodexDB
	/// (data_sources[1]), merges what they return and saves the film, its genres, persons, album
	/// and track.
	/// </summary>
	public class FilmIdentifier : MediaIdentifier
	{		
		public FilmIdentifier() : base()
		{
			this.data_sources.Add(new TheMovieDBSource());
			this.data_sources.Add(new BrarodexDBSource());
		}

		protected override VideoNature SupportedVideoNature {
			get {
				return VideoNature.MOVIE;
			}
		}		

		/// <summary>
		/// Files below 200000000 bytes are not treated as movie candidates by this identifier.
		/// </summary>
		protected override long MinFileSize{
			get {
				return 200000000;
			}
		}

		public override object SearchExtendedInformation (object element)
		{
			DatabaseFilmInfo search = element as DatabaseFilmInfo;
			
			// TheMovieDB gets a separate object holding only the two ids, so each source fills its
			// own copy and the two can be merged field by field afterwards.
			DatabaseFilmInfo themoviedb_search = new DatabaseFilmInfo();
			themoviedb_search.ImdbId = search.ImdbId;
			themoviedb_search.TheMovieDbId = search.TheMovieDbId;

			object brarodexdb_info = data_sources[1].GetMoreInfo(search);
			object themoviedb_info = data_sources[0].GetMoreInfo(themoviedb_search);
				
			return MergeExtendedInfo(brarodexdb_info as DatabaseFilmInfo,themoviedb_info as DatabaseFilmInfo);
		}
		
		/// <summary>
		/// BrarodexDB values win wherever they are set, and TheMovieDB only fills the gaps. Rating
		/// is the exception and always comes from TheMovieDB. If either argument is null, the other
		/// one is returned as is.
		/// </summary>
		public object MergeExtendedInfo(DatabaseFilmInfo brarodexDB_Info , DatabaseFilmInfo themovieDB_Info)
		{
			if(brarodexDB_Info == null)
				return themovieDB_Info;

			if(themovieDB_Info == null)
				return brarodexDB_Info;

			DatabaseFilmInfo finfo = brarodexDB_Info;
			
			//complete fields not present in movida
			if(finfo.ArtistName == null)
				finfo.ArtistName = themovieDB_Info.ArtistName;
			
			if(finfo.Runtime == null)
				finfo.Runtime = themovieDB_Info.Runtime;

			if(finfo.Trailer == null)
				finfo.Trailer = themovieDB_Info.Trailer;

			// Overwritten unconditionally, unlike every other field here.
			finfo.Rating = themovieDB_Info.Rating;

			if(finfo.Aka == null)
				finfo.Aka = themovieDB_Info.Aka;
			
			if(finfo.Synopsis == null)
				finfo.Synopsis = themovieDB_Info.Synopsis;
			
			if(finfo.ReleaseDate == null)
				finfo.ReleaseDate = themovieDB_Info.ReleaseDate;
			
			if(finfo.Title == null)
				finfo.Title = themovieDB_Info.Title;
			
			if(finfo.Poster == null)
				finfo.Poster = themovieDB_Info.Poster;
			
			if(finfo.PosterBig == null)
				finfo.PosterBig = themovieDB_Info.PosterBig;
			
			if(finfo.Backdrop == null)
				finfo.Backdrop = themovieDB_Info.Backdrop;
				
			//genres Merge
			if(finfo.genres.Count==0)
				finfo.genres = themovieDB_Info.genres;

			//persons Merge
			if(finfo.persons.Count==0)
				finfo.persons = themovieDB_Info.persons;

			//posters Merge
			if(finfo.Posters == null)
				finfo.Posters = themovieDB_Info.Posters;
			else if(themovieDB_Info.Posters != null)
				{
					// Union of both poster lists, keeping the BrarodexDB order first and skipping
					// exact duplicate strings. For example {a,b} merged with {b,c} gives {a,b,c}.
					List<string> merged_posters = new List<String>();
					
					for(int i=0;i<finfo.Posters.Length;i++)
						merged_posters.Add(finfo.Posters[i]);
										
					for(int i=0;i<themovieDB_Info.Posters.Length;i++)
						if(!merged_posters.Contains(themovieDB_Info.Posters[i]))
							merged_posters.Add(themovieDB_Info.Posters[i]);
					
					finfo.Posters = merged_posters.ToArray();					
				} 
			
			//backdrops Merge
			if(finfo.Backdrops == null)
				finfo.Backdrops = themovieDB_Info.Backdrops;
			
			
			
			return finfo;				
		}

		public override string GetImdb (object result)
		{
			DatabaseFilmInfo film = result as DatabaseFilmInfo;
			if(film != null)
				return film.ImdbId;
			    
			return null;
		}

		/// <summary>
		/// Returns 0 when there is no film or when TheMovieDbId is not an integer, because TryParse
		/// leaves f_id at 0.
		/// </summary>
		public override int GetInternalId (object result)
		{
			DatabaseFilmInfo fi = result as DatabaseFilmInfo;
			if(fi != null) {
				int f_id = 0;
				Int32.TryParse(fi.TheMovieDbId,out f_id);
				return f_id; //because so far only the moviedb source supports this object
			}
			
			return 0;
		}
		
		public override object CreateDatabaseObjectFromResult (CResult result)
		{
			DatabaseFilmInfo info = new DatabaseFilmInfo();
			info.ReleaseDate = result.released;
			info.ImdbId = result.imdb;
			info.Title = result.result;
			info.TitleSort = result.result;
			info.Aka = result.result;
			
			info.BrarodexScore = result.score;
			
			return info;
		}

		public string CleanVideoName(string path, bool displayable)
		{
			// first remove the extension
			string filename_part = Path.GetFileNameWithoutExtension(path);
			// The cleaned name has no year. When displayable is set, the year found in the raw
			// filename is appended, for example "Name 1999".
			string final_name = CleanFilenamePart(filename_part, true);
			
			if(displayable) {
				// and set the year to the end
				int year = FindYearInFilename (filename_part);
				if( year > 0 ) {
						final_name = final_name + String.Format(" {0}", year);						
				}
			}
			return final_name;
		}
		
		//returns true if successfully identified(saved)
		public override bool WriteResult(DatabaseTrackInfo track ,object result, DatabaseVideosIdentified video_identified)
		{
			// The track is saved first so that track.AlbumId and track.TrackId, which were set by
			// UpdateTrackInformation, are available below.
			DatabaseFilmInfo film = result as DatabaseFilmInfo;
			UpdateTrackInformation(film,track,video_identified);
					
			//Save the track
			track.Save(false);
			
			//check presence of a previous version
			DatabaseFilmInfo record = DatabaseFilmInfo.FindByIMDB(film.ImdbId);
			
			// An existing film with the same IMDB id is reused by taking its DbId, so Save updates
			// it instead of inserting a duplicate row.
			if(record != null) // IF WE HAVE A UNIQUE IDENTIFIER
				film.DbId = record.DbId; //so that it updates
			
			//update the film object
			film.TitleSort = NameCleaner.FilterTitle(film.Title.Trim());
			film.TrackId = 0; //disable the track_id dependance
			film.Save();
			
			//-> if we record a new one -> write all the information...			
			if(record == null)
				WriteFilmInformation(film);
			
			//Extra Work todo with extended album information
			film.SaveExtendedAlbum(track.AlbumId);
				
			//update the video_identified
			video_identified.TrackId = track.TrackId;
			video_identified.FilmId = film.DbId;
			video_identified.Save();	
			
			return true;					
		}
		
		//remove a film from the DB, dont takes in message the track id removal ...
		public bool RemoveIdentifiedElementFromDB(object identified_element)
		{
			bool res = true;
			
			if(identified_element == null)
				return res;
			
			DatabaseFilmInfo film = identified_element as DatabaseFilmInfo;
			
			//Remove Cover Image
			CoverArtSpec.DeleteAllCovers(CoverArtSpec.CreateArtistAlbumId(film.ArtistName,film.Title));
			
			//load more information
			res &= SearchExtendedInformationFromDB(film);
			
			//delete record orphans
			res &= RemoveOrphans(film); //remove from database all the orphaned stuff !
			
			//delete mappings
			DatabaseFilm2GenreInfo.Provider.Delete("Film2Genre.FilmID = ?",film.DbId);
			DatabaseFilm2PersonInfo.Provider.Delete("Film2Person.FilmID = ?",film.DbId);		
			DatabaseFilmInfo.Provider.Delete(film.DbId);
			
			// Always returns true, whatever res holds.
			return true;		
		}
		
		public override bool RemoveOrphansFromDB()
		{
			JoinInfoCollection<DatabaseFilmInfo> film_orphans = DatabaseFilmInfo.FindOrphans();
			foreach(DatabaseFilmInfo film_res in film_orphans)
			{
				RemoveIdentifiedElementFromDB(film_res);	
			}
			return true;
		}

		//extended functions
		
		//search extended info given an identified element
		public bool SearchExtendedInformationFromDB(object identified_element)
		{
			if(identified_element == null)
				return false;
			
			DatabaseFilmInfo film = identified_element as DatabaseFilmInfo;
			
			return film.SearchExtendedInformationFromDB(); //fill the extended data retrieved from the database
		}
		
		//query the server with a literal search
		public ArrayList SearchAll(string search)
		{
			if(search == "")
				return new ArrayList();

			List<CResult> results = new List<CResult>();
			
			foreach(IdentifierDataSource db_source in data_sources) {
				// Each source appends its matches to the same list. The search string is passed
				// both as the query and as the clean name.
				db_source.QueryDataSource(results, search, search);
			}
		
			
			ArrayList all_results = new ArrayList();
			//from list CResult to ArrayList of objects
			foreach(CResult res in results) {				
				DatabaseFilmInfo info = new DatabaseFilmInfo();
				
				// Picks the alternative title that best fits the search, so that title is the one
				// stored as Title.
				res.SelectBestAka(search,true); //always !
				info.Title = res.result; //entry is already cleaned and trimmed
				info.PossibleDate = res.released;
				info.ReleaseDate = res.released ?? "";
				info.ImdbId = res.imdb;
				info.TheMovieDbId = res.internal_id.ToString();
				info.CleanName = search; // to get the correct year
				info.Score = (float)res.internal_score;
				
				all_results.Add(info);
			}
			
			//Merge Result Lists eliminating duplicates , sort by scorebest
			return MergeResultLists(all_results);
		}
		
		//merge search results from different sources , eliminate duplicates
		public ArrayList MergeResultLists(ArrayList dirtyList)
		{
			//join the lists , erase repetitions
			//reversed for sort alhoritms -> presort
			ArrayList cleanList = new ArrayList();
			
			try
			{
				// The list is walked from the end, so the first item kept for each ImdbId is the
				// one that appears last; items without one are all kept. Items are then ordered by
				// TheMovieDB.Comparer.
				int i = dirtyList.Count-1;
				
				DatabaseFilmInfo info_dirty = dirtyList[i] as DatabaseFilmInfo;
				
				cleanList.Add(dirtyList[i]);
				
				for(i=dirtyList.Count-2;i>=0;i--)
				{
					info_dirty = dirtyList[i] as DatabaseFilmInfo;
					string Imdb = info_dirty.ImdbId;
					
					bool unified = false;
					
					for(int j=0 ; j<cleanList.Count;j++)
					{
						DatabaseFilmInfo info_clean = cleanList[j] as DatabaseFilmInfo;
						string Imdb2 = info_clean.ImdbId;
						
						if(!string.IsNullOrEmpty(Imdb) && Imdb == Imdb2) {
							unified = true;
							break; // correctly joined
						}
					}
					
					if(!unified) // eliminate duplicates
						cleanList.Add(dirtyList[i]);
				}	
				
				//sort by score
				
				Console.WriteLine("Sorting");
				cleanList.Sort(new TheMovieDB.Comparer());					
			}
			catch(Exception ex)
			{
				// An empty dirtyList makes dirtyList[-1] throw, so the empty list is returned
				// here. Items that are not films are caught here as well.
				Console.WriteLine("ERROR : "+ex.Message);
			}
			
			return cleanList;
		}
		
		//get more info by any means from any source, return the identified element with everithing available
		public override object GetMoreInfo(object identified_element)
		{
			DatabaseFilmInfo film = null;
			
			if(identified_element != null) {
				
				film = identified_element as DatabaseFilmInfo;
			
				// IsExtended is set before querying, so a failing request is not retried for this
				// object either.
				if(!film.IsExtended) //to avoid doing the same request various times only do it once per film database object 
				{
					film.IsExtended = true;
					foreach(IdentifierDataSource db_source in data_sources)
					{
						db_source.GetMoreInfo(film);//merging contents
						
						// Sources are tried in order, and the loop stops at the first one that
						// yields any genre.
						if(film.genres.Count > 0)
							break;
					}			
				}	
			}
			
			return film;
		}

		//intended only for the manual search
		public object GetManualExtendedInfo(object result)
		{
			DatabaseFilmInfo film = null;
			
			if(result != null) {
					film = result as DatabaseFilmInfo;
					
					// Unlike GetMoreInfo, this queries every source even if the film is already
					// extended.
					film.IsExtended = true;
					foreach(IdentifierDataSource db_source in data_sources)
					{
						db_source.GetMoreInfo(film);//merging contents
					}			
			}
			
			return film;
		}
		
		//PRIVATE STUFF
		private void WriteFilmInformation(DatabaseFilmInfo film)
		{
			//insert into the database genres and persons
			foreach(DatabaseGenreInfo genre in film.genres) {
				DatabaseGenreInfo db_genre = DatabaseGenreInfo.FindOrCreate(genre);
				
				DatabaseFilm2GenreInfo film_genre = new DatabaseFilm2GenreInfo();
				film_genre.FilmId = film.DbId;
				film_genre.GenreId = db_genre.DbId;
				film_genre.Save();
				
			}
			
			foreach(DatabasePersonInfo person in film.persons) {
				// Persons are deduplicated by IMDB id. An existing row is linked, and only new
				// persons are saved.
				DatabasePersonInfo db_person = DatabasePersonInfo.FindByIMDB(person.IMDB);
				if(db_person == null)
				{
					//interesting information
					db_person = person;
					db_person.Save();
				}
				
				DatabaseFilm2PersonInfo film_person = new DatabaseFilm2PersonInfo();
				film_person.FilmId = film.DbId;
				film_person.PersonId = db_person.DbId;
				film_person.Role = person.Role;
				film_person.Character = person.Character;
				film_person.Save();
			}			
		}
		
		public override void FetchVideoIdentifier (string filename, DatabaseVideosIdentified video_identified)
		{			
			video_identified.Type = VideoNature.MOVIE;
			
			string inFile = filename.ToUpper();
				
			// Digits are tried from 0 upward, so the lowest matching part number wins. For example
			// "CD1" and "CD2" in one name gives "1". "CD10" matches "1" first.
			for(int i=0;i<=9;i++) {
				Regex CdRegex = new Regex(@"(CD|DISK)[\s\.\-]*"+i);
				Match CdMatch = CdRegex.Match(inFile);
		
				if(CdMatch.Success)
				{
					video_identified.CdPart = i.ToString();
					return;
				}
			}
		}

		private void UpdateTrackInformation(DatabaseFilmInfo film ,DatabaseTrackInfo track,DatabaseVideosIdentified video_identified)
		{
			if(!String.IsNullOrEmpty(video_identified.CdPart))
				track.TrackTitle = film.Title + " CD#"+video_identified.CdPart;
			else
				track.TrackTitle = film.Title;
			
			track.Genre = Catalog.GetString("Movie");
			
			// A missing release date defaults to the year 1900.
			if(film.ReleaseDate == null)
				track.Year = 1900;
			else
				track.Year = Banshee.Collection.FilmInfoUtilities.GetYearFromString(film.ReleaseDate);
			
			//create the artist ! based on the Director ! make it compis
			DatabaseArtistInfo artist = null;
			// The first Director becomes the artist. With no director, an artist with an empty
			// name is used.
			foreach(DatabasePersonInfo person in film.persons) {
				if(person.Role.Equals("Director"))
				{
					artist = DatabaseArtistInfo.FindOrCreate(person.Name,person.Name);					
					break;
				}
			}
			
			if(artist == null)
				artist = DatabaseArtistInfo.FindOrCreate("","");
			
			track.ArtistId = artist.DbId;
			track.ArtistName = artist.Name;
			film.ArtistName = artist.Name;
			
			//also the album
			DatabaseAlbumInfo album = DatabaseAlbumInfo.FindOrCreate(artist,film.Title , film.Title, false);
			album.Save();
			
			track.AlbumTitle = album.Title;
			track.AlbumArtist = album.ArtistName;
			track.AlbumId = album.DbId;
	
			//duration & Rating 
			track.Rating = film.Rating;
			
			//fetch duration from extended metadata
			track.Duration = new TimeSpan();
			if(film.Runtime != null && film.Runtime != "")
				track.Duration = TimeSpan.FromMinutes(Double.Parse(film.Runtime));	
		}
		
		private bool IsOrphanGenre(DatabaseGenreInfo input)
		{
			string condition = String.Format("Film2Genre.GenreID = ?");
			
			int num = DatabaseFilm2GenreInfo.Provider.Count(condition,input.DbId);
			
			// Fewer than 2 links means only the film being removed still references the row.
			return (num < 2);			
		}

		private bool IsOrphanPerson(DatabasePersonInfo input)
		{
			string condition = String.Format("Film2Person.PersonID = ?");
			
			int num = DatabaseFilm2PersonInfo.Provider.Count(condition,input.DbId);
			
			return (num < 2);			
		}

		private bool RemoveOrphans(DatabaseFilmInfo film)
		{
			foreach(DatabasePersonInfo person in film.persons) {
				if(IsOrphanPerson(person))
					DatabasePersonInfo.Provider.Delete(person);
			}

			foreach(DatabaseGenreInfo genre in film.genres) {
				if(IsOrphanGenre(genre))
					DatabaseGenreInfo.Provider.Delete(genre);
			}

			return true;				
		}		
	}
}
