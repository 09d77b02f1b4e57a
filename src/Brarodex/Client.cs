/*
 * Starts a single-instance media player client on the Banshee service stack and hands later
 * launches to the running copy. Main takes a named mutex, and a second process finds the first
 * one's message window, posts a JSON message naming the service (plus the files when
 * --play-enqueued is given), then exits. The first process registers a JsonServer whose
 * MessageReceived handler imports the listed files, fills the play queue and raises the main
 * window through Win32 calls. OnClientStarted handles the first process's own command-line files
 * once the client is up, and AddToPlayQueue keeps last_update_time between calls to decide whether
 * a launch starts a new queue.
 */
using Gtk;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using System.Diagnostics;
using System.Collections.Generic;

using Hyena.Json;
using Mono.Unix;
using Banshee.Gui;
using Banshee.Base;
using Hyena;
using Hyena.Gui;
using Hyena.Widgets;
using Hyena.Data.Sqlite;
using Hyena.Query;

using Banshee.Collection;
using Banshee.Collection.Database;
using Banshee.MediaEngine;
using Banshee.ServiceStack;
using Banshee.PlaybackController;
using Banshee.Gui.Dialogs;
using Banshee.Widgets;
using Banshee.Library;
using Banshee.PlayQueue;
using Banshee.Sources;
using Banshee.Web;
using Brarodex;
using ObvaTo;




namespace Brarodex
{
	public class Client : GtkBaseClient 
	{
		private CloseDialog close_dialog;
		/// <summary>
		/// Time of the last queue fill, read and reset on the main thread by AddToPlayQueue;
		/// MinValue makes the very first fill count as a new batch.
		/// </summary>
		private static DateTime last_update_time = DateTime.MinValue;


		// System Calls //
			  
		//-> to show again the window if it is hided () (mini mode)
		[DllImport("user32.dll")]
		public static extern bool ShowWindow(IntPtr hwnd, int nCmdShow);
		[DllImport("user32.dll")]
		public static extern bool ShowWindowAsync(IntPtr hwnd, int nCmdShow);
		const int SW_SHOW = 5;		
		
		[DllImport("user32.dll")]
		public static extern int SetForegroundWindow(IntPtr hwnd);
		
		[DllImport("user32.dll")]
		public static extern bool SwitchToThisWindow(System.IntPtr hWnd, bool fAltTab);
		
