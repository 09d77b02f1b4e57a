/*
 * Keeps TV episodes in the TVEpisodes table, plus the rows that link genres and persons to a
 * series or an episode. The episode type derives from the season type, but its own provider hides
 * the inherited Provider and its Save override goes through it, so episodes are written to
 * TVEpisodes, not TVSeasons. FindOrphans runs one prepared query for episodes whose TrackID is
 * absent from CoreTracks. When the provider has no Where clause, "1=1" takes its place so the
 * appended AND still forms valid SQL. Each link class is a plain row saved through its own
 * provider, and DatabaseTVSerieInfo reads them back by SeriesID.
 */
using System;
using System.Collections.Generic;
using System.Data;

using Hyena.Data.Sqlite;

using Banshee.Database;
using Banshee.ServiceStack;

namespace Banshee.Collection.Database
{
	/// <summary>
	/// A row of TVEpisodes: one episode, played from the track TrackID. It is a season too (the
	/// one it belongs to: SeriesID, SeasonNumber, serie), so code written for seasons takes it.
	/// </summary>
	public class DatabaseTVEpisodeInfo : DatabaseTVSeasonInfo
	{
		/// <summary>
		/// The orphans query below reads this provider's Select, From and Where, and static fields
		/// initialize in textual order, so this field must stay declared before that one or the
		/// query would meet a null provider.
		/// </summary>
		private static BansheeModelProvider<DatabaseTVEpisodeInfo> provider = new BansheeModelProvider<DatabaseTVEpisodeInfo> (ServiceManager.DbConnection, "TVEpisodes", true);

		/// <summary>
		/// Orphans are episodes whose track is no longer in the library.
		/// </summary>
		private static HyenaSqliteCommand select_orphans_command = new HyenaSqliteCommand (String.Format ("SELECT {0} FROM {1} WHERE {2} AND TVEpisodes.TrackID NOT IN (SELECT CoreTracks.TrackID FROM CoreTracks)", provider.Select, provider.From, String.IsNullOrEmpty (provider.Where) ? "1=1" : provider.Where));

		/// <summary>
		/// Declared new, so code holding a DatabaseTVSeasonInfo reference still gets the TVSeasons
		/// provider, while the virtual Save picks this one for an episode.
		/// </summary>
		public static new BansheeModelProvider<DatabaseTVEpisodeInfo> Provider {
			get { return provider; }
		}

		/// <summary>
		/// Zero means no season row is known, and the season getter then makes no query.
		/// </summary>
		[DatabaseColumn ("SeasonID")]
		private int season_id;

		[DatabaseColumn ("TrackID")]
		private int track_id;

		[DatabaseColumn ("TVDBEpisodeID")]
		public int tvdb_episode_id;

		[DatabaseColumn ("Name")]
		public string episode_name;

		[DatabaseColumn ("EpisodeNumber")]
		public int episode_number;

		[DatabaseColumn ("IMDBID")]
		public string imdb_id;

		[DatabaseColumn ("Synopsis")]
		public string synopsis;

		[DatabaseColumn ("ReleaseDate")]
		public string release_date;

		[DatabaseColumn ("GuestStars")]
		public string guest_stars;

		/// <summary>
		/// These five fields carry no DatabaseColumn, so they are neither saved nor loaded and are
		/// empty on an episode read back from the database.
		/// </summary>
		public int tvdb_series_id;
		public int tvdb_season_id;
		public int airs_after_season;
		public int airs_before_season;
		public int airs_before_episode;

		/// <summary>
		/// Cache for the season getter; is_extended beside it is not a column either, so it is
		/// never saved.
		/// </summary>
		private DatabaseTVSeasonInfo season_info;
		private bool is_extended;

		public DatabaseTVEpisodeInfo ()
		{
		}

		public static DatabaseTVEpisodeInfo [] FindOrphans ()
		{
			List<DatabaseTVEpisodeInfo> orphans = new List<DatabaseTVEpisodeInfo> ();
			// The reader is drained into a list and disposed before the array is returned, so no
			// reader stays open while callers use the result.
			using (IDataReader reader = ServiceManager.DbConnection.Query (select_orphans_command)) {
				while (reader.Read ()) {
					orphans.Add (provider.Load (reader));
				}
			}
			return orphans.ToArray ();
		}

		public override void Save ()
		{
			Provider.Save (this);
		}

