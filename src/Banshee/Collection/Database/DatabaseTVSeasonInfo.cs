using System;
using System.Collections;

using Hyena.Data.Sqlite;

using Banshee.Database;
using Banshee.ServiceStack;

namespace Banshee.Collection.Database
{
	/// <summary>
	/// A row of TVSeasons: one season of a series. DatabaseTVEpisodeInfo derives from it, so its
	/// stored fields are public or protected, where the episode's provider sees them too.
	/// </summary>
	public class DatabaseTVSeasonInfo : Banshee.Collection.Database.CacheableItem
	{
		private static BansheeModelProvider<DatabaseTVSeasonInfo> provider = new BansheeModelProvider<DatabaseTVSeasonInfo> (ServiceManager.DbConnection, "TVSeasons", true);

		public static BansheeModelProvider<DatabaseTVSeasonInfo> Provider {
			get { return provider; }
		}

		[DatabaseColumn ("id", Constraints = DatabaseColumnConstraints.PrimaryKey)]
		protected int dbid;

		[DatabaseColumn ("SeriesID")]
		protected int series_id;

		[DatabaseColumn ("SeasonNumber")]
		public int season_number;

		[DatabaseColumn ("TheTVDBID")]
		protected int thetvdb_id;

		[DatabaseColumn ("Title")]
		protected string title;

		[DatabaseColumn ("TitleSort")]
		protected string title_sort;

		/// <summary>
		/// The poster's address as the data source gives it.
		/// </summary>
		[DatabaseColumn ("Poster")]
		public string poster;

		/// <summary>
		/// The series the season belongs to; null until it is set or loaded from SeriesID.
		/// </summary>
		public DatabaseTVSerieInfo serie;

		/// <summary>
		/// DatabaseTVEpisodeInfo items; null until a data source fills them.
		/// </summary>
		public ArrayList episodes;

		public DatabaseTVSeasonInfo ()
		{
		}

		public static DatabaseTVSeasonInfo FindById (int season_id)
		{
			return Provider.FetchFirstMatching ("TVSeasons.id = ?", season_id);
		}

		public static DatabaseTVSeasonInfo FindBySerieAndSeason (int serie_id, int season_number)
		{
			return Provider.FetchFirstMatching ("TVSeasons.SeriesID = ? AND TVSeasons.SeasonNumber = ?", serie_id, season_number);
		}

		public virtual void Save ()
		{
			Provider.Save (this);
		}

		public int DbId {
			get { return dbid; }
			set { dbid = value; }
		}

		public int SeriesID {
			get { return series_id; }
			set { series_id = value; }
		}

		public int SeasonNumber {
			get { return season_number; }
			set { season_number = value; }
		}

		public int TheTVDBID {
			get { return thetvdb_id; }
			set { thetvdb_id = value; }
		}

		public string Title {
			get { return title; }
			set { title = value; }
		}

		public string TitleSort {
			get { return title_sort; }
			set { title_sort = value; }
		}

		public string Poster {
			get { return poster; }
			set { poster = value; }
		}

		public override string ToString ()
		{
			return String.Format ("<DatabaseTVSeasonInfo DbId={0} Serie={1} Season={2}>",
				DbId, SeriesID, SeasonNumber);
		}
	}
}
