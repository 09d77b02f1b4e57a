/*
 * Builds the whole widget tree in its constructor and registers its window as the primary one.
 * Events from the SourceManager, the player engine and the scanner monitor are handed to the main
 * thread with ThreadAssist.ProxyToMain before they touch widgets. The active source is the state
 * everything turns on: the source list's selection sets it, and the change comes back through
 * ActiveSourceChanged to ShowActiveSource, which moves the handlers and refills the tracks. The
 * track list copies the source's TrackModel into a ListStore that keeps each TrackInfo, which
 * activation, selection and the details panel read back. Dispose disconnects the player events and
 * destroys the window.
 */
using System;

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
using Banshee.Sources.Gui;

namespace Brarodex
{
	// The main window: the program's sources with the jobs and the ad banner under them, the
	// active source's contents (its own view when it names one, else its tracks) under its message
	// with the details of the selected or playing video under them (the selected track is the
	// source's selection, a right click on it opens the host's track context menu), the track that
	// plays with the player's state, and the status of the database's scans at the bottom. Its
	// compact mode keeps only the player's line.
	public class PlayerInterface : IService, IDisposable
	{
		private Window window;
		private HPaned browser;
		/// <summary>
		/// Column 1 holds the Source that every handler reads back. Rows follow
		/// SourceManager.Sources, with each source's children right after it.
		/// </summary>
		private ListStore source_store = new ListStore (typeof (string), typeof (Source));
		/// <summary>
		/// Columns 0 to 2 are the shown title, artist and album; column 3 keeps the TrackInfo
		/// itself.
		/// </summary>
		private ListStore track_store = new ListStore (typeof (string), typeof (string), typeof (string), typeof (TrackInfo));
		private TreeView source_view;
		private TreeView track_view;
		private ScrolledWindow track_scroll;
		private VBox contents_box = new VBox (false, 6);
		/// <summary>
		/// Set only while a source's own view stands in contents_box in place of track_scroll.
		/// </summary>
		private ISourceContents shown_contents;
		private HBox message_bar = new HBox (false, 6);
		private Label message_label = new Label ();
		/// <summary>
		/// True while an idle UpdateMessage is queued, so a burst of MessageNotify queues one pass;
		/// it is locked on message_bar because the notify can come from another thread.
		/// </summary>
		private bool message_pending;
		private Label now_playing = new Label ();
		private MiniButton mini_button;
		private VideoTrackViewer video_viewer;
		private DatabaseStatusWidget database_status;
		private DallaRixDisplay banner;
		/// <summary>
		/// The source whose Updated and MessageNotify handlers are connected; it trails
		/// ActiveSource until ShowActiveSource runs.
		/// </summary>
		private Source shown_source;
		private bool mini_mode;
		/// <summary>
		/// Whether the details panel ought to show, kept apart from its visibility so that leaving
		/// the compact mode can restore it.
		/// </summary>
		private bool details_shown;

