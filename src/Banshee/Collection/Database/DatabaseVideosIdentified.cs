using System;

using Hyena;
using Hyena.Data.Sqlite;

using Banshee.Database;
using Banshee.ServiceStack;

namespace Banshee.Collection.Database
{
	/// <summary>
	/// A row of VideosIdentified: what a video track was identified as. For a movie FilmId is the
	/// Films row; for a TV show it is the TVSeasons row.
	/// </summary>
	public class DatabaseVideosIdentified : Banshee.Collection.Database.CacheableItem
	{
		private static BansheeModelProvider<DatabaseVideosIdentified> provider = new BansheeModelProvider<DatabaseVideosIdentified> (ServiceManager.DbConnection, "VideosIdentified", true);

		public static BansheeModelProvider<DatabaseVideosIdentified> Provider {
			get { return provider; }
		}

		public DatabaseVideosIdentified ()
		{
		}

		/// <summary>
		/// The track's row; a new one, holding only the track id, is saved when there is none.
		/// </summary>
		public static DatabaseVideosIdentified FetchOrCreate (int track_id)
		{
			DatabaseVideosIdentified video = Provider.FetchFirstMatching ("VideosIdentified.TrackID = ?", track_id);
			if (video == null) {
				video = new DatabaseVideosIdentified ();
				video.TrackId = track_id;
				video.Save ();
			}
			return video;
		}

		/// <summary>
		/// The DatabaseFilmInfo or DatabaseTVSeasonInfo the track was identified as, read from the
		/// database; null when the track has no identification or its row is gone.
		/// </summary>
		public static object FindIdentifiedElementFromTrackId (int track_id)
		{
			DatabaseVideosIdentified video = Provider.FetchFirstMatching ("VideosIdentified.TrackID = ?", track_id);
			if (video == null || video.FilmId <= 0) {
				return null;
			}

			switch (video.Type) {
			case VideoNature.Movie:
				return DatabaseFilmInfo.FindById (video.FilmId);
			case VideoNature.TVShow:
				return DatabaseTVSeasonInfo.FindById (video.FilmId);
			}
			return null;
		}

		public void Save ()
		{
			Provider.Save (this);
		}

		[DatabaseColumn ("VideoID", Constraints = DatabaseColumnConstraints.PrimaryKey)]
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

		/// <summary>
		/// The Films row for a movie, the TVSeasons row for a TV show.
		/// </summary>
		[DatabaseColumn ("FilmID")]
		private int film_id;
		public int FilmId {
			get { return film_id; }
			set { film_id = value; }
		}

		private VideoNature type;
		public VideoNature Type {
			get { return type; }
			set { type = value; }
		}

		[DatabaseColumn ("Type")]
		protected int TypeField {
			get { return (int) type; }
			set { type = (VideoNature) value; }
		}

		[DatabaseColumn ("Uri")]
		protected string UriField {
			get { return (Uri == null) ? null : Uri.AbsoluteUri; }
			set { Uri = value == null ? null : new SafeUri (value); }
		}

		private SafeUri uri;
		public SafeUri Uri {
			get { return uri; }
			set { uri = value; }
		}

		/// <summary>
		/// The disc number found in a movie's file name ("CD2" gives "2"); null when there is none.
		/// </summary>
		[DatabaseColumn ("CdPart")]
		private string cd_part;
		public string CdPart {
			get { return cd_part; }
			set { cd_part = value; }
		}

		[DatabaseColumn ("SeasonNo")]
		private string season_no;
		public string SeasonNo {
			get { return season_no; }
			set { season_no = value; }
		}

		[DatabaseColumn ("EpisodeNo")]
		private string episode_no;
		public string EpisodeNo {
			get { return episode_no; }
			set { episode_no = value; }
		}

		[DatabaseColumn ("LastAttempt")]
		private DateTime last_attempt;
		public DateTime LastAttempt {
			get { return last_attempt; }
			set { last_attempt = value; }
		}

		/// <summary>
		/// Set when the user asked never to identify the video; its row then stays, so the
		/// identification of new tracks passes it over.
		/// </summary>
		[DatabaseColumn ("NeverIdentify")]
		private bool never_identify;
		public bool NeverIdentify {
			get { return never_identify; }
			set { never_identify = value; }
		}

		/// <summary>
		/// InitialString (the cleaned file name, or what the user typed) and CurrentString (the
		/// text to search) are search state and are not stored.
		/// </summary>
		public string InitialString;
		public string CurrentString;

		public override string ToString ()
		{
			return String.Format ("<DatabaseVideosIdentified DbId={0} Track={1} Type={2} Film={3}>",
				DbId, TrackId, Type, FilmId);
		}
	}
}
