using System;
using System.Collections;

using Hyena.Data.Sqlite;

using Banshee.Database;
using Banshee.ServiceStack;

namespace Banshee.Collection.Database
{
	/// <summary>
	/// What a CoreAlbums row lacks for a film, a TV season or an album with online details: one
	/// AlbumExt row per album, found by its AlbumID.
	/// </summary>
	public class DatabaseAlbumExt : Banshee.Collection.Database.CacheableItem
	{
		private static BansheeModelProvider<DatabaseAlbumExt> provider = new BansheeModelProvider<DatabaseAlbumExt> (ServiceManager.DbConnection, "AlbumExt", true);

		public static BansheeModelProvider<DatabaseAlbumExt> Provider {
			get { return provider; }
		}

		public DatabaseAlbumExt ()
		{
		}

		/// <summary>
		/// The album's row; a new one, holding only the album id, is saved when there is none.
		/// </summary>
		public static DatabaseAlbumExt FindOrCreate (int album_id)
		{
			DatabaseAlbumExt album_ext = Provider.FetchFirstMatching ("AlbumExt.AlbumID = ?", album_id);
			if (album_ext == null) {
				album_ext = new DatabaseAlbumExt ();
				album_ext.AlbumId = album_id;
				album_ext.Save ();
			}
			return album_ext;
		}

		/// <summary>
		/// The album's row, or null when it has none.
		/// </summary>
		public static DatabaseAlbumExt FindByAlbumId (int album_id)
		{
			return Provider.FetchFirstMatching ("AlbumExt.AlbumID = ?", album_id);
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

		[DatabaseColumn ("AlbumID")]
		public int AlbumId;

		/// <summary>
		/// "Movie", "TVShow" or "Album".
		/// </summary>
		[DatabaseColumn ("Category")]
		public string Category;

		[DatabaseColumn ("MediaID")]
		public int MediaId;

		[DatabaseColumn ("Synopsis")]
		public string Synopsis;

		[DatabaseColumn ("ReleaseDate")]
		public string ReleaseDate;

		[DatabaseColumn ("Year")]
		public int Year;

		/// <summary>
		/// In minutes.
		/// </summary>
		[DatabaseColumn ("Runtime")]
		public int Runtime;

		[DatabaseColumn ("Rating")]
		public int Rating;

		[DatabaseColumn ("Director")]
		public string Director;

		[DatabaseColumn ("TrackCount")]
		public int TrackCount;

		[DatabaseColumn ("Part")]
		public int Part;

		[DatabaseColumn ("Trailer")]
		public string Trailer;

		[DatabaseColumn ("TrailerStream")]
		public string TrailerStream;

		[DatabaseColumn ("ArtworkID")]
		public string ArtworkId;

		public override string ToString ()
		{
			return String.Format ("<DatabaseAlbumExt AlbumId={0} Category={1} MediaId={2}>",
				AlbumId, Category, MediaId);
		}
	}

	/// <summary>
	/// Links an album to a genre.
	/// </summary>
	public class DatabaseAlbumGenre : Banshee.Collection.Database.CacheableItem
	{
		private static BansheeModelProvider<DatabaseAlbumGenre> provider = new BansheeModelProvider<DatabaseAlbumGenre> (ServiceManager.DbConnection, "AlbumGenre", true);

		public static BansheeModelProvider<DatabaseAlbumGenre> Provider {
			get { return provider; }
		}

		public DatabaseAlbumGenre ()
		{
		}

		public void Save ()
		{
			Provider.Save (this);
		}

		/// <summary>
		/// Links the album to each genre of the list (DatabaseGenreInfo items), creating the genres
		/// that have no row. Links the album already has are kept and not added twice.
		/// </summary>
		public static void SaveGenres (ArrayList genres, int album_id)
		{
			if (genres == null) {
				return;
			}

			foreach (DatabaseGenreInfo genre in genres) {
				DatabaseGenreInfo db_genre = DatabaseGenreInfo.FindOrCreate (genre);
				if (Provider.FetchFirstMatching ("AlbumGenre.AlbumID = ? AND AlbumGenre.GenreID = ?", album_id, db_genre.DbId) == null) {
					DatabaseAlbumGenre album_genre = new DatabaseAlbumGenre ();
					album_genre.AlbumId = album_id;
					album_genre.GenreId = db_genre.DbId;
					album_genre.Save ();
				}
			}
		}

