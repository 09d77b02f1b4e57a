// Stand-in for the host framework's sources (Banshee.Sources, Banshee.Library, Banshee.Playlist,
// Banshee.SmartPlaylist, Banshee.PlayQueue, Banshee.NowPlaying): the music and video libraries
// with their playlists, the play queue, now playing and the device list.
using System;
using System.Collections.Generic;
using System.IO;

using Hyena;
using Hyena.Data.Sqlite;

using Banshee.Collection;
using Banshee.Collection.Database;
using Banshee.Configuration;
using Banshee.ServiceStack;
using Banshee.Sources;

namespace Banshee.Sources
{
	public interface ITrackModelSource
	{
		TrackListModel TrackModel { get; }
	}

	public interface IUnmapableSource
	{
		bool Unmap ();
		bool CanUnmap { get; }
		bool ConfirmBeforeUnmap { get; }
	}

	// Named values that a source keeps for the interface (icon, views, labels).
	public class SourcePropertyStore
	{
		private Dictionary<string, object> values = new Dictionary<string, object> ();

		public void Set<T> (string name, T value)
		{
			lock (values) {
				values[name] = value;
			}
		}

		public T Get<T> (string name)
		{
			lock (values) {
				object value;
				return values.TryGetValue (name, out value) && value is T ? (T) value : default (T);
			}
		}

		public Type GetType (string name)
		{
			lock (values) {
				object value;
				return values.TryGetValue (name, out value) && value != null ? value.GetType () : null;
			}
		}

		public void SetString (string name, string value)
		{
			Set<string> (name, value);
		}

		public string GetString (string name)
		{
			return Get<string> (name);
		}

		public void SetStringList (string name, params string [] value)
		{
			Set<string []> (name, value);
		}
	}

	public class MessageAction
	{
		public MessageAction (string label, EventHandler activated)
		{
			Label = label;
			Activated = activated;
		}

		public string Label { get; private set; }
		public EventHandler Activated { get; private set; }
	}

	// A message that a source shows above its contents.
	public class SourceMessage
	{
		private List<MessageAction> actions = new List<MessageAction> ();
		private int frozen;

		public event EventHandler Updated;

		/// <summary>
		/// The source argument is ignored in this stub. Banshee's SourceMessage keeps the source it
		/// belongs to.
		/// </summary>
		public SourceMessage (Source source)
		{
		}

		public string Text { get; set; }
		public bool IsSpinning { get; set; }
		public bool CanClose { get; set; }
		public bool IsHidden { get; set; }

		public IList<MessageAction> Actions {
			get { return actions.AsReadOnly (); }
		}

		/// <summary>
		/// The icon name is dropped in this stub, and the call only raises Updated. Banshee's
		/// SourceMessage stores the icon names for the message to display.
		/// </summary>
		public void SetIconName (string name)
		{
			Notify ();
		}

		public void AddAction (MessageAction action)
		{
			actions.Add (action);
			Notify ();
		}

		public void FreezeNotify ()
		{
			frozen++;
		}

		public void ThawNotify ()
		{
			if (frozen > 0)
				frozen--;
			Notify ();
		}

		private void Notify ()
		{
			EventHandler handler = Updated;
			if (frozen == 0 && handler != null)
				handler (this, EventArgs.Empty);
		}
	}

	public delegate void SourceEventHandler (SourceEventArgs args);
	public delegate void SourceAddedHandler (SourceAddedArgs args);
	public delegate void TrackEventHandler (Source sender, TrackEventArgs args);

	public class SourceEventArgs : EventArgs
	{
		public SourceEventArgs (Source source)
		{
			Source = source;
		}

		public Source Source { get; private set; }
	}

	public class SourceAddedArgs : SourceEventArgs
	{
		public SourceAddedArgs (Source source) : base (source)
		{
		}
	}

	public partial class Source
	{
		private List<Source> children = new List<Source> ();
		private List<SourceMessage> messages = new List<SourceMessage> ();
		private TrackListModel track_model = new TrackListModel ();
		private SourcePropertyStore properties = new SourcePropertyStore ();
		private string type_unique_id;

		public event EventHandler Updated;
		public event SourceEventHandler ChildSourceAdded;
		public event SourceEventHandler ChildSourceRemoved;
		public event EventHandler MessageNotify;

		public Source (string generic_name, string name, int order) : this (generic_name, name, order, null)
		{
		}

		public Source (string generic_name, string name, int order, string type_unique_id)
		{
			Name = name;
			Order = order;
			this.type_unique_id = type_unique_id ?? name;
		}

