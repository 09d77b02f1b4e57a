using System;
using System.Collections;
using System.Linq;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using Gtk;
using Hyena;
using Banshee.Collection;
using Banshee.Collection.Database;
using Banshee.Library;
using Banshee.ServiceStack;
using Banshee.Sources;

namespace Brarodex.Tests
{
	// What a user does in the main window, for the tests. Started as "DriveMainWindow.exe [program
	// arguments]", it starts the program as Client.Main does, then reads one command a line from
	// standard input, runs it on the main loop and prints what it saw as "driver: NAME: VALUE":
	//   import PATH             the file into the library ("imported: TRACK_ID")
	//   identify PATH IMDB      the file into the library, identified as that film as a manual
	//                           identification does (the film's details looked up by its IMDB id,
	//                           then FetchIdentificationFromUri and WriteResult)
	//   select TITLE            the library holding the track active, its row selected
	//   play TITLE              the same, and the row activated (double-clicked)
	//   details                 the video details panel ("details: title=...|synopsis=...|...")
	//   rate N                  N stars clicked in the details panel
	//   next-cover              the details panel's next cover button clicked
	//   trailer                 the details panel's "Watch Trailer" button clicked
	//   mini                    the compact-mode button clicked ("mini: True|False")
	//   window                  the sources listed, the compact mode and the active source
	//                           ("window: sources=A, B|mini=False|active=NAME (N items)")
	//   watch-status            from now on, the database status label each time it changes
	//                           ("status: TEXT")
	//   banner                  the ad banner's offer and form, and where the form's window is
	//                           from the banner's top left corner ("banner: ... at=X,Y")
	//   banner-click            a banner link clicked: the browser's new-window request
	//   playing                 the player's track ("playing: STATE URI")
	// and the DVD commands listed in DriveDvd.cs and the track editor's in DriveTrackEditor.cs.
	public static partial class DriveMainWindow
	{
		static ManualResetEvent started = new ManualResetEvent (false);
		// Import and identification run off the main loop, as the program's jobs do; a click may
		// open a dialog that holds the main loop, and an answer and the editor's commands wait for one.
		static readonly string [] OffMainLoop = { "import", "identify", "click", "answer", "editor-search", "editor-choose", "editor-never" };

		public static void Main (string [] args)
		{
			Banshee.ServiceStack.Application.ClientStarted += delegate { started.Set (); };
			new Thread (ReadCommands) { IsBackground = true }.Start ();
			Brarodex.Client.Main (args);
		}

		static void ReadCommands ()
		{
			started.WaitOne ();
			string line;
			while ((line = Console.In.ReadLine ()) != null) {
				string [] words = line.Trim ().Split (new char [] { ' ' }, 2);
				string arg = words.Length > 1 ? words[1] : "";
				if (Array.IndexOf (OffMainLoop, words[0]) >= 0) {
					Run (words[0], arg);
					continue;
				}
				ThreadAssist.BlockingProxyToMain (delegate { Run (words[0], arg); });
			}
		}

		static void Print (string name, object value)
		{
			Console.WriteLine ("driver: {0}: {1}", name, value);
		}

		static object Field (object o, string name)
		{
			return o.GetType ().GetField (name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue (o);
		}

		static PlayerInterface Window {
			get { return ServiceManager.Get<PlayerInterface> ("BrarodexPlayerInterface"); }
		}

		static ObvaTo.Widgets.VideoInfoDisplay Display {
			get { return (ObvaTo.Widgets.VideoInfoDisplay) Field (Field (Window, "video_viewer"), "display"); }
		}

		static void Run (string command, string arg)
		{
			try {
				switch (command) {
				case "import": Import (arg); break;
				case "identify": Identify (arg); break;
				case "select": Select (arg); break;
				case "play":
					Select (arg);
					TreeView track_view = (TreeView) Field (Window, "track_view");
					TreeModel model;
					TreeIter selected;
					if (track_view.Selection.GetSelected (out model, out selected))
						track_view.ActivateRow (model.GetPath (selected), track_view.Columns[0]);
					break;
				case "details": Details (); break;
				case "rate":
					((Hyena.Widgets.RatingEntry) Field (Display, "rating_entry")).Value = int.Parse (arg);
					Print ("rated", arg);
					break;
				case "next-cover":
					((Button) Field (Display, "next_cover_button")).Click ();
					Print ("cover", "next");
					break;
				case "trailer":
					((Button) Field (Display, "trailer_button")).Click ();
					Print ("trailer", "clicked");
					break;
				case "mini":
					((Button) Field (Window, "mini_button")).Click ();
					Widget browser = (Widget) Field (Window, "browser");
					Print ("mini", Field (Window, "mini_mode") + " browser visible " + browser.Visible);
					break;
				case "window":
					ListStore sources = (ListStore) Field (Window, "source_store");
					Source active = ServiceManager.SourceManager.ActiveSource;
					Print ("window", String.Format ("sources={0}|mini={1}|active={2} ({3} items)",
						String.Join (", ", sources.Cast<object []> ().Select (row => (string) row[0])),
						Field (Window, "mini_mode"), active.Name, active.TrackModel.Count));
					break;
				case "watch-status":
					Label label = (Label) Field (Field (Window, "database_status"), "label");
					Print ("status", label.Text);
					Banshee.Brarodex.BrarodexService.scanner_monitor.StatusChanged += delegate {
						ThreadAssist.ProxyToMain (delegate { Print ("status", label.Text); });
					};
					break;
				case "banner": Banner (); break;
				case "banner-click": BannerClick (); break;
				case "playing":
					TrackInfo track = ServiceManager.PlayerEngine.CurrentTrack;
					Print ("playing", ServiceManager.PlayerEngine.CurrentState + " " + (track == null ? "" : track.Uri.AbsoluteUri));
					break;
				default:
					if (!RunDvd (command, arg) && !RunEditor (command, arg))
						Print ("unknown", command);
					break;
				}
			} catch (Exception e) {
				Print ("error", command + ": " + e);
			}
		}