		/// <summary>
		/// The names of the album's genres, sorted.
		/// </summary>
		public static ArrayList GetGenresFromAlbumStrings (int album_id)
		{
			ArrayList names = new ArrayList ();
			using (HyenaDataReader reader = new HyenaDataReader (ServiceManager.DbConnection.Query (
				"SELECT DISTINCT Genres.Name FROM Genres, AlbumGenre WHERE AlbumGenre.AlbumID = ? AND AlbumGenre.GenreID = Genres.GenreID ORDER BY Genres.Name",
				album_id))) {
				while (reader.Read ()) {
					names.Add (reader.Get<string> (0));
				}
			}
			return names;
		}

		[DatabaseColumn ("id", Constraints = DatabaseColumnConstraints.PrimaryKey)]
		private int dbid;
		public int DbId {
			get { return dbid; }
			set { dbid = value; }
		}

		[DatabaseColumn ("AlbumID")]
		private int album_id;
		public int AlbumId {
			get { return album_id; }
			set { album_id = value; }
		}

		[DatabaseColumn ("GenreID")]
		private int genre_id;
		public int GenreId {
			get { return genre_id; }
			set { genre_id = value; }
		}
	}

	/// <summary>
	/// Links an album to a person, with the person's role ("Actor", "Director") and character.
	/// </summary>
	public class DatabaseAlbumPerson : Banshee.Collection.Database.CacheableItem
	{
		private static BansheeModelProvider<DatabaseAlbumPerson> provider = new BansheeModelProvider<DatabaseAlbumPerson> (ServiceManager.DbConnection, "AlbumPerson", true);

		public static BansheeModelProvider<DatabaseAlbumPerson> Provider {
			get { return provider; }
		}

		public DatabaseAlbumPerson ()
		{
		}

		public void Save ()
		{
			Provider.Save (this);
		}

		/// <summary>
		/// The name of the first person of the list (DatabasePersonInfo items) whose role is
		/// "Director"; null when there is none.
		/// </summary>
		public static string FindDirector (ArrayList persons)
		{
			if (persons == null) {
				return null;
			}

			foreach (DatabasePersonInfo person in persons) {
				if (person.Role == "Director") {
					return person.Name;
				}
			}
			return null;
		}

		/// <summary>
		/// Links the album to each person of the list (DatabasePersonInfo items) in that person's
		/// role, creating the persons that have no row. A link the album already has for the same
		/// person and role is kept and not added twice.
		/// </summary>
		public static void SavePersons (ArrayList persons, int album_id)
		{
			if (persons == null) {
				return;
			}

			foreach (DatabasePersonInfo person in persons) {
				DatabasePersonInfo db_person = DatabasePersonInfo.FindOrCreate (person);
				DatabaseAlbumPerson album_person = Provider.FetchFirstMatching (
					"AlbumPerson.AlbumID = ? AND AlbumPerson.PersonID = ? AND AlbumPerson.Role = ?",
					album_id, db_person.DbId, person.Role);
				if (album_person == null) {
					album_person = new DatabaseAlbumPerson ();
					album_person.AlbumId = album_id;
					album_person.PersonId = db_person.DbId;
					album_person.Role = person.Role;
					album_person.Character = person.Character;
					album_person.Save ();
				}
			}
		}

		/// <summary>
		/// The names of the album's persons in the given role, sorted.
		/// </summary>
		public static ArrayList GetPersonsFromAlbumStrings (int album_id, string role)
		{
			ArrayList names = new ArrayList ();
			using (HyenaDataReader reader = new HyenaDataReader (ServiceManager.DbConnection.Query (
				"SELECT DISTINCT Persons.Name FROM Persons, AlbumPerson WHERE AlbumPerson.AlbumID = ? AND AlbumPerson.Role = ? AND AlbumPerson.PersonID = Persons.PersonID ORDER BY Persons.Name",
				album_id, role))) {
				while (reader.Read ()) {
					names.Add (reader.Get<string> (0));
				}
			}
			return names;
		}

		[DatabaseColumn ("id", Constraints = DatabaseColumnConstraints.PrimaryKey)]
		private int dbid;
		public int DbId {
			get { return dbid; }
			set { dbid = value; }
		}

		[DatabaseColumn ("AlbumID")]
		private int album_id;
		public int AlbumId {
			get { return album_id; }
			set { album_id = value; }
		}

		[DatabaseColumn ("PersonID")]
		private int person_id;
		public int PersonId {
			get { return person_id; }
			set { person_id = value; }
		}

		[DatabaseColumn ("Role")]
		private string role;
		public string Role {
			get { return role; }
			set { role = value; }
		}

		[DatabaseColumn ("Character")]
		private string character;
		public string Character {
			get { return character; }
			set { character = value; }
		}
	}
}