		public string Name { get; set; }
		public int Order { get; set; }
		public Source Parent { get; private set; }

		public SourcePropertyStore Properties {
			get { return properties; }
		}

		public string TypeName {
			get { return GetType ().Name; }
		}

		public virtual string UniqueId {
			get { return TypeName + "-" + type_unique_id; }
		}

		public virtual string PreferencesPageId {
			get { return null; }
		}

		public IList<Source> Children {
			get { lock (children) { return new List<Source> (children).AsReadOnly (); } }
		}

		// A property of this source, else, when inherited, of the nearest parent that has it.
		public T GetProperty<T> (string name, bool inherited)
		{
			for (Source source = this; source != null; source = inherited ? source.Parent : null) {
				if (source.Properties.GetType (name) != null)
					return source.Properties.Get<T> (name);
			}
			return default (T);
		}

		public T GetInheritedProperty<T> (string name)
		{
			return Parent == null ? default (T) : Parent.GetProperty<T> (name, true);
		}

		public virtual TrackListModel TrackModel {
			get { return track_model; }
		}

		public virtual int Count {
			get { return TrackModel.Count; }
		}

		public virtual bool HasEditableTrackProperties {
			get { return true; }
		}

		public virtual bool HasViewableTrackProperties {
			get { return true; }
		}

		public IList<SourceMessage> Messages {
			get { lock (messages) { return new List<SourceMessage> (messages).AsReadOnly (); } }
		}

		public virtual void AddChildSource (Source child)
		{
			lock (children) {
				if (children.Contains (child))
					return;
				child.Parent = this;
				children.Add (child);
			}
			SourceEventHandler handler = ChildSourceAdded;
			if (handler != null)
				handler (new SourceEventArgs (child));
		}

		public virtual void RemoveChildSource (Source child)
		{
			lock (children) {
				if (!children.Remove (child))
					return;
			}
			SourceEventHandler handler = ChildSourceRemoved;
			if (handler != null)
				handler (new SourceEventArgs (child));
		}

		public virtual void Reload ()
		{
			TrackModel.Reload ();
			OnUpdated ();
		}

		public virtual void DoubleClick ()
		{
		}

		public virtual void Activate ()
		{
		}

		public void PushMessage (SourceMessage message)
		{
			lock (messages) {
				messages.Insert (0, message);
			}
			message.Updated += OnMessageUpdated;
			OnMessageNotify ();
		}

		public void RemoveMessage (SourceMessage message)
		{
			lock (messages) {
				messages.Remove (message);
			}
			OnMessageNotify ();
		}

		public void ClearMessages ()
		{
			lock (messages) {
				messages.Clear ();
			}
			OnMessageNotify ();
		}

		protected SourceMessage status_message;

		// One status message per source, shown until HideStatus; each status comes without the
		// last one's actions.
		protected void SetStatus (string message, bool error)
		{
			if (status_message != null)
				RemoveMessage (status_message);
			status_message = new SourceMessage (this);
			PushMessage (status_message);
			status_message.FreezeNotify ();
			status_message.Text = message;
			status_message.SetIconName (error ? "dialog-error" : null);
			status_message.IsHidden = false;
			status_message.ThawNotify ();
		}

		protected void HideStatus ()
		{
			if (status_message != null) {
				RemoveMessage (status_message);
				status_message = null;
			}
		}

		private void OnMessageUpdated (object o, EventArgs args)
		{
			OnMessageNotify ();
		}

		private void OnMessageNotify ()
		{
			EventHandler handler = MessageNotify;
			if (handler != null)
				handler (this, EventArgs.Empty);
		}

		public void OnUpdated ()
		{
			EventHandler handler = Updated;
			if (handler != null)
				handler (this, EventArgs.Empty);
		}

		public override string ToString ()
		{
			return Name;
		}
	}

	// A source that owns tracks in CoreTracks, identified by its CorePrimarySources row.
	public class PrimarySource : Source, ITrackModelSource
	{
		private int dbid;
		private TrackListModel track_model;

		public event TrackEventHandler TracksAdded;
		public event TrackEventHandler TracksDeleted;

		public PrimarySource (string generic_name, string name, string string_id, int order) : base (generic_name, name, order, string_id)
		{
			StringId = string_id;
			HyenaSqliteConnection db = ServiceManager.DbConnection;
			dbid = db.Query<int> ("SELECT PrimarySourceID FROM CorePrimarySources WHERE StringID = ?", string_id);
			if (dbid == 0)
				dbid = db.Execute ("INSERT INTO CorePrimarySources (StringID) VALUES (?)", string_id);
			track_model = new DatabaseTrackListModel (LoadTracks);
		}

