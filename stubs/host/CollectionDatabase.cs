// Stand-in for the host framework's database-backed model (Banshee.Collection.Database): the
// CoreTracks, CoreAlbums and CoreArtists rows behind tracks, albums and artists.
using System;

using Hyena;
using Hyena.Data.Sqlite;

using Banshee.Database;
using Banshee.ServiceStack;

namespace Banshee.Collection.Database
{
	public class CacheableItem : Banshee.Collection.CacheableItem
	{
	}

	public class DatabaseArtistInfo : Banshee.Collection.CacheableItem
	{
		private static BansheeModelProvider<DatabaseArtistInfo> provider;

		public static BansheeModelProvider<DatabaseArtistInfo> Provider {
			get {
				if (provider == null || provider.Connection != ServiceManager.DbConnection)
					provider = new BansheeModelProvider<DatabaseArtistInfo> (ServiceManager.DbConnection, "CoreArtists", true);
				return provider;
			}
		}

		[DatabaseColumn ("ArtistID", Constraints = DatabaseColumnConstraints.PrimaryKey)]
		public int DbId { get; set; }

		[DatabaseColumn ("Name")]
		public string Name { get; set; }

		[DatabaseColumn ("NameLowered")]
		private string NameLowered {
			get { return Name == null ? null : Name.ToLower (); }
			set { }
		}

		[DatabaseColumn ("NameSort")]
		public string NameSort { get; set; }

		public static DatabaseArtistInfo FindOrCreate (string name, string name_sort)
		{
			name = name ?? "";
			DatabaseArtistInfo artist = Provider.FetchFirstMatching ("CoreArtists.Name = ?", name);
			if (artist == null) {
				artist = new DatabaseArtistInfo () { Name = name, NameSort = name_sort };
				artist.Save ();
			}
			return artist;
		}

		public void Save ()
		{
			Provider.Save (this);
		}
	}

	public class DatabaseAlbumInfo : AlbumInfo
	{
		private static BansheeModelProvider<DatabaseAlbumInfo> provider;

		public static BansheeModelProvider<DatabaseAlbumInfo> Provider {
			get {
				if (provider == null || provider.Connection != ServiceManager.DbConnection)
					provider = new BansheeModelProvider<DatabaseAlbumInfo> (ServiceManager.DbConnection, "CoreAlbums", true);
				return provider;
			}
		}

		[DatabaseColumn ("AlbumID", Constraints = DatabaseColumnConstraints.PrimaryKey)]
		public int DbId { get; set; }

		[DatabaseColumn ("ArtistID")]
		public int ArtistId { get; set; }

		[DatabaseColumn ("Title")]
		public override string Title { get; set; }

		[DatabaseColumn ("TitleLowered")]
		private string TitleLowered {
			get { return Title == null ? null : Title.ToLower (); }
			set { }
		}

		[DatabaseColumn ("TitleSort")]
		public string TitleSort { get; set; }

		[DatabaseColumn ("ArtistName")]
		public override string ArtistName { get; set; }

		[DatabaseColumn ("IsCompilation")]
		public bool IsCompilation { get; set; }

		[DatabaseColumn ("MusicBrainzID")]
		public string MusicBrainzId { get; set; }

		public static DatabaseAlbumInfo FindOrCreate (DatabaseArtistInfo artist, string title, string title_sort, bool is_compilation)
		{
			title = title ?? "";
			DatabaseAlbumInfo album = Provider.FetchFirstMatching ("CoreAlbums.Title = ? AND CoreAlbums.ArtistID = ?", title, artist.DbId);
			if (album == null) {
				album = new DatabaseAlbumInfo () {
					Title = title, TitleSort = title_sort, ArtistId = artist.DbId,
					ArtistName = artist.Name, IsCompilation = is_compilation };
				album.Save ();
			}
			return album;
		}

		public void Save ()
		{
			Provider.Save (this);
		}
	}

	public class DatabaseTrackInfo : TrackInfo
	{
		private static BansheeModelProvider<DatabaseTrackInfo> provider;

		public static BansheeModelProvider<DatabaseTrackInfo> Provider {
			get {
				if (provider == null || provider.Connection != ServiceManager.DbConnection)
					provider = new BansheeModelProvider<DatabaseTrackInfo> (ServiceManager.DbConnection, "CoreTracks", true);
				return provider;
			}
		}

		[DatabaseColumn ("TrackID", Constraints = DatabaseColumnConstraints.PrimaryKey)]
		public int TrackId { get; set; }

		[DatabaseColumn ("PrimarySourceID")]
		public int PrimarySourceId { get; set; }

		[DatabaseColumn ("ArtistID")]
		public int ArtistId { get; set; }

		[DatabaseColumn ("AlbumID")]
		public int AlbumId { get; set; }

		[VirtualDatabaseColumn ("Name", "CoreArtists", "ArtistID", "ArtistID")]
		public override string ArtistName { get; set; }

		[VirtualDatabaseColumn ("Title", "CoreAlbums", "AlbumID", "AlbumID")]
		public override string AlbumTitle { get; set; }

		[VirtualDatabaseColumn ("ArtistName", "CoreAlbums", "AlbumID", "AlbumID")]
		public override string AlbumArtist { get; set; }

		[DatabaseColumn ("Uri")]
		private string UriString {
			get { return Uri == null ? null : Uri.AbsoluteUri; }
			set { Uri = value == null ? null : new SafeUri (value); }
		}

		[DatabaseColumn ("Title")]
		public override string TrackTitle { get; set; }

		[DatabaseColumn ("TitleLowered")]
		private string TitleLowered {
			get { return TrackTitle == null ? null : TrackTitle.ToLower (); }
			set { }
		}

