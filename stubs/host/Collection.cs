// Stand-in for the host framework's track model (Banshee.Collection): tracks, albums, artists,
// their attributes, and the list models that sources show.
using System;
using System.Collections.Generic;

using Hyena;
using Hyena.Data;

namespace Banshee.Collection
{
	[Flags]
	public enum TrackMediaAttributes
	{
		None = 0,
		AudioStream = 1 << 0,
		VideoStream = 1 << 1,
		Music = 1 << 3,
		ExternalResource = 1 << 9,
		CanSaveToDatabase = 1 << 10,
		Default = AudioStream | Music
	}

	public delegate void PlaybackFinishedHandler (TrackInfo track, double percentCompleted);

	public class CacheableItem : ICacheableItem
	{
		public object CacheEntryId { get; set; }
		public long CacheModelId { get; set; }
	}

	public class TrackInfo : CacheableItem
	{
		public static event PlaybackFinishedHandler PlaybackFinished;

		public TrackInfo ()
		{
			MediaAttributes = TrackMediaAttributes.Default;
		}

		public virtual SafeUri Uri { get; set; }
		public virtual string TrackTitle { get; set; }
		public virtual string ArtistName { get; set; }
		public virtual string AlbumTitle { get; set; }
		public virtual string AlbumArtist { get; set; }
		public virtual string Genre { get; set; }
		public virtual int Year { get; set; }
		public virtual TimeSpan Duration { get; set; }
		public virtual int TrackNumber { get; set; }
		public virtual int TrackCount { get; set; }
		public virtual int DiscNumber { get; set; }
		public virtual int DiscCount { get; set; }
		public virtual int Rating { get; set; }
		public virtual string Comment { get; set; }
		public virtual string Composer { get; set; }
		public virtual string Conductor { get; set; }
		public virtual DateTime ReleaseDate { get; set; }
		public virtual TrackMediaAttributes MediaAttributes { get; set; }
		public virtual bool IsLive { get; set; }

		// The cover's id: artist and album, as the cover art cache names its files.
		public virtual string ArtworkId {
			get { return Banshee.Base.CoverArtSpec.CreateArtistAlbumId (AlbumArtist ?? ArtistName, AlbumTitle); }
		}

		public string DisplayTrackTitle {
			get { return String.IsNullOrEmpty (TrackTitle) ? (Uri == null ? "" : System.IO.Path.GetFileNameWithoutExtension (Uri.LocalPath)) : TrackTitle; }
		}

		public string DisplayArtistName {
			get { return String.IsNullOrEmpty (ArtistName) ? "Unknown Artist" : ArtistName; }
		}

		public string DisplayAlbumTitle {
			get { return String.IsNullOrEmpty (AlbumTitle) ? "Unknown Album" : AlbumTitle; }
		}

		// A plain track is kept nowhere; a library track saves its row.
		public virtual void Save ()
		{
		}

		// Whether both are the same track: the same object or the same file.
		public bool TrackEqual (TrackInfo track)
		{
			return track != null && (track == this || (Uri != null && track.Uri != null && Uri.AbsoluteUri == track.Uri.AbsoluteUri));
		}

		// Copies the values a track editor shows from one track to another.
		public static void ExportableMerge (TrackInfo source, TrackInfo dest)
		{
			dest.Uri = source.Uri;
			dest.TrackTitle = source.TrackTitle;
			dest.ArtistName = source.ArtistName;
			dest.AlbumTitle = source.AlbumTitle;
			dest.AlbumArtist = source.AlbumArtist;
			dest.Genre = source.Genre;
			dest.Year = source.Year;
			dest.TrackNumber = source.TrackNumber;
			dest.TrackCount = source.TrackCount;
			dest.DiscNumber = source.DiscNumber;
			dest.DiscCount = source.DiscCount;
			dest.Rating = source.Rating;
			dest.Comment = source.Comment;
			dest.Composer = source.Composer;
			dest.Conductor = source.Conductor;
		}

		public static void OnPlaybackFinished (TrackInfo track, double percent_completed)
		{
			PlaybackFinishedHandler handler = PlaybackFinished;
			if (handler != null)
				handler (track, percent_completed);
		}

		public override string ToString ()
		{
			return String.Format ("{0} - {1} ({2})", DisplayArtistName, DisplayTrackTitle, Uri);
		}
	}

	public class UnknownTrackInfo : TrackInfo
	{
		public UnknownTrackInfo (SafeUri uri)
		{
			Uri = uri;
		}
	}

	public class AlbumInfo : CacheableItem
	{
		public virtual string Title { get; set; }
		public virtual string ArtistName { get; set; }

		public virtual string ArtworkId {
			get { return Banshee.Base.CoverArtSpec.CreateArtistAlbumId (ArtistName, Title); }
		}
	}

	public class TrackEventArgs : EventArgs
	{
	}

	// The tracks a source shows: a list, filled by a loader when the model reloads.
	public class TrackListModel
	{
		private List<TrackInfo> tracks = new List<TrackInfo> ();
		private Func<IEnumerable<TrackInfo>> loader;
		private Hyena.Collections.Selection selection = new Hyena.Collections.Selection ();
		private Random random = new Random ();

		public event EventHandler Reloaded;

		public TrackListModel ()
		{
		}

		public TrackListModel (Func<IEnumerable<TrackInfo>> loader)
		{
			this.loader = loader;
			Reload ();
		}

		public virtual int Count {
			get { lock (tracks) { return tracks.Count; } }
		}

		public virtual TrackInfo this[int index] {
			get { lock (tracks) { return index >= 0 && index < tracks.Count ? tracks[index] : null; } }
		}

		public object GetItem (int index)
		{
			return this[index];
		}

		public Hyena.Collections.Selection Selection {
			get { return selection; }
		}

		public IEnumerable<TrackInfo> SelectedItems {
			get {
				foreach (int index in selection)
					yield return this[index];
			}
		}

		public virtual int IndexOf (TrackInfo track)
		{
			lock (tracks) {
				return tracks.IndexOf (track);
			}
		}

		public virtual TrackInfo GetRandom (DateTime since)
		{
			int count = Count;
			return count == 0 ? null : this[random.Next (count)];
		}

		public void Add (TrackInfo track)
		{
			lock (tracks) {
				tracks.Add (track);
			}
		}

		public virtual void Clear ()
		{
			lock (tracks) {
				tracks.Clear ();
			}
		}

		public virtual void Reload ()
		{
			if (loader != null) {
				List<TrackInfo> loaded = new List<TrackInfo> (loader ());
				lock (tracks) {
					tracks = loaded;
				}
			}
			OnReloaded ();
		}

		protected void OnReloaded ()
		{
			EventHandler handler = Reloaded;
			if (handler != null)
				handler (this, EventArgs.Empty);
		}
	}

	/// <summary>
	/// Empty in this stub, unlike the host's album list model, which holds and lists albums.
	/// </summary>
	public class AlbumListModel
	{
	}

	/// <summary>
	/// Empty in this stub, unlike the host's artist list model, which holds and lists artists.
	/// </summary>
	public class ArtistListModel
	{
	}
}
