using System;
using System.Collections.Generic;

using Gtk;
using Mono.Unix;

using Hyena;

using Banshee.Brarodex;
using Banshee.Collection;
using Banshee.Collection.Database;
using Banshee.Gui;
using Banshee.Gui.Widgets;
using Banshee.MediaEngine;
using Banshee.ServiceStack;
using Banshee.Sources;

namespace Brarodex
{
	// The main window: the program's sources with the ad banner under them, the active source's
	// contents with the details of the selected or playing video under them, the track that plays
	// with the player's state, and the status of the database's scans at the bottom. Its compact
	// mode keeps only the player's line.
	public class PlayerInterface : IService, IDisposable
	{
		private Window window;
		private HPaned browser;
		private ListStore source_store = new ListStore (typeof (string), typeof (Source));
		private ListStore track_store = new ListStore (typeof (string), typeof (string), typeof (string), typeof (TrackInfo));
		private TreeView source_view;
		private TreeView track_view;
		private Label now_playing = new Label ();
		private MiniButton mini_button;
		private VideoTrackViewer video_viewer;
		private DatabaseStatusWidget database_status;
		private DallaRixDisplay banner;
		private Source shown_source;
		private bool mini_mode;

		public PlayerInterface ()
		{
			window = new Window (Catalog.GetString ("Brarodex"));
			window.SetDefaultSize (1200, 780);
			window.DeleteEvent += OnWindowDeleteEvent;

			source_view = new TreeView (source_store);
			source_view.HeadersVisible = false;
			source_view.AppendColumn (Catalog.GetString ("Sources"), new CellRendererText (), "text", 0);
			source_view.Selection.Changed += OnSourceSelectionChanged;

			track_view = new TreeView (track_store);
			track_view.AppendColumn (Catalog.GetString ("Title"), new CellRendererText (), "text", 0);
			track_view.AppendColumn (Catalog.GetString ("Artist"), new CellRendererText (), "text", 1);
			track_view.AppendColumn (Catalog.GetString ("Album"), new CellRendererText (), "text", 2);
			track_view.RowActivated += OnTrackActivated;
			track_view.Selection.Changed += OnTrackSelectionChanged;

			banner = new DallaRixDisplay ();
			VBox source_box = new VBox (false, 6);
			source_box.PackStart (Scrolled (source_view), true, true, 0);
			source_box.PackStart (banner, false, false, 0);

			video_viewer = new VideoTrackViewer ();
			VPaned contents = new VPaned ();
			contents.Position = 200;
			contents.Pack1 (Scrolled (track_view), true, false);
			contents.Pack2 (video_viewer, true, false);

			browser = new HPaned ();
			browser.Position = 300;
			browser.Pack1 (source_box, false, false);
			browser.Pack2 (contents, true, false);

			mini_button = new MiniButton ();
			mini_button.Clicked += delegate { SetMiniMode (!mini_mode); };
			now_playing.Xalign = 0;
			HBox player_box = new HBox (false, 6);
			player_box.PackStart (mini_button, false, false, 0);
			player_box.PackStart (now_playing, true, true, 0);

			InterfaceActionService actions = ServiceManager.Get<InterfaceActionService> ();
			window.AddAccelGroup (actions.UIManager.AccelGroup);
			player_box.PackEnd (actions.UIManager.GetWidget ("/HeaderToolbar"), false, false, 0);

			VBox box = new VBox (false, 6);
			box.PackStart (actions.UIManager.GetWidget ("/MainMenu"), false, false, 0);
			box.PackStart (player_box, false, false, 0);
			box.PackStart (browser, true, true, 0);
			database_status = new DatabaseStatusWidget ();
			box.PackStart (database_status, false, false, 0);
			window.Add (box);

			SourceManager sources = ServiceManager.SourceManager;
			sources.SourceAdded += delegate { ThreadAssist.ProxyToMain (RefreshSources); };
			sources.SourceRemoved += delegate { ThreadAssist.ProxyToMain (RefreshSources); };
			sources.ActiveSourceChanged += delegate { ThreadAssist.ProxyToMain (ShowActiveSource); };
			ServiceManager.PlayerEngine.ConnectEvent (OnPlayerEvent,
				PlayerEvent.StateChange | PlayerEvent.Iterate | PlayerEvent.EndOfStream);
			ServiceManager.StartupFinished += OnStartupFinished;

			RefreshSources ();
			ShowActiveSource ();
			UpdateNowPlaying ();
			ServiceManager.Get<GtkElementsService> ().PrimaryWindow = window;
			window.ShowAll ();
			video_viewer.Hide ();
			Log.InformationFormat ("Main window shown with the sources: {0}", SourceNames ());
		}

