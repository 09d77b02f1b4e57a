/*
 * Maps film records to the Films table through a model provider and adds lookups by title, id,
 * IMDB id and track id, plus a search for films that no VideosIdentified row points at.
 * FindOrCreate keeps the last title and film in static fields, so repeated calls with the same
 * title skip the query; Reset clears that cache. SaveAlbumInfo loads the film's genres and persons
 * through the Film2Genre and Film2Person link tables. It then copies film fields into the album's
 * extended record and saves the genres and persons for that album. Trailer helpers turn a stored
 * trailer address into a stream address, fetching a YouTube watch page and picking an entry from
 * its format map.
 */
using System;
using System.IO;
using System.Web;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Text.RegularExpressions;

using Mono.Unix;

using Hyena;
using Hyena.Data;
using Hyena.Data.Sqlite;

using Banshee.Base;
using Banshee.Configuration;
using Banshee.ServiceStack;
using Banshee.Database;
using Banshee.Preferences;
using Banshee.Sources;
using Banshee.PlaybackController;
using Banshee.Metadata;
using Banshee.Library;

namespace Banshee.Collection.Database
{
	public class DatabaseFilmInfo : FilmInfo
	{
		private static BansheeModelProvider<DatabaseFilmInfo> provider = new BansheeModelProvider<DatabaseFilmInfo> (ServiceManager.DbConnection, "Films", true);

		/// <summary>
		/// Each command reuses the provider's select, from and where parts; an empty Where becomes
		/// "1=1" so the appended AND clause is still valid SQL. A separate IS NULL command exists
		/// because "Title = ?" never matches a NULL title in SQL.
		/// </summary>
		private static Hyena.Data.Sqlite.HyenaSqliteCommand default_select_command = new HyenaSqliteCommand (String.Format ("SELECT {0} FROM {1} WHERE {2} AND Films.Title = ?", provider.Select, provider.From, String.IsNullOrEmpty (provider.Where) ? "1=1" : provider.Where));
		private static Hyena.Data.Sqlite.HyenaSqliteCommand null_select_command = new HyenaSqliteCommand (String.Format ("SELECT {0} FROM {1} WHERE {2} AND Films.Title IS NULL", provider.Select, provider.From, String.IsNullOrEmpty (provider.Where) ? "1=1" : provider.Where));
		/// <summary>
		/// Orphans are films whose FilmID appears in no VideosIdentified row.
		/// </summary>
		private static Hyena.Data.Sqlite.HyenaSqliteCommand select_orphans_command = new HyenaSqliteCommand (String.Format ("SELECT {0} FROM {1} WHERE {2} AND Films.FilmID NOT IN (SELECT VideosIdentified.FilmID FROM VideosIdentified)", provider.Select, provider.From, String.IsNullOrEmpty (provider.Where) ? "1=1" : provider.Where));
		
		public static BansheeModelProvider<DatabaseFilmInfo> Provider {
			get { return provider; }
		}

		/// <summary>
		/// These static fields are shared by every caller of FindOrCreate; Reset clears them so the
		/// next lookup queries the database again.
		/// </summary>
		private static string last_title;
		private static DatabaseFilmInfo last_film;
		public static void Reset ()
		{
			last_title = null;
			last_film = null;
		}

		#region Database lookup methods

		/// <summary>
		/// A null title selects the IS NULL command, since binding null to "= ?" would match
		/// nothing.
		/// </summary>
		private static IDataReader FindWithTitle (string title)
		{
			HyenaSqliteConnection conn = ServiceManager.DbConnection;
			return (title == null) ?
				conn.Query (null_select_command) :
				conn.Query (default_select_command, title);
		}
	
		public static JoinInfoCollection<DatabaseFilmInfo> FindOrphans ()
		{
			HyenaSqliteConnection db = ServiceManager.DbConnection;
			JoinInfoCollection<DatabaseFilmInfo> orphans = new JoinInfoCollection<DatabaseFilmInfo> ();
			using (IDataReader reader = db.Query (select_orphans_command)) {
				while (reader.Read ()) {
					orphans.Add (provider.Load (reader));
				}
			}
			return orphans;
		}

		public static DatabaseFilmInfo FindById (int film_id)
		{
			return Provider.FetchFirstMatching ("Films.FilmID = ?", film_id);
		}

		public static DatabaseFilmInfo FindByIMDB (string imdb)
		{
			return Provider.FetchFirstMatching ("Films.ImdbID = ?", imdb);
		}

		public static DatabaseFilmInfo FindByTrackId (int track_id)
		{
			return Provider.FetchFirstMatching ("Films.TrackID = ?", track_id);
		}

		public static DatabaseFilmInfo FindOrCreate (string title, string title_sort)
		{
			return FindOrCreate (new DatabaseFilmInfo () { Title = title, TitleSort = title_sort } );
		}

