// Stand-in for the host framework's database (Banshee.Database): one SQLite file in the user's
// config folder, reached through Hyena.Data.Sqlite, with the host's core tables.
using System;
using System.IO;

using Hyena;
using Hyena.Data.Sqlite;

using Banshee.ServiceStack;

namespace Banshee.Database
{
	public class BansheeDbConnection : HyenaSqliteConnection, IService
	{
		public BansheeDbConnection () : this (DatabaseFile)
		{
		}

		public BansheeDbConnection (string path) : base (path)
		{
			CreateCoreTables ();
		}

		public static string DatabaseFile {
			get {
				Directory.CreateDirectory (Paths.ApplicationData);
				return Path.Combine (Paths.ApplicationData, "brarodex.db");
			}
		}

		/// <summary>
		/// This stub creates its tables with CREATE TABLE IF NOT EXISTS and never upgrades an
		/// existing file. Banshee's own connection builds and migrates its schema through a
		/// versioned format migrator.
		/// </summary>
		private void CreateCoreTables ()
		{
			Execute (@"CREATE TABLE IF NOT EXISTS CorePrimarySources (
				PrimarySourceID INTEGER PRIMARY KEY, StringID TEXT UNIQUE, CachedCount INTEGER,
				IsTemporary INTEGER DEFAULT 0)");
			Execute (@"CREATE TABLE IF NOT EXISTS CoreArtists (
				ArtistID INTEGER PRIMARY KEY, TagSetID INTEGER, MusicBrainzID TEXT, Name TEXT,
				NameLowered TEXT, NameSort TEXT, Rating INTEGER)");
			Execute (@"CREATE TABLE IF NOT EXISTS CoreAlbums (
				AlbumID INTEGER PRIMARY KEY, ArtistID INTEGER, TagSetID INTEGER, MusicBrainzID TEXT,
				Title TEXT, TitleLowered TEXT, TitleSort TEXT, ReleaseDate INTEGER, Duration INTEGER,
				Year INTEGER, IsCompilation INTEGER DEFAULT 0, ArtistName TEXT, ArtistNameLowered TEXT,
				ArtistNameSort TEXT, Rating INTEGER, ArtworkID TEXT)");
			Execute (@"CREATE TABLE IF NOT EXISTS CoreTracks (
				TrackID INTEGER PRIMARY KEY, PrimarySourceID INTEGER NOT NULL, ArtistID INTEGER,
				AlbumID INTEGER, TagSetID INTEGER, MusicBrainzID TEXT, Uri TEXT, MimeType TEXT,
				FileSize INTEGER, BitRate INTEGER, Attributes INTEGER DEFAULT 5,
				LastStreamError INTEGER DEFAULT 0, Title TEXT, TitleLowered TEXT, TitleSort TEXT,
				TrackNumber INTEGER, TrackCount INTEGER, Disc INTEGER, DiscCount INTEGER,
				Duration INTEGER, Year INTEGER, Genre TEXT, Composer TEXT, Conductor TEXT,
				Grouping TEXT, Copyright TEXT, LicenseUri TEXT, Comment TEXT, Rating INTEGER,
				PlayCount INTEGER DEFAULT 0, SkipCount INTEGER DEFAULT 0, LastPlayedStamp INTEGER,
				LastSkippedStamp INTEGER, DateAddedStamp INTEGER, DateUpdatedStamp INTEGER,
				MetadataHash TEXT, BPM INTEGER, LastSyncedStamp INTEGER, FileModifiedStamp INTEGER)");
			Execute ("CREATE INDEX IF NOT EXISTS CoreTracksUriIndex ON CoreTracks(Uri)");
			Execute (@"CREATE TABLE IF NOT EXISTS CorePlaylists (
				PrimarySourceID INTEGER, PlaylistID INTEGER PRIMARY KEY, Name TEXT,
				SortColumn INTEGER NOT NULL DEFAULT -1, SortType INTEGER NOT NULL DEFAULT 0,
				Special INTEGER NOT NULL DEFAULT 0, CachedCount INTEGER,
				IsTemporary INTEGER DEFAULT 0)");
			Execute (@"CREATE TABLE IF NOT EXISTS CorePlaylistEntries (
				EntryID INTEGER PRIMARY KEY, PlaylistID INTEGER NOT NULL, TrackID INTEGER NOT NULL,
				ViewOrder INTEGER NOT NULL DEFAULT 0, Generated INTEGER NOT NULL DEFAULT 0)");
			Execute (@"CREATE TABLE IF NOT EXISTS CoreSmartPlaylists (
				PrimarySourceID INTEGER, SmartPlaylistID INTEGER PRIMARY KEY, Name TEXT NOT NULL,
				Condition TEXT, OrderBy TEXT, LimitNumber TEXT, LimitCriterion TEXT,
				CachedCount INTEGER, IsTemporary INTEGER DEFAULT 0,
				IsHiddenWhenEmpty INTEGER DEFAULT 0)");
			Execute (@"CREATE TABLE IF NOT EXISTS CoreSmartPlaylistEntries (
				EntryID INTEGER PRIMARY KEY, SmartPlaylistID INTEGER NOT NULL,
				TrackID INTEGER NOT NULL)");
			Execute (@"CREATE TABLE IF NOT EXISTS CoverArtDownloads (
				AlbumID INTEGER UNIQUE, Downloaded BOOLEAN, LastAttempt INTEGER NOT NULL)");
		}

		string IService.ServiceName {
			get { return "DbConnection"; }
		}
	}

	public class BansheeModelProvider<T> : SqliteModelProvider<T> where T : new ()
	{
		public BansheeModelProvider (HyenaSqliteConnection connection, string table_name) : base (connection, table_name, true)
		{
		}

		public BansheeModelProvider (HyenaSqliteConnection connection, string table_name, bool check_table) : base (connection, table_name, check_table)
		{
		}

		// The number of rows that match the condition.
		public int Count (string condition, params object [] vals)
		{
			string where = String.IsNullOrEmpty (Where) ? condition : Where + " AND " + condition;
			return Connection.Query<int> (String.Format ("SELECT COUNT(*) FROM {0} WHERE {1}", From, where), vals);
		}

		// Hyena's provider runs its insert, update, delete and fetch by id as one command object
		// each, whose values and result a second thread would overwrite; models are saved from
		// job threads, so these run one thread at a time.
		public override void Save (T target, bool force_insert)
		{
			lock (this) {
				base.Save (target, force_insert);
			}
		}

		public override void Save (T target)
		{
			lock (this) {
				base.Save (target);
			}
		}

		public override T FetchSingle (long id)
		{
			lock (this) {
				return base.FetchSingle (id);
			}
		}

		public override void Delete (long id)
		{
			lock (this) {
				base.Delete (id);
			}
		}
	}
}