		// The Brarodex extension's scanner monitor exists once the services have started.
		private void OnStartupFinished (object o, EventArgs args)
		{
			ServiceManager.StartupFinished -= OnStartupFinished;
			if (BrarodexService.scanner_monitor == null)
				return;
			BrarodexService.scanner_monitor.StatusChanged += delegate {
				ThreadAssist.ProxyToMain (UpdateDatabaseStatus);
			};
			ThreadAssist.ProxyToMain (UpdateDatabaseStatus);
		}

		private void UpdateDatabaseStatus ()
		{
			database_status.Text = BrarodexService.scanner_monitor.Status;
		}

		private static ScrolledWindow Scrolled (Widget child)
		{
			ScrolledWindow scrolled = new ScrolledWindow ();
			scrolled.ShadowType = ShadowType.In;
			scrolled.Add (child);
			return scrolled;
		}

		public Window Window {
			get { return window; }
		}

		public bool MiniMode {
			get { return mini_mode; }
		}

		// The compact mode when the command line named files.
		public void SetMiniModeIfCommandline ()
		{
			if (ApplicationContext.CommandLine.Files.Count > 0)
				ThreadAssist.ProxyToMain (delegate { SetMiniMode (true); });
		}

		public void SetMiniMode (bool mini)
		{
			if (mini == mini_mode)
				return;
			mini_mode = mini;
			if (mini) {
				browser.Hide ();
				window.Resize (400, 1);
			} else {
				browser.Show ();
				window.Resize (1200, 780);
			}
			Log.InformationFormat ("Main window in {0} mode", mini ? "compact" : "full");
		}

		private void OnWindowDeleteEvent (object o, DeleteEventArgs args)
		{
			args.RetVal = true;
			CloseHandler close = Banshee.ServiceStack.Application.CloseHandler;
			if (close == null || close ())
				Banshee.ServiceStack.Application.Shutdown ();
		}

		private string SourceNames ()
		{
			List<string> names = new List<string> ();
			foreach (Source source in ServiceManager.SourceManager.Sources)
				names.Add (source.Name);
			return String.Join (", ", names.ToArray ());
		}

		private void RefreshSources ()
		{
			source_store.Clear ();
			foreach (Source source in ServiceManager.SourceManager.Sources) {
				source_store.AppendValues (source.Name, source);
				foreach (Source child in source.Children)
					source_store.AppendValues ("    " + child.Name, child);
			}
			SelectActiveSource ();
		}

		private void SelectActiveSource ()
		{
			TreeIter iter;
			if (!source_store.GetIterFirst (out iter))
				return;
			do {
				if (source_store.GetValue (iter, 1) == ServiceManager.SourceManager.ActiveSource) {
					source_view.Selection.SelectIter (iter);
					return;
				}
			} while (source_store.IterNext (ref iter));
		}

		private void OnSourceSelectionChanged (object o, EventArgs args)
		{
			TreeIter iter;
			if (source_view.Selection.GetSelected (out iter))
				ServiceManager.SourceManager.SetActiveSource ((Source) source_store.GetValue (iter, 1));
		}