		/// <summary>
		/// Gives the process a console so log output is visible; only called when debug-console is
		/// on the command line.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true,
			 CallingConvention = CallingConvention.StdCall)]
		private static extern int AllocConsole();
	
		public Client ()
		{
			this.close_dialog = new CloseDialog ();
		}

		public override void Dispose ()
		{			
			close_dialog.Destroy ();
			
			base.Dispose ();
		}

		/// <summary>
		/// Kept in a static field so the mutex stays referenced for the life of the process.
		/// </summary>
		static Mutex instance_mutex;

		[STAThread]
		public static void Main(string [] args)
		{
			bool created_new;
			// The named mutex is owned by the first process for its whole life; a second launch
			// sees created_new false and only forwards its arguments.
			instance_mutex = new Mutex(true, "brarodex", out created_new);
			if(created_new == false) {
				// case when another instance of the application already exists
				SendPlayMessageToRunningWindow(args);
						
				return; 
			} 
			
			// GLib messages from the default, Gtk, Pango and GStreamer domains are routed to
			// BansheeGLogHandler.
			if(ApplicationContext.CommandLine.Contains ("debug-console")) {				
				AllocConsole();
				GLib.LogFunc reg_func = new GLib.LogFunc(BansheeGLogHandler);
				GLib.Log.SetLogHandler ("", GLib.LogLevelFlags.All, reg_func);
				GLib.Log.SetLogHandler ("Gtk", GLib.LogLevelFlags.All, reg_func);
				GLib.Log.SetLogHandler ("Pango", GLib.LogLevelFlags.All, reg_func);
				GLib.Log.SetLogHandler ("GStreamer", GLib.LogLevelFlags.All, reg_func);
			}
			
			// Subscribed before Startup; OnClientStarted removes itself, so it runs once.
			Banshee.ServiceStack.Application.ClientStarted += OnClientStarted;
			Startup<Brarodex.Client> (args); 
			
			
		} 

		protected override void Initialize (bool registerCommonServices)
		{
			Banshee.ServiceStack.Application.CloseHandler = OnClose;
			base.Initialize (registerCommonServices);
		}

		/// <summary>
		/// Always allows shutdown; close_dialog is not shown here.
		/// </summary>
		private bool OnClose ()
		{
			bool do_shutdown = true;

			return do_shutdown;
		}	

		
		protected override void OnRegisterServices () 
		{

			// Registering JsonServer and hooking MessageReceived lets later launches reach
			// OnJsonMessageReceived.
			ServiceManager.RegisterService<JsonServer>();
			JsonServer.MessageReceived += OnJsonMessageReceived;
			
			String[] arguments = Environment.GetCommandLineArgs();
			// Matches only an argument equal to the whole string, so PlayerInterface is absent
			// under --no-gui and lookups of it return null.
			bool contains_no_gui =  Array.Exists(arguments, new Predicate<String>("--no-gui".Equals));
			if(!contains_no_gui)
					ServiceManager.RegisterService<Brarodex.PlayerInterface>();

		}
		
		public static void OnClientStarted (Banshee.ServiceStack.Client client)
		{
			JsonServer.reparentWindow();
			
			Banshee.ServiceStack.Application.ClientStarted -= OnClientStarted;
			
			PlayerInterface player_interface = ServiceManager.Get<PlayerInterface>("BrarodexPlayerInterface");

			String[] arguments = Environment.GetCommandLineArgs();
			// The imports in AddToPlayQueue can be slow, so queueing runs on a spawned thread.
			if(Array.Exists(arguments, new Predicate<String>("--play-enqueued".Equals))) {
				List<string> list = new List<string> ();
				foreach(string filename in ApplicationContext.CommandLine.Files)
					list.Add(filename);
					
				Hyena.ThreadAssist.Spawn(delegate { 
							AddToPlayQueue(list.ToArray());
							
							if(player_interface != null)
								player_interface.SetMiniModeIfCommandline ();
						} 
					); 
			}
			else if(ApplicationContext.CommandLine.Files.Count == 1) {
				SafeUri uri = new SafeUri (ApplicationContext.CommandLine.Files[0]);
				TrackInfo track = new UnknownTrackInfo (uri);
				track.MediaAttributes |= TrackMediaAttributes.AudioStream;
				track.MediaAttributes |= TrackMediaAttributes.VideoStream;
				ServiceManager.PlayerEngine.OpenPlay (track);
				
			}
			
			if(player_interface != null)
				player_interface.SetMiniModeIfCommandline ();
		}
		
		
		/// <summary>
		/// Messages other than "Brarodex Execution" are ignored; with a "files" array the files are
		/// queued on a background thread, the now-playing source is selected on the main thread and
		/// the window is raised, otherwise the window is only raised.
		/// </summary>
		public void OnJsonMessageReceived(JsonObject json_obj, uint dwData, IntPtr hwnd)
		{		 
			string service_name = (string) json_obj["service_name"];
			if(service_name == "Brarodex Execution") {
				List<string> files_list = new List<string>();
				if(json_obj.ContainsKey("files")) { // contains -> play_enqueued
					JsonArray files_list_json_array = (JsonArray) json_obj["files"];
					foreach(string f in files_list_json_array)
						files_list.Add(f);
					
					Hyena.ThreadAssist.Spawn(delegate { 
							AddToPlayQueue(files_list.ToArray());
							ThreadAssist.ProxyToMain(ActivateNowPlaying);
							ActivateMainWindow();
						} 
					);

				}
				else
					ActivateMainWindow();
			}			
		}
		
		
		[STAThread]
		private void ActivateMainWindow() {
			IntPtr hwnd = JsonServer.GetMainWindow(); // using "find_child_window" we don't have the handle of the actual window, we have a child
			// If no window is found, nothing is shown or focused.
			if(hwnd != IntPtr.Zero) {				
				// showing window 
				ShowWindowAsync(hwnd, SW_SHOW);
				// bringing window to top and give focus
				SetForegroundWindow(hwnd);
				SwitchToThisWindow(hwnd, true);
			}
		}
		 
		
		/// <summary>
		/// The running instance's message window is found by class and title; if it is missing, the
		/// message is dropped and this process still exits.
		/// </summary>
		private static void SendPlayMessageToRunningWindow(string[] args) {
			IntPtr hwnd = JsonServer.find_child_window("gdkWindowToplevel",null,"rpc_server_child_window");
			if (hwnd != IntPtr.Zero) {
				
				JsonObject json = new JsonObject();
				
				json.Add("service_name","Brarodex Execution");
				bool contains_play_enqueued =  Array.Exists(Environment.GetCommandLineArgs(), new Predicate<String>("--play-enqueued".Equals));
				if(contains_play_enqueued) {
					json.Add ("files",ApplicationContext.CommandLine.Files);
				}
				JsonServer.PostStringMessage(json.ToString(),0,hwnd);
				
			}
		}
		
		/// <summary>
		/// Matches the first source whose type name is NowPlayingSource; if none matches, the
		/// active source is unchanged.
		/// </summary>
		public static void ActivateNowPlaying()
		{
			foreach (Source child_source in ServiceManager.SourceManager.Sources) {
				if (child_source.TypeName == "NowPlayingSource") {
					ServiceManager.SourceManager.SetActiveSource(child_source);
					break;
				}
			}
		}
		
		/// <summary>
		/// Example: launches at t=0 and t=0.4 s; the first clears the queue, enqueues and plays,
		/// while the second (400 ms later) only appends. Because every call resets
		/// last_update_time, a chain of launches each under a second apart keeps appending.
		/// </summary>
		public static void AddToPlayQueue(string[] paths) {
			if(paths.Length <= 0)
				return;
			LibraryImportManager import_manager = ServiceManager.Get<LibraryImportManager>();
			
			
			// Importing track // I can't use directly the async import of a list, because I need the track to put it inside the play queue
			foreach (string path in paths) {
				// A null result means the path is not yet in the library database, so it is
				// imported here on the calling thread.
				DatabaseTrackInfo track = DatabaseTrackInfo.Provider.FetchSingle(DatabaseTrackInfo.GetTrackIdForUri(path));
				if(track == null && import_manager != null) {
					// A failed import is swallowed so the remaining paths are still tried; such a
					// path is skipped when enqueueing.
					try {
						import_manager.DirectImport(path);
					}
					catch (Exception) {
					}
				}
			}
			ThreadAssist.ProxyToMain (delegate {
				import_manager.NotifyAllSources ();
			});
			
			foreach (PlayQueueSource play_queue in ServiceManager.SourceManager.FindSources<PlayQueueSource> ()) {
				
				ThreadAssist.ProxyToMain (delegate {
					TimeSpan time_diff = DateTime.Now - last_update_time;
					last_update_time = DateTime.Now;
					
					if(time_diff.TotalMilliseconds > 1000)
						play_queue.Clear ();	
					
					// Tracks are fetched again after import so newly imported files get their
					// database entries.
					foreach (string path in paths) {
						DatabaseTrackInfo track = DatabaseTrackInfo.Provider.FetchSingle(DatabaseTrackInfo.GetTrackIdForUri(path));
						if(track != null) {
							play_queue.EnqueueTrack(track,false);
						}
					}
					
					play_queue.UpdateCounts ();
					
					// Only a new batch switches to the play queue and starts playback, so appended
					// launches do not interrupt the current track.
					if(time_diff.TotalMilliseconds > 1000) {
						if(ServiceManager.SourceManager.ActiveSource != play_queue)
							ServiceManager.SourceManager.SetActiveSource (play_queue);
						
						// I start playing the last elemnt added
						if(play_queue.TrackModel.Count > 0)
							ServiceManager.PlayerEngine.OpenPlay(play_queue.TrackModel[play_queue.TrackModel.Count -1]);
					}
				});
				
				// Only the first play queue source is filled.
				break;
			}
			
		}
		
		
		
		
				
		/// <summary>
		/// Null messages are dropped and the domain is prefixed; levels are compared by exact
		/// value, so a level with extra flag bits falls to the default Debug branch.
		/// </summary>
		private static void BansheeGLogHandler (string log_domain, GLib.LogLevelFlags log_level, string message)
		{
			if (message == null)
				return;
			
			message = String.Format ("(GLogHandler:{0}) {1}", log_domain, message);
			
			switch (log_level) {
				case GLib.LogLevelFlags.Error:
					Hyena.Log.Commit (Hyena.LogEntryType.Error, message, null, true);
					break;
				case GLib.LogLevelFlags.Warning:
				case GLib.LogLevelFlags.Critical:
					Hyena.Log.Commit (Hyena.LogEntryType.Warning, message, null, false);
					break;
				case GLib.LogLevelFlags.Message:
				case GLib.LogLevelFlags.Info:
					Hyena.Log.Commit (Hyena.LogEntryType.Information, message, null, false);
					break;
				case GLib.LogLevelFlags.Debug:
					// Debug entries, as every level but Error, pass false: only errors are shown
					// to the user.
					Hyena.Log.Commit (Hyena.LogEntryType.Debug, message, null, false);
					break;
				default:
					Hyena.Log.Commit (Hyena.LogEntryType.Debug, message, null, false);
					break;
			}
			
		}
		
		/// <summary>
		/// Same string as the mutex name used in Main.
		/// </summary>
		public override string ClientId {
			get { return "brarodex"; }
		}
	} 
} 