		public static DatabaseFilmInfo FindOrCreate (DatabaseFilmInfo film)
		{
			// The check uses the title before blank-to-null conversion, so a null title hits the
			// cache after an untitled lookup, but "" does not match the stored null and queries
			// again. On a hit the stored film is returned as is, even if the new TitleSort
			// differs. The object cast forces a plain reference null check.
			if (film.Title == last_title && (object)last_film != null) {
				return last_film;
			}

			// Convert titles of length 0 to null
			if (String.IsNullOrEmpty (film.Title) || film.Title.Trim() == String.Empty) {
				film.Title = null;
			}

			using (IDataReader reader = FindWithTitle (film.Title)) {
				// Only the first matching row is used, and only its TitleSort is brought up to
				// date; the other fields of the passed film are ignored.
				if (reader.Read ()) {
					// This film already exists in the DB
					bool update = false;
					last_film = provider.Load (reader);

					if (last_film.TitleSort != film.TitleSort) {
						last_film.TitleSort = film.TitleSort;
						update = true;
					}

					if (update) {
						last_film.Save ();
					}
				} else {
					// The passed instance itself is saved and cached, so the caller gets back the
					// same reference; UpdateOrCreate relies on this to tell new rows from existing
					// ones.
					film.Save ();
					last_film = film;
				}
			}

			last_title = film.Title;
			return last_film;
		}

		/// <summary>
		/// When an existing row is found, the passed film takes that row's title, sort title and
		/// primary key and is then saved, so its other fields overwrite the stored row. The passed
		/// film is returned in every case.
		/// </summary>
		public static DatabaseFilmInfo UpdateOrCreate (DatabaseFilmInfo film)
		{
			DatabaseFilmInfo film_info = FindOrCreate (film);
			if (film_info != film) {
				film.Title = film_info.Title;
				film.TitleSort = film_info.TitleSort;
				film.dbid = film_info.DbId;
				film.Save ();
			}
			return film;
		}

		#endregion
		
		/// <summary>
		/// Copies film fields into the album's extended record. Runtime text that is not a whole
		/// number leaves Runtime at 0, Category is always "Movie", and the director is picked from
		/// the persons list. Genres and persons are then saved against the album id.
		/// </summary>
		public void SaveExtendedAlbum (int album_id)
		{
			//get album, runtime and movie
			DatabaseAlbumExt album_ext = DatabaseAlbumExt.FindOrCreate (album_id);
			int.TryParse(Runtime, out album_ext.Runtime);
			album_ext.Synopsis = Synopsis;
			album_ext.Category = "Movie";
			album_ext.ReleaseDate = ReleaseDate;
			album_ext.Year = FilmInfoUtilities.GetYearFromString (ReleaseDate);
			album_ext.Rating = Rating;
			album_ext.MediaId = DbId;
			album_ext.Director = DatabaseAlbumPerson.FindDirector(persons);

			album_ext.TrackCount = 0;
			album_ext.Part = 0;
			album_ext.Trailer = TrailerField;
			// Clearing the stream makes CalculateTrailerStream work it out again from Trailer on
			// its next call.
			album_ext.TrailerStream = null;
			album_ext.Save ();

			//save genres
			DatabaseAlbumGenre.SaveGenres (genres, album_id);
			
			//save persons
			DatabaseAlbumPerson.SavePersons (persons, album_id);
		}
			