		public string StringId { get; private set; }

		public int DbId {
			get { return dbid; }
		}

		// The primary source of that CorePrimarySources id, null when none is loaded.
		public static PrimarySource GetById (int id)
		{
			foreach (PrimarySource source in ServiceManager.SourceManager.FindSources<PrimarySource> ()) {
				if (source.DbId == id)
					return source;
			}
			return null;
		}

		public override string UniqueId {
			get { return StringId; }
		}

		public override TrackListModel TrackModel {
			get { return track_model; }
		}

		private IEnumerable<TrackInfo> LoadTracks ()
		{
			foreach (DatabaseTrackInfo track in DatabaseTrackInfo.Provider.FetchAllMatching ("CoreTracks.PrimarySourceID = ? ORDER BY CoreTracks.TrackID", dbid))
				yield return track;
		}

		public void NotifyTracksAdded ()
		{
			Reload ();
			RaiseTrackEvent (TracksAdded);
		}

		public void NotifyTracksChanged ()
		{
			Reload ();
		}

		public void NotifyTrackUpdated (DatabaseTrackInfo track)
		{
			NotifyTracksChanged ();
		}

		private void RaiseTrackEvent (TrackEventHandler handler)
		{
			if (handler != null)
				handler (this, new TrackEventArgs ());
		}
	}

	public class SourceManager : IService, IDisposable
	{
		private List<Source> sources = new List<Source> ();
		private Source active_source;

		public event SourceAddedHandler SourceAdded;
		public event SourceEventHandler SourceRemoved;
		public event SourceEventHandler ActiveSourceChanged;

		// The framework's own sources, added once the database is there.
		internal void AddDefaultSources ()
		{
			MusicLibrary = new Banshee.Library.MusicLibrarySource ();
			VideoLibrary = new Banshee.Library.VideoLibrarySource ();
			DeviceList = new Source ("Devices", "Devices", 400, "DeviceList");
			AddSource (MusicLibrary);
			AddSource (VideoLibrary);
			AddSource (new Banshee.PlayQueue.PlayQueueSource ());
			AddSource (new Banshee.NowPlaying.NowPlayingSource ());
			AddSource (new Banshee.InternetRadio.InternetRadioSource ());
			AddSource (DeviceList);
			Banshee.Playlist.PlaylistSource.LoadAll (MusicLibrary);
			Banshee.Playlist.PlaylistSource.LoadAll (VideoLibrary);
			Banshee.SmartPlaylist.SmartPlaylistSource.LoadAll (MusicLibrary);
			SetActiveSource (MusicLibrary);
		}

		public Banshee.Library.MusicLibrarySource MusicLibrary { get; private set; }
		public Banshee.Library.VideoLibrarySource VideoLibrary { get; private set; }
		public Source DeviceList { get; private set; }

		public ICollection<Source> Sources {
			get { lock (sources) { return new List<Source> (sources); } }
		}

		public Source ActiveSource {
			get { return active_source; }
		}

		public void AddSource (Source source)
		{
			lock (sources) {
				if (sources.Contains (source))
					return;
				sources.Add (source);
				sources.Sort (delegate (Source a, Source b) { return a.Order.CompareTo (b.Order); });
			}
			source.ChildSourceAdded += OnChildSourceAdded;
			source.ChildSourceRemoved += OnChildSourceRemoved;
			SourceAddedHandler handler = SourceAdded;
			if (handler != null)
				handler (new SourceAddedArgs (source));
		}

		// A source's children come and go as sources too; a removed active one hands over to the
		// music library.
		private void OnChildSourceAdded (SourceEventArgs args)
		{
			SourceAddedHandler handler = SourceAdded;
			if (handler != null)
				handler (new SourceAddedArgs (args.Source));
		}

		private void OnChildSourceRemoved (SourceEventArgs args)
		{
			if (active_source == args.Source)
				SetActiveSource (MusicLibrary);
			SourceEventHandler handler = SourceRemoved;
			if (handler != null)
				handler (new SourceEventArgs (args.Source));
		}

		public void RemoveSource (Source source)
		{
			lock (sources) {
				if (!sources.Remove (source))
					return;
			}
			source.ChildSourceAdded -= OnChildSourceAdded;
			source.ChildSourceRemoved -= OnChildSourceRemoved;
			if (active_source == source)
				SetActiveSource (MusicLibrary);
			SourceEventHandler handler = SourceRemoved;
			if (handler != null)
				handler (new SourceEventArgs (source));
		}