		static void NotifyAllSources ()
		{
			ThreadAssist.BlockingProxyToMain (ServiceManager.Get<LibraryImportManager> ().NotifyAllSources);
		}

		static void Import (string path)
		{
			DatabaseTrackInfo track = ServiceManager.Get<LibraryImportManager> ().DirectImport (path);
			NotifyAllSources ();
			Print ("imported", track.TrackId);
		}

		static void Identify (string arg)
		{
			int space = arg.LastIndexOf (' ');
			// The sources hear of the track once it is identified, so that the identification job
			// that a new video starts leaves it alone.
			DatabaseTrackInfo track = ServiceManager.Get<LibraryImportManager> ().DirectImport (arg.Substring (0, space));
			DatabaseFilmInfo search = new DatabaseFilmInfo ();
			search.ImdbId = arg.Substring (space + 1);
			object film = ObvaTo.VideoSearch.Instance.SearchExtendedInformation (search);
			if (film == null) {
				NotifyAllSources ();
				Print ("identified", "nothing");
				return;
			}
			DatabaseVideosIdentified video_identified = DatabaseVideosIdentified.FetchOrCreate (track.TrackId);
			ObvaTo.VideoSearch.Instance.FetchIdentificationFromUri (track.Uri, video_identified, film);
			ObvaTo.VideoSearch.Instance.WriteResult (track, film, video_identified);
			NotifyAllSources ();
			Print ("identified", track.TrackId + " " + ((DatabaseFilmInfo) film).Title);
		}

		static void Select (string title)
		{
			foreach (PrimarySource library in ServiceManager.SourceManager.FindSources<PrimarySource> ()) {
				for (int i = 0; i < library.TrackModel.Count; i++) {
					if (library.TrackModel[i].TrackTitle != title)
						continue;
					ServiceManager.SourceManager.SetActiveSource (library);
					TreeView view = (TreeView) Field (Window, "track_view");
					ListStore store = (ListStore) Field (Window, "track_store");
					TreeIter iter;
					for (bool more = store.GetIterFirst (out iter); more; more = store.IterNext (ref iter)) {
						if ((string) store.GetValue (iter, 0) == title) {
							view.Selection.SelectIter (iter);
							Print ("selected", title);
							return;
						}
					}
				}
			}
			Print ("selected", "nothing, the libraries hold: " + String.Join (", ", ServiceManager.SourceManager.FindSources<PrimarySource> ()
				.SelectMany (s => Enumerable.Range (0, s.TrackModel.Count).Select (i => s.Name + ":" + s.TrackModel[i].TrackTitle))));
		}

		static void Details ()
		{
			ObvaTo.Widgets.VideoInfoDisplay display = Display;
			Widget viewer = (Widget) Field (Window, "video_viewer");
			Print ("details", String.Format ("shown={0}|title={1}|synopsis={2}|rating={3}|duration={4}|definition={5}|director={6}|actors={7}|genres={8}|covers={9}|trailer={10}",
				viewer.Visible, display.Title, display.Synopsis, display.Rating, display.Duration,
				display.Definition == null ? "" : display.Definition["width"] + "x" + display.Definition["height"],
				display.Director, display.Actors == null ? "" : String.Join (", ", display.Actors),
				display.Genres == null ? "" : String.Join (", ", display.Genres),
				((ICollection) Field (display, "covers")).Count, display.Trailer));
		}

		static void Banner ()
		{
			Banshee.Gui.Widgets.DallaRixDisplay banner = (Banshee.Gui.Widgets.DallaRixDisplay) Field (Window, "banner");
			Banshee.Gui.Widgets.SimpleForm form = (Banshee.Gui.Widgets.SimpleForm) Field (banner, "form");
			// Where the form's window is on the screen, from the banner's own top left corner.
			int x, y, form_x, form_y;
			banner.GdkWindow.GetOrigin (out x, out y);
			((Gdk.Window) Field (banner, "overlay_window")).GetOrigin (out form_x, out form_y);
			Print ("banner", String.Format ("ready={0} offer={1} form={2} mapped={3} at={4},{5}", banner.dallarix_ready,
				Field (banner, "dallarixCurrentBannerId"), form == null ? "none" : form.Handle.ToString ("x"), banner.IsMapped,
				form_x - x, form_y - y));
		}

		// The browser asks for a new window when a banner link is clicked.
		static void BannerClick ()
		{
			Banshee.Gui.Widgets.DallaRixDisplay banner = (Banshee.Gui.Widgets.DallaRixDisplay) Field (Window, "banner");
			Banshee.Gui.Widgets.SimpleForm form = (Banshee.Gui.Widgets.SimpleForm) Field (banner, "form");
			CancelEventArgs args = new CancelEventArgs ();
			string failed = "";
			try {
				typeof (System.Windows.Forms.WebBrowser).GetMethod ("OnNewWindow", BindingFlags.NonPublic | BindingFlags.Instance)
					.Invoke (form.web_browser, new object [] { args });
			} catch (TargetInvocationException e) {
				// Mono's browser, with no engine, has no status text (the hovered link) to open.
				failed = " failed " + e.InnerException.GetType ().Name;
			}
			Print ("banner-click", "offer " + Field (banner, "dallarixCurrentBannerId") + failed);
		}
	}
}
