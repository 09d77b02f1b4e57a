using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

using Hyena.Data.Sqlite;

using Banshee.Database;
using Banshee.ServiceStack;

namespace Banshee.Collection.Database
{
	/// <summary>
	/// A row of TVSeries, with its genres, persons and seasons. Genres and persons are linked to
	/// the series through TVEpisode2Genre and TVEpisode2Person (their SeriesID column).
	/// </summary>
	public class DatabaseTVSerieInfo : Banshee.Collection.Database.CacheableItem
	{
		private static BansheeModelProvider<DatabaseTVSerieInfo> provider = new BansheeModelProvider<DatabaseTVSerieInfo> (ServiceManager.DbConnection, "TVSeries", true);

		public static BansheeModelProvider<DatabaseTVSerieInfo> Provider {
			get { return provider; }
		}

		[DatabaseColumn ("id", Constraints = DatabaseColumnConstraints.PrimaryKey)]
		private int dbid;

		public int thetvdb_id;
		public string name;
		public string language;
		public string synopsis;
		public string release_date;
		public string imdb_id;
		public string status;
		public string poster;
		public string rating;

		/// <summary>
		/// CleanName, PossibleDate and Score are search state (the cleaned file name, the year
		/// found in it, the match score) and are not stored.
		/// </summary>
		public string CleanName;
		public string PossibleDate;
		public float Score;

		/// <summary>
		/// DatabaseGenreInfo and DatabasePersonInfo items; both constructors create them empty.
		/// </summary>
		public ArrayList genres;
		public ArrayList persons;

		/// <summary>
		/// Seasons by season number; null until a data source fills them.
		/// </summary>
		public Dictionary<int, DatabaseTVSeasonInfo> seasons;

		public DatabaseTVSerieInfo ()
		{
			genres = new ArrayList ();
			persons = new ArrayList ();
		}

		public static DatabaseTVSerieInfo FindById (int serie_id)
		{
			return Provider.FetchFirstMatching ("TVSeries.id = ?", serie_id);
		}

		/// <summary>
		/// Null when imdb is null or empty, as no series is known by a missing id.
		/// </summary>
		public static DatabaseTVSerieInfo FindByImdb (string imdb)
		{
			if (String.IsNullOrEmpty (imdb)) {
				return null;
			}
			return Provider.FetchFirstMatching ("TVSeries.IMDBID = ?", imdb);
		}

		public void Save ()
		{
			Provider.Save (this);
		}

		/// <summary>
		/// Loads the series' genres and persons from the database, replacing those in the lists.
		/// Role and character come from the link rows.
		/// </summary>
		public bool SearchExtendedInformationFromDB ()
		{
			genres.Clear ();
			foreach (DatabaseTVEpisode2GenreInfo serie2genre in new List<DatabaseTVEpisode2GenreInfo> (DatabaseTVEpisode2GenreInfo.Provider.FetchAllMatching ("TVEpisode2Genre.SeriesID = ?", DbId))) {
				DatabaseGenreInfo genre = DatabaseGenreInfo.Provider.FetchSingle (serie2genre.GenreId);
				if (genre != null) {
					genres.Add (genre);
				}
			}

			persons.Clear ();
			foreach (DatabaseTVEpisode2PersonInfo serie2person in new List<DatabaseTVEpisode2PersonInfo> (DatabaseTVEpisode2PersonInfo.Provider.FetchAllMatching ("TVEpisode2Person.SeriesID = ?", DbId))) {
				DatabasePersonInfo person = DatabasePersonInfo.Provider.FetchSingle (serie2person.PersonId);
				if (person != null) {
					person.Role = serie2person.Role;
					person.Character = serie2person.Character;
					persons.Add (person);
				}
			}
			return true;
		}

		/// <summary>
		/// Fills the AlbumExt row of the season's album (category "TVShow", MediaId the season's
		/// id) and links the album to the series' genres and persons.
		/// </summary>
		public void SaveExtendedAlbum (DatabaseTVSeasonInfo season, int album_id)
		{
			DatabaseAlbumExt album_ext = DatabaseAlbumExt.FindOrCreate (album_id);
			album_ext.Synopsis = Synopsis;
			album_ext.Category = "TVShow";
			album_ext.ReleaseDate = ReleaseDate;
			album_ext.Year = FilmInfoUtilities.GetYearFromString (ReleaseDate);

			// The series rating is a decimal text such as "7.8"; the album keeps its whole part.
			double rating_value;
			album_ext.Rating = Double.TryParse (Rating, NumberStyles.Float, CultureInfo.InvariantCulture, out rating_value) ?
				(int) rating_value : 0;

			album_ext.MediaId = season.DbId;
			album_ext.Director = DatabaseAlbumPerson.FindDirector (persons);
			album_ext.TrackCount = (season.episodes == null) ? 0 : season.episodes.Count;
			album_ext.Part = 0;
			album_ext.Runtime = 0;
			album_ext.Trailer = null;
			album_ext.TrailerStream = null;
			album_ext.Save ();

			DatabaseAlbumGenre.SaveGenres (genres, album_id);
			DatabaseAlbumPerson.SavePersons (persons, album_id);
		}

		/// <summary>
		/// Fills the season's album from the series' genres and persons as the database holds them.
		/// </summary>
		public void SaveAlbumInfo (DatabaseTVSeasonInfo season, int album_id)
		{
			if (SearchExtendedInformationFromDB ()) {
				SaveExtendedAlbum (season, album_id);
			}
		}

		public int DbId {
			get { return dbid; }
			set { dbid = value; }
		}

		[DatabaseColumn]
		public int TheTVDBID {
			get { return thetvdb_id; }
			set { thetvdb_id = value; }
		}

		[DatabaseColumn]
		public string Name {
			get { return name; }
			set { name = value; }
		}

		[DatabaseColumn]
		public string Language {
			get { return language; }
			set { language = value; }
		}

		[DatabaseColumn]
		public string Synopsis {
			get { return synopsis; }
			set { synopsis = value; }
		}

		[DatabaseColumn]
		public string ReleaseDate {
			get { return release_date; }
			set { release_date = value; }
		}

		[DatabaseColumn]
		public string IMDBID {
			get { return imdb_id; }
			set { imdb_id = value; }
		}

		[DatabaseColumn]
		public string Status {
			get { return status; }
			set { status = value; }
		}

		[DatabaseColumn]
		public string Poster {
			get { return poster; }
			set { poster = value; }
		}

		/// <summary>
		/// Kept as the text the data source gives, e.g. "7.8".
		/// </summary>
		[DatabaseColumn]
		public string Rating {
			get { return rating; }
			set { rating = value; }
		}

		public override string ToString ()
		{
			return String.Format ("<DatabaseTVSerieInfo DbId={0} Name={1}>", DbId, Name);
		}
	}
}