		/// <summary>
		/// Sends a GET and reads the whole body; any exception yields null, which callers treat as
		/// failure.
		/// </summary>
		private static string GetRequest (string url)
		{
			try {
				HttpWebRequest request = WebRequest.Create (url) as HttpWebRequest;
				request.KeepAlive = true;
				string response = string.Empty;
				
				using (HttpWebResponse httpWebResponse = request.GetResponse () as HttpWebResponse) {
					using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream())) response = streamReader.ReadToEnd();
				}
				return response.ToString ();
			}
			catch(Exception)
			{
				return null;
			}
		}
		
		/// <summary>
		/// Addresses other than YouTube watch pages are returned unchanged. For a watch page, the
		/// page is fetched and the fmt_url_map parameter is pulled out. When the regex does not
		/// match, group 1 is empty, so the decoded map is empty and the method returns null.
		/// </summary>
		public static string GetTrailerStream (string uri)
		{
			if (String.IsNullOrEmpty (uri))
				return null;
			
			if (uri.StartsWith ("http://www.youtube.com/watch?v=", StringComparison.Ordinal)) {
				string page = GetRequest (uri);
				if (page == null)
					return null;
				
				GroupCollection matches = Regex.Match (page, @"fmt_url_map=([^\&]+)\&").Groups;
				if (matches.Count > 0) {
					string fmtmap = WebUtility.UrlDecode (matches[1].Value);
					if (fmtmap != null && fmtmap != "") {
						//get preferred format
						uri = GetFormatUri (fmtmap, 18);
						if (uri == null) {
							uri = GetFormatUri (fmtmap, 22);
							if (uri == null) {
								uri = GetFormatUri (fmtmap, 0);
							}
						}
						return uri;
					}
				}
			} else {
				return uri;
			}
			return null;
		}

		/// <summary>
		/// The map is a comma-separated list of "code|url" entries. For example, "22|a,18|b" with
		/// code 18 skips the first entry and returns "b"; with code 0 it returns "a", the first
		/// entry whose code is at least 0. A code with no entry gives null.
		/// </summary>
		private static string GetFormatUri (string fmtmap, int code)
		{
			string[] formats = fmtmap.Split (",".ToCharArray ());
			for (int index = 0; index < formats.Length; index++) {
				string[] format = formats[index].Split ("|".ToCharArray ());
				int curcode = int.Parse (format [0]);
				if ((code != 0 && curcode == code) || (code == 0 && curcode >= 0)) {
					return format [1];
				}
			}
			return null;
		}

		/// <summary>
		/// The stream address is worked out once and stored on the album's extended record. A null
		/// result is not saved, so it is retried on the next call.
		/// </summary>
		public static string CalculateTrailerStream (int album_id)
		{
			DatabaseAlbumExt ext = DatabaseAlbumExt.FindOrCreate (album_id);
			if (ext == null)
				return null;
			
			string uri = ext.Trailer;
			if (String.IsNullOrEmpty (uri))
				return null;
			
			if (ext.TrailerStream == null) {
				ext.TrailerStream = GetTrailerStream (uri);
				if (ext.TrailerStream != null)
					ext.Save ();
			}
			
			return ext.TrailerStream;
		}

		/// <summary>
		/// Clears and reloads genres and persons through the link rows for this film's DbId,
		/// skipping links whose genre or person row no longer exists. Character and Role come from
		/// the link row, not the person row. The result is always true.
		/// </summary>
		public bool SearchExtendedInformationFromDB ()
		{
			// Load genres
			genres.Clear ();
			foreach (DatabaseFilm2GenreInfo film2_genre in DatabaseFilm2GenreInfo.Provider.FetchAllMatching ("Film2Genre.FilmID = ?", DbId)) {
				DatabaseGenreInfo genre = DatabaseGenreInfo.Provider.FetchSingle (film2_genre.GenreId);
				if (genre != null) {
					genres.Add (genre);
				}
			}

			// Load persons
			persons.Clear ();
			foreach (DatabaseFilm2PersonInfo film2_person in DatabaseFilm2PersonInfo.Provider.FetchAllMatching ("Film2Person.FilmID = ?", DbId)) {
				DatabasePersonInfo person = DatabasePersonInfo.Provider.FetchSingle (film2_person.PersonId);
				if (person != null) {
					person.Character = film2_person.Character;
					person.Role = film2_person.Role;
					persons.Add (person);
				}
			}
			return true;
		}

		public void SaveAlbumInfo (int album_id)
		{
			//search for extended album info (DB)
			if (SearchExtendedInformationFromDB ()) {
				SaveExtendedAlbum (album_id);
			}
		}

		/// <summary>
		/// The base is given null; all stored fields are filled by the provider on load.
		/// </summary>
		public DatabaseFilmInfo () : base (null)
		{
		}

		public void Save ()
		{
			Provider.Save (this);
		}
		
		/// <summary>
		/// UpdateOrCreate overwrites this key so that Save updates the existing row instead of
		/// adding one.
		/// </summary>
		[DatabaseColumn ("FilmID", Constraints = DatabaseColumnConstraints.PrimaryKey)]
		private int dbid;
		public int DbId {
			get { return dbid; }
			set { dbid = value; }
		}

		[DatabaseColumn ("TrackID")]
		private int track_id;
		public int TrackId {
			get { return track_id; }
			set { track_id = value; }
		}
		
		[DatabaseColumn ("ImdbID")]
		public override string ImdbId {
			get { return base.ImdbId; }
			set { base.ImdbId = value; }
		}

		[DatabaseColumn()]
		public override string ReleaseDate {
			get { return base.ReleaseDate; }
			set { base.ReleaseDate = value; }
		}

		/// <summary>
		/// URIs are stored as their AbsoluteUri text, and null round-trips as null.
		/// </summary>
		[DatabaseColumn ("DescribedInUri")]
		protected string DescribedInField {
			get { return (DescribedIn == null) ? null : DescribedIn.AbsoluteUri; }
			set { DescribedIn = value == null ? null : new SafeUri (value); }
		}
		
		[DatabaseColumn()]
		public override string Title {
			get { return base.Title; }
			set { base.Title = value; }
		}

		[DatabaseColumn()]
		public override string TitleSort {
			get { return base.TitleSort; }
			set { base.TitleSort = value; }
		}

		/// <summary>
		/// Select = false means this column is written but never read back. The key is built from
		/// TitleSort, or from DisplayTitle when TitleSort is null.
		/// </summary>
		[DatabaseColumn (Select = false)]
		internal byte [] TitleSortKey {
			get { return Hyena.StringUtil.SortKey (TitleSort ?? base.DisplayTitle); }
		}

		[DatabaseColumn (Select = false)]
		internal string TitleLowered {
			get { return Hyena.StringUtil.SearchKey (base.DisplayTitle); }
		}

		[DatabaseColumn()]
		public override string Aka {
			get { return base.Aka; }
			set { base.Aka = value; }
		}
		
		[DatabaseColumn()]
		public override string Synopsis {
			get { return base.Synopsis; }
			set { base.Synopsis = value; }
		}
		
		[DatabaseColumn()]
		public override int Rating {
			get { return base.Rating; }
			set { base.Rating = value; }
		}
		
		/// <summary>
		/// Score is stored as rounded thousandths: 0.4567 gives 456.7 + 0.5 = 457.2, stored as 457
		/// and read back as 0.457.
		/// </summary>
		[DatabaseColumn()]
		public int BrarodexScore {
			get { return (int)(this.Score * 1000.0f + 0.5f); }
			set { this.Score = value/1000.0f; }
		}

		/// <summary>
		/// TMDBScore is stored as truncated hundredths: 6.789 becomes 678, which reads back as
		/// 6.78.
		/// </summary>
		[DatabaseColumn("TMDBScore")]
		public int TMDBScoreI {
			get { return (int)(this.TMDBScore * 100.0f); }
			set { this.TMDBScore = value/100.0f; }
		}

		[DatabaseColumn()]
		public override string Runtime {
			get { return base.Runtime; }
			set { base.Runtime = value; }
		}

		[DatabaseColumn("Trailer")]
		protected string TrailerField {
			get { return (Trailer == null) ? null : Trailer.AbsoluteUri; }
			set { Trailer = value == null ? null : new SafeUri (value); }
		}

		[DatabaseColumn("PosterUri")]
		protected string PosterField {
			get { return (Poster == null) ? null : Poster.AbsoluteUri; }
			set { Poster = value == null ? null : new SafeUri (value); }
		}

		[DatabaseColumn("PosterBigUri")]
		protected string PosterBigField {
			get { return (PosterBig == null) ? null : PosterBig.AbsoluteUri; }
			set { PosterBig = value == null ? null : new SafeUri (value); }
		}

		[DatabaseColumn("BackdropUri")]
		protected string BackdropField {
			get { return (Backdrop == null) ? null : Backdrop.AbsoluteUri; }
			set { Backdrop = value == null ? null : new SafeUri (value); }
		}

		[DatabaseColumn("ArtistName")]
		private string artist_name;
		public string ArtistName {
			get { return artist_name; }
			set { artist_name = value; }
		}

		/// <summary>
		/// These arrays have no column attribute, so they are not persisted.
		/// </summary>
		public string[] Posters;
		public string[] Backdrops;

		public override string ToString ()
		{
			return String.Format ("<LibraryFilmInfo Title={0} DbId={1} Score={2}>", 
				Title, DbId, Score);
		}
	}

	/// <summary>
	/// Link row tying one film to one genre in Film2Genre; SearchExtendedInformationFromDB reads
	/// these rows by FilmID.
	/// </summary>
	public class DatabaseFilm2GenreInfo : Banshee.Collection.Database.CacheableItem
	{
		private static BansheeModelProvider<DatabaseFilm2GenreInfo> provider = new BansheeModelProvider<DatabaseFilm2GenreInfo> (ServiceManager.DbConnection, "Film2Genre", true);
		public static BansheeModelProvider<DatabaseFilm2GenreInfo> Provider {
			get { return provider; }
		}

		public DatabaseFilm2GenreInfo ()
		{
		}

		public void Save ()
		{
			Provider.Save (this);
		}
		
		[DatabaseColumn ("id", Constraints = DatabaseColumnConstraints.PrimaryKey)]
		private int dbid;
		public int DbId {
			get { return dbid; }
			set { dbid = value; }
		}

		[DatabaseColumn("GenreID")]
		private int genre_id;
		public int GenreId {
			get { return genre_id; }
			set { genre_id = value; }
		}
		[DatabaseColumn("FilmID")]
		private int film_id;
		public int FilmId {
			get { return film_id; }
			set { film_id = value; }
		}

		public override string ToString ()
		{
			return String.Format ("<Film2GenreInfo DbId={0} Genre={1} Film={2}>", 
			    DbId, GenreId, FilmId);
	    }
	}
}
