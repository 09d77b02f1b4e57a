using System;

using Hyena.Data.Sqlite;

using Banshee.Database;
using Banshee.ServiceStack;

namespace Banshee.Collection.Database
{
	/// <summary>
	/// A row of Persons. Role and Character are not stored here: they belong to one film, series
	/// or album, so the link rows (Film2Person, TVEpisode2Person, AlbumPerson) keep them.
	/// </summary>
	public class DatabasePersonInfo : PersonInfo
	{
		private static BansheeModelProvider<DatabasePersonInfo> provider = new BansheeModelProvider<DatabasePersonInfo> (ServiceManager.DbConnection, "Persons", true);

		public static BansheeModelProvider<DatabasePersonInfo> Provider {
			get { return provider; }
		}

		public DatabasePersonInfo ()
		{
		}

		/// <summary>
		/// Null when imdb is null or empty, as no person is known by a missing id.
		/// </summary>
		public static DatabasePersonInfo FindByIMDB (string imdb)
		{
			if (String.IsNullOrEmpty (imdb)) {
				return null;
			}
			return Provider.FetchFirstMatching ("Persons.ImdbID = ?", imdb);
		}

		/// <summary>
		/// A person that already has a row is returned as is. Others are matched by IMDB id, or by
		/// name when they have none; a person with no match is saved and returned.
		/// </summary>
		public static DatabasePersonInfo FindOrCreate (DatabasePersonInfo person)
		{
			if (person.DbId > 0) {
				return person;
			}

			DatabasePersonInfo db_person = String.IsNullOrEmpty (person.IMDB) ?
				Provider.FetchFirstMatching ("Persons.Name = ? AND Persons.ImdbID IS NULL", person.Name) :
				FindByIMDB (person.IMDB);
			if (db_person != null) {
				return db_person;
			}

			person.Save ();
			return person;
		}

		public void Save ()
		{
			Provider.Save (this);
		}

		[DatabaseColumn ("PersonID", Constraints = DatabaseColumnConstraints.PrimaryKey)]
		private int dbid;
		public int DbId {
			get { return dbid; }
			set { dbid = value; }
		}

		[DatabaseColumn ("Name")]
		public override string Name {
			get { return base.Name; }
			set { base.Name = value; }
		}

		[DatabaseColumn ("TheMovieDbID")]
		public override string TheMovieDbId {
			get { return base.TheMovieDbId; }
			set { base.TheMovieDbId = value; }
		}

		/// <summary>
		/// An empty id is stored as null, so FindOrCreate's IS NULL test finds it.
		/// </summary>
		[DatabaseColumn ("ImdbID")]
		private string imdb;
		public string IMDB {
			get { return imdb; }
			set { imdb = String.IsNullOrEmpty (value) ? null : value; }
		}

		public override string ToString ()
		{
			return String.Format ("<DatabasePersonInfo DbId={0} Name={1} Role={2}>", DbId, Name, Role);
		}
	}

	/// <summary>
	/// Links a film to a person, with the person's role and character in that film.
	/// </summary>
	public class DatabaseFilm2PersonInfo : Banshee.Collection.Database.CacheableItem
	{
		private static BansheeModelProvider<DatabaseFilm2PersonInfo> provider = new BansheeModelProvider<DatabaseFilm2PersonInfo> (ServiceManager.DbConnection, "Film2Person", true);
		public static BansheeModelProvider<DatabaseFilm2PersonInfo> Provider {
			get { return provider; }
		}

		public DatabaseFilm2PersonInfo ()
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

		[DatabaseColumn ("FilmID")]
		private int film_id;
		public int FilmId {
			get { return film_id; }
			set { film_id = value; }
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

		public override string ToString ()
		{
			return String.Format ("<Film2PersonInfo DbId={0} Person={1} Film={2} Role={3}>",
				DbId, PersonId, FilmId, Role);
		}
	}
}