		public PlayerInterface ()
		{
			window = new Window (Catalog.GetString ("Brarodex"));
			window.SetDefaultSize (1200, 780);
			window.DeleteEvent += OnWindowDeleteEvent;

			source_view = new TreeView (source_store);
			source_view.HeadersVisible = false;
			source_view.AppendColumn (Catalog.GetString ("Sources"), new CellRendererText (), RenderSourceName);
			source_view.Selection.Changed += OnSourceSelectionChanged;
			// Activation acts on ActiveSource, not on the activated row, which relies on the row's
			// selection having already made it active.
			source_view.RowActivated += delegate { ServiceManager.SourceManager.ActiveSource.DoubleClick (); };
			source_view.ButtonPressEvent += OnSourceButtonPress;

			track_view = new TreeView (track_store);
			track_view.AppendColumn (Catalog.GetString ("Title"), new CellRendererText (), "text", 0);
			track_view.AppendColumn (Catalog.GetString ("Artist"), new CellRendererText (), "text", 1);
			track_view.AppendColumn (Catalog.GetString ("Album"), new CellRendererText (), "text", 2);
			track_view.RowActivated += OnTrackActivated;
			track_view.Selection.Changed += OnTrackSelectionChanged;
			track_view.ButtonPressEvent += OnTrackButtonPress;

			banner = new DallaRixDisplay ();
			VBox source_box = new VBox (false, 6);
			source_box.PackStart (Scrolled (source_view), true, true, 0);
			source_box.PackStart (banner, false, false, 0);

			video_viewer = new VideoTrackViewer ();
			VPaned contents = new VPaned ();
			contents.Position = 200;
			contents.Pack1 (contents_box, true, false);
			contents.Pack2 (video_viewer, true, false);

			browser = new HPaned ();
			browser.Position = 300;
			// Packed after the banner, so the jobs sit below it in the source column.
			source_box.PackStart (new JobsDisplay (), false, false, 0);
			browser.Pack1 (source_box, false, false);
			track_scroll = Scrolled (track_view);
			message_label.Xalign = 0;
			message_label.LineWrap = true;
			message_bar.PackStart (message_label, true, true, 0);
			// NoShowAll keeps window.ShowAll from showing the bar; only UpdateMessage shows it,
			// when the source has a message.
			message_bar.NoShowAll = true;
			contents_box.PackStart (message_bar, false, false, 0);
			contents_box.PackStart (track_scroll, true, true, 0);
			browser.Pack2 (contents, true, false);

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
			database_status = new DatabaseStatusWidget ();
			box.PackStart (database_status, false, false, 0);
			window.Add (box);

			SourceManager sources = ServiceManager.SourceManager;
			// These events can come from other threads, so the handlers run on the main thread
			// through ProxyToMain.
			sources.SourceAdded += delegate { ThreadAssist.ProxyToMain (RefreshSources); };
			sources.SourceRemoved += delegate { ThreadAssist.ProxyToMain (RefreshSources); };
			sources.ActiveSourceChanged += delegate { ThreadAssist.ProxyToMain (ShowActiveSource); };
			ServiceManager.PlayerEngine.ConnectEvent (OnPlayerEvent,
				PlayerEvent.StateChange | PlayerEvent.Iterate | PlayerEvent.EndOfStream);
			ServiceManager.StartupFinished += OnStartupFinished;

			// The first fill uses the sources that exist now; later changes arrive through the
			// events above.
			RefreshSources ();
			ShowActiveSource ();
			UpdateNowPlaying ();
			ServiceManager.Get<GtkElementsService> ().PrimaryWindow = window;
			window.ShowAll ();
			window.Present ();
			// Hidden after ShowAll, which showed it, until a library video is selected or starts
			// playing.
			video_viewer.Hide ();
		}