		private void ShowActiveSource ()
		{
			Source source = ServiceManager.SourceManager.ActiveSource;
			if (shown_source != source) {
				if (shown_source != null)
					shown_source.Updated -= OnShownSourceUpdated;
				shown_source = source;
				if (source != null)
					source.Updated += OnShownSourceUpdated;
				SelectActiveSource ();
			}
			RefreshTracks ();
			if (source != null)
				Log.InformationFormat ("Active source: {0} ({1} items)", source.Name, source.TrackModel.Count);
		}

		private void OnShownSourceUpdated (object o, EventArgs args)
		{
			ThreadAssist.ProxyToMain (RefreshTracks);
		}

		private void RefreshTracks ()
		{
			track_store.Clear ();
			if (shown_source == null)
				return;
			TrackListModel model = shown_source.TrackModel;
			for (int i = 0; i < model.Count; i++) {
				TrackInfo track = model[i];
				if (track != null)
					track_store.AppendValues (track.DisplayTrackTitle, track.DisplayArtistName, track.DisplayAlbumTitle, track);
			}
		}

		private void OnTrackActivated (object o, RowActivatedArgs args)
		{
			TreeIter iter;
			if (track_store.GetIter (out iter, args.Path))
				ServiceManager.PlayerEngine.OpenPlay ((TrackInfo) track_store.GetValue (iter, 3));
		}

		private void OnTrackSelectionChanged (object o, EventArgs args)
		{
			TreeIter iter;
			if (track_view.Selection.GetSelected (out iter))
				ShowVideoDetails ((TrackInfo) track_store.GetValue (iter, 3));
		}

		// The details panel shows a video of the library, and hides for any other track.
		private void ShowVideoDetails (TrackInfo track)
		{
			DatabaseTrackInfo video = track as DatabaseTrackInfo;
			if (video == null || (video.MediaAttributes & TrackMediaAttributes.VideoStream) == 0) {
				video_viewer.Hide ();
				return;
			}
			if (video_viewer.TrackId != video.TrackId)
				video_viewer.TrackId = video.TrackId;
			video_viewer.Show ();
		}

		private void OnPlayerEvent (PlayerEventArgs args)
		{
			ThreadAssist.ProxyToMain (UpdateNowPlaying);
			PlayerEventStateChangeArgs state = args as PlayerEventStateChangeArgs;
			if (state != null) {
				TrackInfo track = ServiceManager.PlayerEngine.CurrentTrack;
				Log.InformationFormat ("Player {0}: {1}", state.Current, track == null ? "" : track.DisplayTrackTitle);
				if (state.Current == PlayerState.Playing && track is DatabaseTrackInfo
					&& (track.MediaAttributes & TrackMediaAttributes.VideoStream) != 0)
					ThreadAssist.ProxyToMain (delegate { ShowVideoDetails (track); });
			}
		}

		private void UpdateNowPlaying ()
		{
			PlayerEngineService engine = ServiceManager.PlayerEngine;
			TrackInfo track = engine.CurrentTrack;
			if (track == null) {
				now_playing.Text = Catalog.GetString ("Nothing playing");
				return;
			}
			TimeSpan position = TimeSpan.FromMilliseconds (engine.Position);
			now_playing.Text = String.Format ("{0} - {1}  {2:00}:{3:00} / {4:00}:{5:00}  ({6})",
				track.DisplayArtistName, track.DisplayTrackTitle,
				(int) position.TotalMinutes, position.Seconds,
				(int) track.Duration.TotalMinutes, track.Duration.Seconds, engine.CurrentState);
		}

		public void Dispose ()
		{
			ServiceManager.PlayerEngine.DisconnectEvent (OnPlayerEvent);
			video_viewer.Dispose ();
			window.Destroy ();
		}

		string IService.ServiceName {
			get { return "BrarodexPlayerInterface"; }
		}
	}
}
