using System;
using System.Collections.Generic;

using Gtk;
using Mono.Unix;

using Hyena;

using Banshee.Collection;
using Banshee.Gui;
using Banshee.MediaEngine;
using Banshee.ServiceStack;
using Banshee.Sources;
using Banshee.Sources.Gui;

namespace Brarodex
{
	// The main window: the program's sources, the active source's contents, and the track that
	// plays with the player's state. Its compact mode keeps only the player's line.
	public class PlayerInterface : IService, IDisposable
	{
		private Window window;
		private HPaned browser;
		private ListStore source_store = new ListStore (typeof (string), typeof (Source));
		private ListStore track_store = new ListStore (typeof (string), typeof (string), typeof (string), typeof (TrackInfo));
		private TreeView source_view;
		private TreeView track_view;
		private ScrolledWindow track_scroller;
		private VBox contents_box = new VBox ();
		private ISourceContents shown_contents;
		private Label now_playing = new Label ();
		private MiniButton mini_button;
		private Source shown_source;
		private bool mini_mode;

		public PlayerInterface ()
		{
			window = new Window (Catalog.GetString ("Brarodex"));
			window.SetDefaultSize (800, 500);
			window.DeleteEvent += OnWindowDeleteEvent;

			source_view = new TreeView (source_store);
			source_view.HeadersVisible = false;
			source_view.AppendColumn (Catalog.GetString ("Sources"), new CellRendererText (), RenderSourceName);
			source_view.Selection.Changed += OnSourceSelectionChanged;
			source_view.RowActivated += delegate { ServiceManager.SourceManager.ActiveSource.DoubleClick (); };
			source_view.ButtonPressEvent += OnSourceButtonPress;

			track_view = new TreeView (track_store);
			track_view.AppendColumn (Catalog.GetString ("Title"), new CellRendererText (), "text", 0);
			track_view.AppendColumn (Catalog.GetString ("Artist"), new CellRendererText (), "text", 1);
			track_view.AppendColumn (Catalog.GetString ("Album"), new CellRendererText (), "text", 2);
			track_view.RowActivated += OnTrackActivated;

			browser = new HPaned ();
			browser.Position = 200;
			VBox sources_box = new VBox (false, 6);
			sources_box.PackStart (Scrolled (source_view), true, true, 0);
			sources_box.PackStart (new JobsDisplay (), false, false, 0);
			browser.Pack1 (sources_box, false, false);
			track_scroller = Scrolled (track_view);
			contents_box.PackStart (track_scroller, true, true, 0);
			browser.Pack2 (contents_box, true, false);

			mini_button = new MiniButton ();
			mini_button.Clicked += delegate { SetMiniMode (!mini_mode); };
			now_playing.Xalign = 0;
			HBox player_box = new HBox (false, 6);
			player_box.PackStart (mini_button, false, false, 0);
			player_box.PackStart (now_playing, true, true, 0);

			InterfaceActionService actions = ServiceManager.Get<InterfaceActionService> ();
			window.AddAccelGroup (actions.UIManager.AccelGroup);
			Toolbar header = (Toolbar) actions.UIManager.GetWidget ("/HeaderToolbar");
			header.ShowArrow = false;
			player_box.PackEnd (header, false, false, 0);

			VBox box = new VBox (false, 6);
			box.PackStart (actions.UIManager.GetWidget ("/MainMenu"), false, false, 0);
			box.PackStart (player_box, false, false, 0);
			box.PackStart (browser, true, true, 0);
			window.Add (box);

			SourceManager sources = ServiceManager.SourceManager;
			sources.SourceAdded += delegate { ThreadAssist.ProxyToMain (RefreshSources); };
			sources.SourceRemoved += delegate { ThreadAssist.ProxyToMain (RefreshSources); };
			sources.ActiveSourceChanged += delegate { ThreadAssist.ProxyToMain (ShowActiveSource); };
			ServiceManager.PlayerEngine.ConnectEvent (OnPlayerEvent,
				PlayerEvent.StateChange | PlayerEvent.Iterate | PlayerEvent.EndOfStream);

			RefreshSources ();
			ShowActiveSource ();
			UpdateNowPlaying ();
			ServiceManager.Get<GtkElementsService> ().PrimaryWindow = window;
			window.ShowAll ();
			if (shown_contents != null)
				track_scroller.Hide ();
			Log.InformationFormat ("Main window shown with the sources: {0}", SourceNames ());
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
				window.Resize (800, 500);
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
				source.Updated -= OnListedSourceUpdated;
				source.Updated += OnListedSourceUpdated;
				foreach (Source child in source.Children) {
					source_store.AppendValues ("    " + child.Name, child);
					child.Updated -= OnListedSourceUpdated;
					child.Updated += OnListedSourceUpdated;
				}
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
			ShowSourceContents (source);
			if (source != null)
				Log.InformationFormat ("Active source: {0} ({1} items)", source.Name, source.TrackModel.Count);
		}

		// A source's own view, when it names one, in place of the track list.
		private void ShowSourceContents (Source source)
		{
			ISourceContents contents = source == null ? null : source.Properties.Get<ISourceContents> ("Nereid.SourceContents");
			if (shown_contents != null && shown_contents != contents) {
				contents_box.Remove (shown_contents.Widget);
				shown_contents.ResetSource ();
			}
			if (contents != null && contents.SetSource (source)) {
				if (shown_contents != contents)
					contents_box.PackStart (contents.Widget, true, true, 0);
				contents.Widget.Show ();
				track_scroller.Hide ();
			} else {
				contents = null;
				track_scroller.Show ();
			}
			shown_contents = contents;
		}

		// A right click on a source opens its menu (its GtkActionPath).
		[GLib.ConnectBefore]
		private void OnSourceButtonPress (object o, ButtonPressEventArgs args)
		{
			TreePath path;
			TreeIter iter;
			if (args.Event.Button != 3 || !source_view.GetPathAtPos ((int) args.Event.X, (int) args.Event.Y, out path) || !source_store.GetIter (out iter, path))
				return;
			Source source = (Source) source_store.GetValue (iter, 1);
			Menu menu = source.Properties.GetString ("GtkActionPath") == null ? null
				: ServiceManager.Get<InterfaceActionService> ().UIManager.GetWidget (source.Properties.GetString ("GtkActionPath")) as Menu;
			if (menu == null)
				return;
			ServiceManager.SourceManager.SetActiveSource (source);
			menu.Popup (null, null, null, args.Event.Button, args.Event.Time);
			args.RetVal = true;
		}

		// A source's name as it is now: a source may rename itself (a disc once identified).
		private void RenderSourceName (TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter)
		{
			Source source = (Source) model.GetValue (iter, 1);
			((CellRendererText) cell).Text = (source.Parent == null ? "" : "    ") + source.Name;
		}

		private void OnListedSourceUpdated (object o, EventArgs args)
		{
			ThreadAssist.ProxyToMain (source_view.QueueDraw);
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

		private void OnPlayerEvent (PlayerEventArgs args)
		{
			ThreadAssist.ProxyToMain (UpdateNowPlaying);
			PlayerEventStateChangeArgs state = args as PlayerEventStateChangeArgs;
			if (state != null) {
				TrackInfo track = ServiceManager.PlayerEngine.CurrentTrack;
				Log.InformationFormat ("Player {0}: {1}", state.Current, track == null ? "" : track.DisplayTrackTitle);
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
			window.Destroy ();
		}

		string IService.ServiceName {
			get { return "BrarodexPlayerInterface"; }
		}
	}
}