		[DatabaseColumn ("MimeType")]
		public string MimeType { get; set; }

		[DatabaseColumn ("FileSize")]
		public long FileSize { get; set; }

		[DatabaseColumn ("BitRate")]
		public int BitRate { get; set; }

		[DatabaseColumn ("Attributes")]
		private int Attributes {
			get { return (int) MediaAttributes; }
			set { MediaAttributes = (TrackMediaAttributes) value; }
		}

		[DatabaseColumn ("TrackNumber")]
		public override int TrackNumber { get; set; }

		[DatabaseColumn ("TrackCount")]
		public override int TrackCount { get; set; }

		[DatabaseColumn ("Disc")]
		public override int DiscNumber { get; set; }

		[DatabaseColumn ("DiscCount")]
		public override int DiscCount { get; set; }

		[DatabaseColumn ("Duration")]
		private long DurationMs {
			get { return (long) Duration.TotalMilliseconds; }
			set { Duration = TimeSpan.FromMilliseconds (value); }
		}

		[DatabaseColumn ("Year")]
		public override int Year { get; set; }

		[DatabaseColumn ("Genre")]
		public override string Genre { get; set; }

		[DatabaseColumn ("Composer")]
		public override string Composer { get; set; }

		[DatabaseColumn ("Conductor")]
		public override string Conductor { get; set; }

		[DatabaseColumn ("Comment")]
		public override string Comment { get; set; }

		[DatabaseColumn ("Rating")]
		public override int Rating { get; set; }

		[DatabaseColumn ("MusicBrainzID")]
		public string MusicBrainzId { get; set; }

		[DatabaseColumn ("DateAddedStamp")]
		private long DateAddedStamp { get; set; }

		// A stream from the network, such as a radio station, rather than a file.
		public override bool IsLive {
			get { return base.IsLive || (Uri != null && !Uri.IsFile); }
			set { base.IsLive = value; }
		}

		public DatabaseArtistInfo Artist {
			get { return ArtistId == 0 ? null : DatabaseArtistInfo.Provider.FetchSingle (ArtistId); }
			set {
				ArtistId = value == null ? 0 : value.DbId;
				ArtistName = value == null ? null : value.Name;
			}
		}

		public DatabaseAlbumInfo Album {
			get { return AlbumId == 0 ? null : DatabaseAlbumInfo.Provider.FetchSingle (AlbumId); }
			set {
				AlbumId = value == null ? 0 : value.DbId;
				AlbumTitle = value == null ? null : value.Title;
			}
		}

		public Banshee.Sources.PrimarySource PrimarySource {
			get {
				foreach (Banshee.Sources.PrimarySource source in ServiceManager.SourceManager.FindSources<Banshee.Sources.PrimarySource> ()) {
					if (source.DbId == PrimarySourceId)
						return source;
				}
				return null;
			}
			set { PrimarySourceId = value.DbId; }
		}

		// The library's track of that id, null when there is none.
		public static DatabaseTrackInfo FindByTrackId (int id)
		{
			return Provider.FetchSingle (id);
		}

		// The track's CoreTracks id for a path or URI, 0 when it isn't in the library.
		public static int GetTrackIdForUri (string uri)
		{
			if (String.IsNullOrEmpty (uri))
				return 0;
			SafeUri safe_uri = uri.Contains ("://") ? new SafeUri (uri) : new SafeUri (System.IO.Path.GetFullPath (uri));
			return ServiceManager.DbConnection.Query<int> ("SELECT TrackID FROM CoreTracks WHERE Uri = ? LIMIT 1", safe_uri.AbsoluteUri);
		}

		// Whether one of the primary sources holds a track of that URI.
		public static bool ContainsUri (SafeUri uri, int [] primary_sources)
		{
			object [] args = new object [primary_sources.Length + 1];
			args[0] = uri.AbsoluteUri;
			for (int i = 0; i < primary_sources.Length; i++)
				args[i + 1] = primary_sources[i];
			string places = String.Join (", ", Array.ConvertAll (primary_sources, id => "?"));
			return ServiceManager.DbConnection.Query<int> (String.Format (
				"SELECT COUNT(*) FROM CoreTracks WHERE Uri = ? AND PrimarySourceID IN ({0})", places), args) > 0;
		}

		// Whether a saved track tells its source that its tracks changed.
		public static bool NotifySaved = true;

		// Saves the row, creating its artist and album rows first.
		public override void Save ()
		{
			Save (true);
		}

		public void Save (bool notify, params object [] fields_changed)
		{
			if (ArtistId == 0)
				ArtistId = DatabaseArtistInfo.FindOrCreate (ArtistName, null).DbId;
			if (AlbumId == 0) {
				DatabaseArtistInfo album_artist = String.IsNullOrEmpty (AlbumArtist) ? Artist : DatabaseArtistInfo.FindOrCreate (AlbumArtist, null);
				AlbumId = DatabaseAlbumInfo.FindOrCreate (album_artist, AlbumTitle, null, false).DbId;
			}
			if (DateAddedStamp == 0)
				DateAddedStamp = (long) (DateTime.UtcNow - new DateTime (1970, 1, 1)).TotalSeconds;
			Provider.Save (this);
			if (notify && NotifySaved && PrimarySource != null)
				PrimarySource.NotifyTrackUpdated (this);
		}

		public override bool Equals (object o)
		{
			DatabaseTrackInfo other = o as DatabaseTrackInfo;
			return other != null && other.TrackId == TrackId && TrackId != 0;
		}

		public override int GetHashCode ()
		{
			return TrackId;
		}
	}
}
