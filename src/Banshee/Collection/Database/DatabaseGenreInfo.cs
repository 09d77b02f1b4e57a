using System;

using Hyena.Data.Sqlite;

using Banshee.Database;
using Banshee.ServiceStack;

namespace Banshee.Collection.Database
{
	/// <summary>
	/// A row of Genres. Films, TV series and albums link to it through Film2Genre,
	/// TVEpisode2Genre and AlbumGenre.
	/// </summary>
	public class DatabaseGenreInfo : GenreInfo
	{
		private static BansheeModelProvider<DatabaseGenreInfo> provider = new BansheeModelProvider<DatabaseGenreInfo> (ServiceManager.DbConnection, "Genres", true);

		public static BansheeModelProvider<DatabaseGenreInfo> Provider {
			get { return provider; }
		}

		public DatabaseGenreInfo ()
		{
		}

		public static DatabaseGenreInfo FindOrCreate (string name)
		{
			return FindOrCreate (new DatabaseGenreInfo () { Name = name });
		}

		/// <summary>
		/// Genres are matched by name. A match is returned as stored; otherwise the given genre is
		/// saved and returned.
		/// </summary>
		public static DatabaseGenreInfo FindOrCreate (DatabaseGenreInfo genre)
		{
			DatabaseGenreInfo db_genre = Provider.FetchFirstMatching ("Genres.Name = ?", genre.Name);
			if (db_genre != null) {
				return db_genre;
			}

			genre.Save ();
			return genre;
		}

		public void Save ()
		{
			Provider.Save (this);
		}

		[DatabaseColumn ("GenreID", Constraints = DatabaseColumnConstraints.PrimaryKey)]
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

		public override string ToString ()
		{
			return String.Format ("<DatabaseGenreInfo DbId={0} Name={1}>", DbId, Name);
		}
	}
}