		// Off the main thread, the change waits its turn on the main loop.
		public void SetActiveSource (Source source)
		{
			if (!ThreadAssist.InMainThread) {
				ThreadAssist.ProxyToMain (delegate { SetActiveSource (source); });
				return;
			}
			if (source == active_source)
				return;
			active_source = source;
			if (source != null)
				source.Activate ();
			SourceEventHandler handler = ActiveSourceChanged;
			if (handler != null)
				handler (new SourceEventArgs (source));
		}

		// The sources of a type, with their children.
		public IEnumerable<T> FindSources<T> () where T : Source
		{
			foreach (Source source in Sources) {
				if (source is T)
					yield return (T) source;
				foreach (Source child in source.Children) {
					if (child is T)
						yield return (T) child;
				}
			}
		}

		public void Dispose ()
		{
			lock (sources) {
				sources.Clear ();
			}
		}

		string IService.ServiceName {
			get { return "SourceManager"; }
		}
	}
}

namespace Banshee.Library
{
	public abstract class LibrarySource : PrimarySource
	{
		private string default_folder;

		protected LibrarySource (string name, string string_id, string default_folder, int order) : base (name, name, string_id, order)
		{
			this.default_folder = default_folder;
		}

		// The library's folder: the setting library/<id>_folder, else the user's own folder.
		public string BaseDirectory {
			get {
				string folder = ConfigurationClient.Get<string> ("library", StringId + "_folder", null);
				return String.IsNullOrEmpty (folder)
					? Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.Personal), default_folder)
					: folder;
			}
		}

		// The condition on CoreTracks that picks this library's tracks.
		public string AttributesCondition {
			get { return String.Format ("CoreTracks.PrimarySourceID = {0}", DbId); }
		}

		public string BaseDirectoryWithSeparator {
			get { return BaseDirectory.TrimEnd (Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; }
		}
	}

	public class MusicLibrarySource : LibrarySource
	{
		public MusicLibrarySource () : base ("Music", "MusicLibrarySource-Library", "Music", 30)
		{
		}
	}

	public class VideoLibrarySource : LibrarySource
	{
		public VideoLibrarySource () : base ("Videos", "VideoLibrarySource-VideoLibrary", "Videos", 40)
		{
		}
	}
}

namespace Banshee.Playlist
{
	// A list of tracks kept in a table of entries, in its view order.
	public abstract class AbstractPlaylistSource : Source, ITrackModelSource
	{
		private TrackListModel track_model;

		protected AbstractPlaylistSource (string generic_name, string name, PrimarySource parent, int order) : base (generic_name, name, order)
		{
			PrimarySource = parent;
			track_model = new TrackListModel (LoadTracks);
		}

		public int? DbId { get; protected set; }
		public PrimarySource PrimarySource { get; private set; }

		public override TrackListModel TrackModel {
			get { return track_model; }
		}

		public override string UniqueId {
			get { return TypeName + "-" + DbId; }
		}

		protected abstract IEnumerable<TrackInfo> LoadTracks ();

		// The playlists that SQL (id, name) lists for a library, made by CREATE, as the library's children.
		protected static void LoadAll (PrimarySource library, string sql, Func<string, AbstractPlaylistSource> create)
		{
			using (System.Data.IDataReader reader = ServiceManager.DbConnection.Query (sql, library.DbId)) {
				while (reader.Read ()) {
					AbstractPlaylistSource playlist = create (reader.GetString (1));
					playlist.DbId = reader.GetInt32 (0);
					playlist.Reload ();
					library.AddChildSource (playlist);
				}
			}
		}

		public void UpdateCounts ()
		{
			Reload ();
		}
	}

	public class PlaylistSource : AbstractPlaylistSource
	{
		public PlaylistSource (string name, PrimarySource parent) : base ("Playlist", name, parent, 500)
		{
		}

		// The playlists of a library, from CorePlaylists, as the library's children.
		internal static void LoadAll (PrimarySource library)
		{
			LoadAll (library, "SELECT PlaylistID, Name FROM CorePlaylists WHERE PrimarySourceID = ? AND Special = 0 ORDER BY PlaylistID",
				name => new PlaylistSource (name, library));
		}