		/// <summary>
		/// The season row the episode belongs to, loaded from SeasonID when it was not set.
		/// </summary>
		public DatabaseTVSeasonInfo season {
			get {
				// If FindById finds no row, season_info stays null and the next read queries
				// again.
				if (season_info == null && season_id > 0) {
					season_info = DatabaseTVSeasonInfo.FindById (season_id);
				}
				return season_info;
			}
			// Setting the season leaves SeasonID unchanged, and SeasonID is what Save stores.
			set { season_info = value; }
		}

		public int SeasonID {
			get { return season_id; }
			set { season_id = value; }
		}

		public int TrackID {
			get { return track_id; }
			set { track_id = value; }
		}

		public string Name {
			get { return episode_name; }
			set { episode_name = value; }
		}

		public int EpisodeNumber {
			get { return episode_number; }
			set { episode_number = value; }
		}

		public string ReleaseDate {
			get { return release_date; }
			set { release_date = value; }
		}

		public int TVDBSeasonID {
			get { return tvdb_season_id; }
			set { tvdb_season_id = value; }
		}

		/// <summary>
		/// Set once the data sources were asked for the series' details, so they are asked once.
		/// </summary>
		public bool IsExtended {
			get { return is_extended; }
			set { is_extended = value; }
		}

		public override string ToString ()
		{
			// SeriesID and SeasonNumber come from the inherited season fields, held on this
			// episode object.
			return String.Format ("<DatabaseTVEpisodeInfo DbId={0} Serie={1} Season={2} Episode={3}>",
				DbId, SeriesID, SeasonNumber, EpisodeNumber);
		}
	}

	/// <summary>
	/// Links a genre to a TV series (SeriesID) or to one episode (EpisodeID).
	/// </summary>
	public class DatabaseTVEpisode2GenreInfo : Banshee.Collection.Database.CacheableItem
	{
		private static BansheeModelProvider<DatabaseTVEpisode2GenreInfo> provider = new BansheeModelProvider<DatabaseTVEpisode2GenreInfo> (ServiceManager.DbConnection, "TVEpisode2Genre", true);
		public static BansheeModelProvider<DatabaseTVEpisode2GenreInfo> Provider {
			get { return provider; }
		}

		public DatabaseTVEpisode2GenreInfo ()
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

		[DatabaseColumn ("EpisodeID")]
		private int episode_id;
		public int EpisodeId {
			get { return episode_id; }
			set { episode_id = value; }
		}

		/// <summary>
		/// DatabaseTVSerieInfo.SearchExtendedInformationFromDB selects these rows by SeriesID
		/// alone, so only series-level links reach it.
		/// </summary>
		[DatabaseColumn ("SeriesID")]
		private int serie_id;
		public int SerieId {
			get { return serie_id; }
			set { serie_id = value; }
		}

		[DatabaseColumn ("GenreID")]
		private int genre_id;
		public int GenreId {
			get { return genre_id; }
			set { genre_id = value; }
		}
	}

	/// <summary>
	/// Links a person, with role and character, to a TV series (SeriesID) or to one episode
	/// (EpisodeID).
	/// </summary>
	public class DatabaseTVEpisode2PersonInfo : Banshee.Collection.Database.CacheableItem
	{
		private static BansheeModelProvider<DatabaseTVEpisode2PersonInfo> provider = new BansheeModelProvider<DatabaseTVEpisode2PersonInfo> (ServiceManager.DbConnection, "TVEpisode2Person", true);
		public static BansheeModelProvider<DatabaseTVEpisode2PersonInfo> Provider {
			get { return provider; }
		}

		public DatabaseTVEpisode2PersonInfo ()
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

		[DatabaseColumn ("EpisodeID")]
		private int episode_id;
		public int EpisodeId {
			get { return episode_id; }
			set { episode_id = value; }
		}

		[DatabaseColumn ("SeriesID")]
		private int serie_id;
		public int SerieId {
			get { return serie_id; }
			set { serie_id = value; }
		}

		[DatabaseColumn ("PersonID")]
		private int person_id;
		public int PersonId {
			get { return person_id; }
			set { person_id = value; }
		}

		/// <summary>
		/// SearchExtendedInformationFromDB copies Role and Character onto the loaded
		/// DatabasePersonInfo, since the Persons row keeps neither.
		/// </summary>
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