		// The Brarodex extension's scanner monitor exists once the services have started.
		private void OnStartupFinished (object o, EventArgs args)
		{
			// Unhooked at once, so the status handler is attached a single time.
			ServiceManager.StartupFinished -= OnStartupFinished;
			// Without a scanner monitor, the status widget keeps its first text.
			if (BrarodexService.scanner_monitor == null)
				return;
			BrarodexService.scanner_monitor.StatusChanged += delegate {
				ThreadAssist.ProxyToMain (UpdateDatabaseStatus);
			};
			// One update straight away, since the status may have changed before the handler was
			// attached.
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

		// The compact mode when the command line named files.
		public void SetMiniModeIfCommandline ()
		{
			if (ApplicationContext.CommandLine.Files.Count > 0)
				ThreadAssist.ProxyToMain (delegate { SetMiniMode (true); });
		}

		public void SetMiniMode (bool mini)
		{
			// A repeat of the current mode does nothing, so the window is not resized again.
			if (mini == mini_mode)
				return;
			mini_mode = mini;
			if (mini) {
				browser.Hide ();
				// A height of 1 lets the window shrink to the smallest height that the remaining
				// rows need.
				window.Resize (400, 1);
			} else {
				browser.Show ();
				window.Resize (1200, 780);
				// The panel's visibility is restored on idle, after the browser has been shown
				// again; returning false runs the callback once.
				GLib.Idle.Add (delegate { video_viewer.Visible = details_shown; return false; });
			}
		}

		private void OnWindowDeleteEvent (object o, DeleteEventArgs args)
		{
			// RetVal true stops GTK from destroying the window itself. The program shuts down only
			// when there is no CloseHandler or it returns true; otherwise the window stays.
			args.RetVal = true;
			CloseHandler close = Banshee.ServiceStack.Application.CloseHandler;
			if (close == null || close ())
				Banshee.ServiceStack.Application.Shutdown ();
		}

		private void RefreshSources ()
		{
			source_store.Clear ();
			foreach (Source source in ServiceManager.SourceManager.Sources) {
				source_store.AppendValues (source.Name, source);
				// Removing before adding keeps one handler per source, however often the list is
				// rebuilt.
				source.Updated -= OnListedSourceUpdated;
				source.Updated += OnListedSourceUpdated;
				foreach (Source child in source.Children) {
					// Only one level of children is listed, each indented by four spaces.
					source_store.AppendValues ("    " + child.Name, child);
					child.Updated -= OnListedSourceUpdated;
					child.Updated += OnListedSourceUpdated;
				}
			}
			// Clear dropped the selection. Selecting the active row again passes through
			// OnSourceSelectionChanged with the source that is already active.
			SelectActiveSource ();
		}

		private void SelectActiveSource ()
		{
			TreeIter iter;
			if (!source_store.GetIterFirst (out iter))
				return;
			do {
				// A reference comparison; when no row holds the active source, the selection is
				// left as it is.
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
			// The handlers move and the contents are rebuilt only when the source changed; the
			// track list is refilled on every call.
			if (shown_source != source) {
				if (shown_source != null) {
					shown_source.Updated -= OnShownSourceUpdated;
					shown_source.MessageNotify -= OnShownSourceMessage;
				}
				shown_source = source;
				if (source != null) {
					source.Updated += OnShownSourceUpdated;
					source.MessageNotify += OnShownSourceMessage;
				}
				ShowSourceContents ();
				UpdateMessage ();
				// Keeps the list's selection in step when the active source was set somewhere
				// other than the list.
				SelectActiveSource ();
			}
			RefreshTracks ();
		}

		// The source's own view ("Nereid.SourceContents") in place of the track list, when it
		// names one that takes it.
		private void ShowSourceContents ()
		{
			if (shown_contents != null) {
				contents_box.Remove (shown_contents.Widget);
				// The previous view is detached and reset before the new source's view is looked
				// up.
				shown_contents.ResetSource ();
				shown_contents = null;
			}
			ISourceContents contents = shown_source == null ? null
				: shown_source.GetProperty<ISourceContents> ("Nereid.SourceContents", false);
			// When SetSource returns false the view does not take this source, and the plain track
			// list shows instead.
			if (contents != null && contents.SetSource (shown_source)) {
				shown_contents = contents;
				track_scroll.Hide ();
				contents_box.PackStart (contents.Widget, true, true, 0);
				contents.Widget.Show ();
			} else {
				track_scroll.Show ();
			}
		}

		// Once the source's messages settle: a status set and hidden again in one go never shows.
		private void OnShownSourceMessage (object o, EventArgs args)
		{
			lock (message_bar) {
				if (message_pending)
					return;
				message_pending = true;
			}
			// The flag is cleared before UpdateMessage runs, so a message that arrives during the
			// update queues another pass.
			GLib.Idle.Add (delegate {
				lock (message_bar) {
					message_pending = false;
				}
				UpdateMessage ();
				return false;
			});
		}

		// The source's first message that shows, with a button for each of its actions.
		private void UpdateMessage ()
		{
			// Removes the previous message's buttons; message_label is kept and reused.
			foreach (Widget child in message_bar.Children) {
				if (child != message_label)
					message_bar.Remove (child);
			}
			SourceMessage message = null;
			if (shown_source != null) {
				// Messages are scanned in the source's order, and the first one not hidden is
				// shown; with none, the bar hides.
				foreach (SourceMessage m in shown_source.Messages) {
					if (!m.IsHidden) {
						message = m;
						break;
					}
				}
			}
			if (message == null) {
				message_bar.Hide ();
				return;
			}
			message_label.Text = message.Text ?? "";
			foreach (MessageAction action in message.Actions) {
				// A fresh local on each pass, so each button's handler calls its own action.
				MessageAction act = action;
				Button button = new Button (act.Label);
				button.Clicked += delegate { act.Activated (button, EventArgs.Empty); };
				message_bar.PackStart (button, false, false, 0);
				button.Show ();
			}
			message_label.Show ();
			message_bar.Show ();
		}

		// A source's name as it is now: a source may rename itself (a disc once identified).
		private void RenderSourceName (TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter)
		{
			// The name is read from the Source at draw time rather than from column 0, and the
			// indent comes from Parent, so an Updated source needs only a redraw.
			Source source = (Source) model.GetValue (iter, 1);
			((CellRendererText) cell).Text = (source.Parent == null ? "" : "    ") + source.Name;
		}

		private void OnListedSourceUpdated (object o, EventArgs args)
		{
			ThreadAssist.ProxyToMain (source_view.QueueDraw);
		}

		// A right click on a source opens its menu (its GtkActionPath).
		[GLib.ConnectBefore]
		private void OnSourceButtonPress (object o, ButtonPressEventArgs args)
		{
			TreePath path;
			TreeIter iter;
			// Only a right click on a row goes on; anything else is left to the tree view's own
			// handling.
			if (args.Event.Button != 3 || !source_view.GetPathAtPos ((int) args.Event.X, (int) args.Event.Y, out path) || !source_store.GetIter (out iter, path))
				return;
			Source source = (Source) source_store.GetValue (iter, 1);
			// A source without a GtkActionPath, or whose path does not give a Menu, gets no menu,
			// and the click goes on as usual.
			Menu menu = source.Properties.GetString ("GtkActionPath") == null ? null
				: ServiceManager.Get<InterfaceActionService> ().UIManager.GetWidget (source.Properties.GetString ("GtkActionPath")) as Menu;
			if (menu == null)
				return;
			// The source becomes active before the menu opens, so the menu's actions apply to it.
			ServiceManager.SourceManager.SetActiveSource (source);
			menu.Popup (null, null, null, args.Event.Button, args.Event.Time);
			// ConnectBefore runs this ahead of the tree view's own handler, and RetVal true ends
			// the event there.
			args.RetVal = true;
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
			// Null entries of the model are skipped, so a row's index here can differ from its
			// model index; selection maps back through IndexOf.
			for (int i = 0; i < model.Count; i++) {
				TrackInfo track = model[i];
				if (track != null)
					track_store.AppendValues (track.DisplayTrackTitle, track.DisplayArtistName, track.DisplayAlbumTitle, track);
			}
		}

		private void OnTrackActivated (object o, RowActivatedArgs args)
		{
			TreeIter iter;
			// OpenPlay gets the TrackInfo kept in column 3.
			if (track_store.GetIter (out iter, args.Path))
				ServiceManager.PlayerEngine.OpenPlay ((TrackInfo) track_store.GetValue (iter, 3));
		}

		private void OnTrackSelectionChanged (object o, EventArgs args)
		{
			TreeIter iter;
			// The source's selection is cleared first, so it holds either this view's one selected
			// track or nothing.
			if (shown_source != null)
				shown_source.TrackModel.Selection.Clear (false);
			if (!track_view.Selection.GetSelected (out iter))
				return;
			TrackInfo track = (TrackInfo) track_store.GetValue (iter, 3);
			shown_source.TrackModel.Selection.Select (shown_source.TrackModel.IndexOf (track));
			// A track chosen again is read again: it may have been identified since.
			ShowVideoDetails (track, true);
		}

		// A right click on a track selects it and opens the track context menu.
		[GLib.ConnectBefore]
		private void OnTrackButtonPress (object o, ButtonPressEventArgs args)
		{
			TreePath path;
			if (args.Event.Button != 3 || !track_view.GetPathAtPos ((int) args.Event.X, (int) args.Event.Y, out path))
				return;
			// Selecting the clicked row first runs OnTrackSelectionChanged, so the menu acts on
			// that track.
			track_view.Selection.SelectPath (path);
			Menu menu = (Menu) ServiceManager.Get<InterfaceActionService> ().UIManager.GetWidget ("/TrackContextMenu");
			menu.Popup (null, null, null, args.Event.Button, args.Event.Time);
			args.RetVal = true;
		}

		// The details panel shows a video of the library, and hides for any other track.
		private void ShowVideoDetails (TrackInfo track, bool reload)
		{
			DatabaseTrackInfo video = track as DatabaseTrackInfo;
			// Only a DatabaseTrackInfo with the VideoStream flag shows; for example, an audio-only
			// library track gives 0 from the mask and hides the panel.
			if (video == null || (video.MediaAttributes & TrackMediaAttributes.VideoStream) == 0) {
				details_shown = false;
				video_viewer.Hide ();
				return;
			}
			// Without reload the viewer is reassigned only when the id changes, so a play event
			// for the track already shown leaves it alone.
			if (reload || video_viewer.TrackId != video.TrackId)
				video_viewer.TrackId = video.TrackId;
			// In the compact mode the panel shows once the browser is back: shown while hidden
			// with the browser, it kept the window from repainting after the compact mode.
			details_shown = true;
			if (!mini_mode)
				video_viewer.Show ();
		}

		private void OnPlayerEvent (PlayerEventArgs args)
		{
			// Every StateChange, Iterate and EndOfStream event refreshes the player's line, which
			// keeps the position moving during playback.
			ThreadAssist.ProxyToMain (UpdateNowPlaying);
			PlayerEventStateChangeArgs state = args as PlayerEventStateChangeArgs;
			if (state != null) {
				TrackInfo track = ServiceManager.PlayerEngine.CurrentTrack;
				// Only a change into Playing of a library video updates the panel; other states
				// leave it as it is.
				if (state.Current == PlayerState.Playing && track is DatabaseTrackInfo
					&& (track.MediaAttributes & TrackMediaAttributes.VideoStream) != 0)
					ThreadAssist.ProxyToMain (delegate { ShowVideoDetails (track, false); });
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
			// Position is in milliseconds, and TotalMinutes keeps minutes past 59: 754000 shows as
			// 12:34, and 3725000 as 62:05.
			TimeSpan position = TimeSpan.FromMilliseconds (engine.Position);
			now_playing.Text = String.Format ("{0} - {1}  {2:00}:{3:00} / {4:00}:{5:00}  ({6})",
				track.DisplayArtistName, track.DisplayTrackTitle,
				(int) position.TotalMinutes, position.Seconds,
				(int) track.Duration.TotalMinutes, track.Duration.Seconds, engine.CurrentState);
		}

		public void Dispose ()
		{
			// Player events are disconnected before the window is destroyed, so they stop reaching
			// its widgets.
			ServiceManager.PlayerEngine.DisconnectEvent (OnPlayerEvent);
			video_viewer.Dispose ();
			window.Destroy ();
		}

		string IService.ServiceName {
			get { return "BrarodexPlayerInterface"; }
		}
	}
}