		// Creates the CorePlaylists row of a new playlist, or renames an existing one.
		public virtual void Save ()
		{
			if (DbId == null) {
				DbId = ServiceManager.DbConnection.Execute (
					"INSERT INTO CorePlaylists (PrimarySourceID, Name, Special) VALUES (?, ?, ?)",
					PrimarySource == null ? 0 : PrimarySource.DbId, Name, this is Banshee.PlayQueue.PlayQueueSource ? 1 : 0);
			} else {
				ServiceManager.DbConnection.Execute ("UPDATE CorePlaylists SET Name = ? WHERE PlaylistID = ?", Name, DbId.Value);
			}
		}

		protected override IEnumerable<TrackInfo> LoadTracks ()
		{
			if (DbId == null)
				yield break;
			foreach (DatabaseTrackInfo track in DatabaseTrackInfo.Provider.FetchAllMatching (
				"CoreTracks.TrackID IN (SELECT TrackID FROM CorePlaylistEntries WHERE PlaylistID = ?) ORDER BY (SELECT MIN(ViewOrder) FROM CorePlaylistEntries WHERE PlaylistID = ? AND CorePlaylistEntries.TrackID = CoreTracks.TrackID)", DbId.Value, DbId.Value))
				yield return track;
		}
	}
}

namespace Banshee.SmartPlaylist
{
	// A playlist whose tracks are the CoreSmartPlaylistEntries of its CoreSmartPlaylists row.
	public class SmartPlaylistSource : Banshee.Playlist.AbstractPlaylistSource
	{
		public SmartPlaylistSource (string name, PrimarySource parent) : base ("Smart Playlist", name, parent, 600)
		{
		}

		internal static void LoadAll (PrimarySource library)
		{
			LoadAll (library, "SELECT SmartPlaylistID, Name FROM CoreSmartPlaylists WHERE PrimarySourceID = ? ORDER BY SmartPlaylistID",
				name => new SmartPlaylistSource (name, library));
		}

		protected override IEnumerable<TrackInfo> LoadTracks ()
		{
			if (DbId == null)
				yield break;
			foreach (DatabaseTrackInfo track in DatabaseTrackInfo.Provider.FetchAllMatching (
				"CoreTracks.TrackID IN (SELECT TrackID FROM CoreSmartPlaylistEntries WHERE SmartPlaylistID = ?) ORDER BY CoreTracks.TrackID", DbId.Value))
				yield return track;
		}
	}
}

namespace Banshee.PlayQueue
{
	// The play queue: a special playlist of its own, shown at the top.
	public class PlayQueueSource : Banshee.Playlist.PlaylistSource
	{
		public PlayQueueSource () : base ("Play Queue", null)
		{
			Order = 20;
			DbId = ServiceManager.DbConnection.Query<int> ("SELECT PlaylistID FROM CorePlaylists WHERE Special = 1 AND Name = ?", "Play Queue");
			if (DbId == 0) {
				DbId = null;
				Save ();
			}
			Reload ();
		}

		public void EnqueueTrack (TrackInfo track, bool prepend)
		{
			DatabaseTrackInfo db_track = track as DatabaseTrackInfo;
			if (db_track == null)
				return;
			HyenaSqliteConnection db = ServiceManager.DbConnection;
			int order = prepend
				? db.Query<int> ("SELECT IFNULL(MIN(ViewOrder), 0) - 1 FROM CorePlaylistEntries WHERE PlaylistID = ?", DbId.Value)
				: db.Query<int> ("SELECT IFNULL(MAX(ViewOrder), -1) + 1 FROM CorePlaylistEntries WHERE PlaylistID = ?", DbId.Value);
			db.Execute ("INSERT INTO CorePlaylistEntries (PlaylistID, TrackID, ViewOrder) VALUES (?, ?, ?)", DbId.Value, db_track.TrackId, order);
			Reload ();
		}

		public void Clear ()
		{
			ServiceManager.DbConnection.Execute ("DELETE FROM CorePlaylistEntries WHERE PlaylistID = ?", DbId.Value);
			Reload ();
		}
	}
}

namespace Banshee.NowPlaying
{
	public class NowPlayingSource : Source
	{
		public NowPlayingSource () : base ("Now Playing", "Now Playing", 10)
		{
		}
	}
}

namespace Banshee.InternetRadio
{
	// The internet radio stations: tracks of their own primary source, each a live stream.
	public class InternetRadioSource : PrimarySource
	{
		public InternetRadioSource () : base ("Radio", "Radio", "InternetRadioSource-internet-radio", 52)
		{
		}
	}
}
