/*
 * Adds a toolbar action to the host media player that opens a separate 3D browser process
 * ("Immersed") on the selected album and keeps that process, its window and its preferences in
 * step with the host. The constructor registers the action, the animated toolbar button and the
 * preference page; UpdateButton shows or hides the button per source. Triggering the action reads
 * the active source and selection, resolves an album id and category from the database, then
 * either messages an already synchronized window or, on a worker thread, starts the process and
 * polls behind a loading dialog until it synchronizes. The shared json_server carries all
 * messaging, the window check and crash state. UI work is marshalled to the main thread, and
 * `this` is the lock guarding the button state and the dialog handoff.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

using Gtk;

using System.Xml;
using System.Xml.Serialization;
using System.Xml.XPath;

using Mono.Unix;
using Mono.Unix.Native;
using Mono.Addins;
using Hyena;
using Banshee.Gui;
using Hyena.Gui;
using Banshee.Configuration;
using Hyena.Data;
using Hyena.Data.Sqlite;
using Hyena.Json;
using Banshee.ServiceStack;
using Banshee.Sources;
using Banshee.Sources.Gui;
using Banshee.Collection;
using Banshee.Collection.Gui;
using Banshee.PlaybackController;
using Banshee.MediaEngine;
using Banshee.Preferences;
using Banshee.Collection.Database;
using Hyena.Collections;
using ObvaTo;
using Banshee.Database;

namespace Banshee.Brarodex
{
public class BrarodexImmersed
{
	/// <summary>
	/// Fetched when the instance is created; Close sets it to null, so no action or UI call may
	/// follow Close.
	/// </summary>
	private InterfaceActionService action_service = ServiceManager.Get<InterfaceActionService> ();
	private uint ui_manager_id;
	private bool closed = false;
	private ToolItem button;
	
	/// <summary>
	/// Cached copy of AutomaticStartupSchema, refreshed by the preference's change callback in
	/// InstallPreferences.
	/// </summary>
	private bool AutomaticStartup;
	public bool is_button_active = true;
	public bool can_button_active = true;
	
	private Process immersed_process = null;
	
	/// <summary>
	/// Optional subfolder between the host's directory and the executable; when empty, GetExePath
	/// looks next to the host binary.
	/// </summary>
	private string immersed_directory = "";
	/// <summary>
	/// Used both to build the executable name and to find a running instance by process name in
	/// IsProcessAlive.
	/// </summary>
	private string process_name = "brarodex_win32_release";
	
	public BrarodexImmersed ()
	{
		// GTK actions and widgets below may only be touched from the main thread.
		ThreadAssist.AssertInMainThread ();
		// The action's accelerator is "M" and its handler is OnMediaCenter, so the keyboard and
		// the toolbar button take the same path.
		action_service.ViewActions.AddImportant (new ActionEntry("MediaCenterAction", null,
								  "", "M", Catalog.GetString("Browse in 3D with Brarodex Immersed"), OnMediaCenter));
								  
            ui_manager_id = action_service.UIManager.AddUiFromResource ("BrarodexImmersedButton.xml");

		// The widget path must match an element declared in BrarodexImmersedButton.xml loaded just
		// above.
		button = action_service.UIManager.GetWidget ("/HeaderToolbar/SourceActions/MediaCenterButton") as ToolItem;
		
		// The pixbuf is a strip of frames 181x28 each, cycled every 100 ms and restarted every 60
		// seconds.
		Hyena.Widgets.AnimatedImage animated_image = new Hyena.Widgets.AnimatedImage () {
		                                                   Pixbuf = IconTheme.Default.LoadIcon ("immersed-animation", 22, IconLookupFlags.NoSvg),
										                   FrameHeight = 28,
										                   FrameWidth = 181,
										                   Active = true,
										                   UpdateFrequency = 100,
										                   Loop = true,
										                   LoopInterval = 60000 };
	    	animated_image.Load ();
		// The tool item wraps a Gtk.Button; if its child is some other widget the default image
		// stays.
		Gtk.Button gtk_button = (button as Gtk.Bin).Child as Gtk.Button;
		
		if (gtk_button != null)
		{
			gtk_button.Image = animated_image;
		}
		
		InstallPreferences ();
		
		this.AutomaticStartup = AutomaticStartupSchema.Get ();
	}
	
	/// <summary>
	/// Does nothing when the executable is missing; otherwise opens the UI straight away when
	/// automatic startup is on, or just pre-launches the process on a worker thread so a later
	/// launch finds it running.
	/// </summary>
	public void Startup ()
	{
		string exe_path = GetExePath ();
		
		if (exe_path == null)
		{
			return;
		}
		
		if (AutomaticStartup)
		{
			OnMediaCenter (this, null);
		}
		else
		{
			Hyena.ThreadAssist.Spawn (delegate { SpawnImmersedProcess (); });
		}
	}
	
	/// <summary>
	/// Builds the path from the host's own executable location, e.g. host in /opt/app gives
	/// /opt/app/brarodex_win32_release.exe; returns null unless that file exists, which callers
	/// treat as "feature unavailable".
	/// </summary>
	public string GetExePath ()
	{
		string bansheeLocation = Process.GetCurrentProcess ().MainModule.FileName;
		
		if (bansheeLocation == null)
		{
			return null;
		}
		   
		bansheeLocation = System.IO.Path.GetDirectoryName (bansheeLocation);
			     
		string exe = bansheeLocation;
		if (immersed_directory.Length > 0) {
			exe = Paths.Combine (exe, immersed_directory);
		}
		exe = Paths.Combine (exe, process_name + ".exe");
		
		if (File.Exists (exe))
		{
			return exe;
		}
		else
		{
			return null;
		}
	} 
	
	/// <summary>
	/// Sensitivity is read under the lock because can_button_active is public and may be written
	/// from other threads.
	/// </summary>
	public void DisplayButton () 
	{
		ThreadAssist.ProxyToMain (delegate {
			lock (this) {
				button.Sensitive = can_button_active;
			}
			button.Show ();
		});
	}

	public void HideButton ()
	{
		ThreadAssist.ProxyToMain (delegate {
			lock (this) {
				button.Sensitive = can_button_active;
			}
			button.Hide ();
		});
	}
	
	/// <summary>
	/// Process.Close only releases the handle; it does not end the external program. UI removal and
	/// the closed flag happen later on the main thread.
	/// </summary>
	public void Close ()
	{
		if (closed) {
			return;
		}
		
		if (immersed_process != null)
		{
			immersed_process.Close ();
		}
		
		ThreadAssist.ProxyToMain (delegate {
			action_service.UIManager.RemoveUi (ui_manager_id);
			action_service = null;
			closed = true;
		});
	}

	void OnMediaCenter (object o, EventArgs args)
	{
		int album_id;
		string album_category;
		string source_id;
		
		GetSelectedAlbum (out album_id, out album_category, out source_id);
		
		LaunchImmersed (album_id, album_category, source_id);
	}
	
	/// <summary>
	/// Picks one track to derive the album from: with exactly one item selected in the video
	/// library or one of its children, the first non-null selected item; otherwise the model's
	/// first row. With no track model source, track_id stays 0, which matches no track, so
	/// GetAlbumId returns -1.
	/// </summary>
	private void GetSelectedAlbum (out int album_id, out string album_category, out string source_id)
	{
		int track_id = 0;
		
		Source source = ServiceManager.SourceManager.ActiveSource;
		
		source_id = source.UniqueId;
		
		ITrackModelSource cur_track_model_source = source as ITrackModelSource;
		Hyena.Collections.Selection selection = source is ITrackModelSource ? (source as ITrackModelSource).TrackModel.Selection : null;
			
		if (selection != null)
		{
			int count = selection.Count;
			bool is_one_track_selected = selection.Count == 1;
			bool is_video = false;
			
			if (ServiceManager.SourceManager.VideoLibrary != null)
			{
				is_video = source.UniqueId == ServiceManager.SourceManager.VideoLibrary.UniqueId ||
						   (source.Parent != null &&
						   (source.Parent.UniqueId == ServiceManager.SourceManager.VideoLibrary.UniqueId));
			}
			
			DatabaseTrackInfo track = null;
			
			if (is_one_track_selected && is_video)
			{
				TrackListModel tlm = cur_track_model_source.TrackModel;
				foreach (DatabaseTrackInfo item in tlm.SelectedItems)
				{
					if (item != null)
					{
						track_id = item.TrackId;
						break;
					}
				}
			}
			else
			{
				TrackListModel tlm = cur_track_model_source.TrackModel;
				track = tlm [0] as DatabaseTrackInfo;
				if (track != null)
				{
					track_id = track.TrackId;
				}
			}
		}
		
		// The category is taken from the source here. The category that GetAlbumId finds lands in
		// found_category and is not used.
		BansheSourcesServer.GetSourceCategory (source, out album_category);
		string found_category = "";
		
		album_id = GetAlbumId (track_id, out found_category);
	}
	
	/// <summary>
	/// Looks first in AlbumExt for the album and its category; if no row matches, falls back to
	/// CoreAlbums and reports the category as "Video". No row in either, or any exception, yields
	/// -1 and an empty category.
	/// </summary>
	private int GetAlbumId (int track_id, out string album_category)
	{
		try
		{
			string query = String.Format("select AlbumExt.AlbumId as AlbumId, AlbumExt.Category as Category from AlbumExt inner join CoreTracks on (CoreTracks.AlbumID = AlbumExt.AlbumID and CoreTracks.TrackID = {0})", track_id);
	      	ServiceManager.DbConnection.Execute(query);
    	    	using (HyenaDataReader reader = new HyenaDataReader(ServiceManager.DbConnection.Query(query))) {
        	       	while (reader.Read()) {
        	       		int album_id_tmp = Int32.Parse(reader.Reader["AlbumId"].ToString());
        	       		album_category = reader.Reader["Category"].ToString();               	      	
        	      		return album_id_tmp;
		        }
		}
	  	
			query = String.Format("select CoreAlbums.AlbumId as AlbumId from CoreAlbums inner join CoreTracks on (CoreTracks.AlbumID = CoreAlbums.AlbumID and CoreTracks.TrackID = {0})", track_id);
	      	ServiceManager.DbConnection.Execute(query);
    	    	using (HyenaDataReader reader = new HyenaDataReader(ServiceManager.DbConnection.Query(query))) {
        	       	while (reader.Read()) {
        	       		int album_id_tmp = Int32.Parse(reader.Reader["AlbumId"].ToString());
        	       		album_category = "Video";
        	      		return album_id_tmp;
		       	}
		}
		}
		catch (Exception e)
		{
			Console.WriteLine("ERR:" + e.Message);
		}
		
		album_category = "";
		return -1;
	}

    	/// <summary>
    	/// Refreshes window synchronization first, then starts the process only if neither the
    	/// cached handle nor a process-name lookup finds it running.
    	/// </summary>
    	public void SpawnImmersedIfNotFound ()
	{
		FindImmersedWindow ();
		
		if (!IsProcessAlive ())
		{
			SpawnImmersedProcess ();
		}
	}
	
	/// <summary>
	/// A synchronized window is activated on the calling thread; otherwise the wait-and-spawn loop
	/// runs on a worker thread so the caller is not blocked.
	/// </summary>
	public void LaunchImmersed (int album_id, string album_category, string source_id)
	{
		try
		{
		BrarodexService.json_server.CheckWindowSyncronization ();
		if (BrarodexService.json_server.IsSyncronized ())
		{
				ActivateImmersed (album_id, album_category, source_id);
			}
			else 
			{
				Hyena.ThreadAssist.Spawn (delegate { SpawnImmersed (album_id, album_category, source_id); });
		}
		}
		catch (Exception ex)
		{
			Console.WriteLine ("[LaunchImmersed ERR] : " + ex.Message);
		}
	}

	/// <summary>
	/// Stops the host player before handing over, then sends one "set_application_visible" message
	/// with the selection and settings, focuses the window and pushes the source list.
	/// </summary>
	public void ActivateImmersed (int album_id, string album_category, string source_id) 
	{	
		ServiceManager.PlayerEngine.Close (true);
	
		JsonObject core_settings = new JsonObject ();
		core_settings.Add ("spdif", ConfigurationClient.Get<bool> ("player_engine", "spdif_enabled", false));
		core_settings.Add ("hwdecoding", ConfigurationClient.Get<bool> ("player_engine", "hwdecoding_enabled", false));
		JsonObject message = new JsonObject ();
		message.Add ("query_id", 0);
		message.Add ("core_settings", core_settings);
		message.Add ("album_id", album_id.ToString ());
		message.Add ("category", album_category);
		message.Add ("source_id", source_id);
		// Preference indexes are zero-based and sent one-based: the default resolution 1 ("720")
		// goes out as 2.
		message.Add ("resolution", ResolutionSchema.Get () + 1);
		message.Add ("antialiasing", AntialiasingSchema.Get () + 1);
		message.Add ("background", BackgroundSchema.Get () + 1);
		// Scales the 0–100 host volume to 0–7 with integer division, e.g. 50 gives 350 / 100 = 3.
		message.Add ("volume", (PlayerEngineService.VolumeSchema.Get () * 7) / 100);
		message.Add ("disable_3d_menu", true);
		
		BrarodexService.json_server.SendMessage ("set_application_visible", message);
		
		BrarodexService.json_server.SetFocus ();
		
		BansheSourcesServer.Instance.SendBansheeSources ("MediaSources");
	}
	
	/// <summary>
	/// Runs on a worker thread. Resetting the crash state first lets SpawnImmersedProcess try again
	/// after an earlier crash.
	/// </summary>
	private void SpawnImmersed (int album_id, string album_category, string source_id)
	{
	    BrarodexService.json_server.ResetCrashedState ();
		SpawnImmersedIfNotFound ();
		
		LoadingDialog loading_dialog = null;
		
		// The dialog is created inside the lock so the polling loop below sees either null or a
		// finished object; Run then blocks the main loop until the dialog closes.
		ThreadAssist.ProxyToMain (delegate { lock (this) { loading_dialog = new LoadingDialog (); }
			loading_dialog.WindowPosition = Gtk.WindowPosition.Center;
			loading_dialog.Run ();
		});
		
		// Polls every 500 ms. Exits on a crash, showing the error; on the user closing the dialog;
		// or on synchronization, after which the window is activated.
		while (true) 
		{
			lock (this)
			{
				if (loading_dialog == null) 
				{
					Thread.Sleep (10);
					continue;
				}
			}
			
			if (BrarodexService.json_server.ImmersedHasCrashed ())
			{
			    ThreadAssist.ProxyToMain (delegate {
			        ShowCrashDialog (loading_dialog);
			        loading_dialog.Destroy ();
			        BrarodexService.json_server.ResetCrashedState ();
			    });
			    return;
			}
			
			if (loading_dialog.IsClosed ())
			{
				ThreadAssist.ProxyToMain (delegate { loading_dialog.Destroy (); });
				return;
			}
			
			// Restarts the process if it died while waiting, as long as no crash has been
			// reported.
			SpawnImmersedIfNotFound ();
			System.Threading.Thread.Sleep(500);
			BrarodexService.json_server.CheckWindowSyncronization ();
			if (BrarodexService.json_server.IsSyncronized ())
			{
				break;
			}
		}
		
		// Activation and dialog teardown run together on the main thread, after the loop has
		// confirmed synchronization.
		ThreadAssist.ProxyToMain (delegate { ActivateImmersed (album_id, album_category, source_id); loading_dialog.Destroy (); });
	}
	
	/// <summary>
	/// Modal error dialog parented to the loading dialog; it blocks until dismissed and is then
	/// destroyed.
	/// </summary>
	private void ShowCrashDialog (Widget parent)
	{
	    ErrorDialog d = new ErrorDialog ("Unable to run {0} Immersed.",
	        "This may be due to a driver or graphic card problem.",
	        "For more info please refer to our", "http://www.vendor.example/support/faq", "FAQ");
	    d.Parent = parent;
	    d.Run ();
	    d.Destroy ();
	}
	
	/// <summary>
	/// Reuses the cached Process when its id still maps to a live process; GetProcessById throws
	/// when no such process exists, which clears the cache.
	/// </summary>
	public bool IsProcessAlive ()
	{
		//if our process has exited then immersed_process is probably not
		//set to null, but we know it is no longer running.
		if (immersed_process != null)
		{
			try
			{
				//check if our process still exists
				Process immersed_process_new = Process.GetProcessById (immersed_process.Id);
				if (immersed_process_new != null && immersed_process.Id == immersed_process_new.Id && !immersed_process_new.HasExited)
				{
					return true;
				}
			}
			catch (Exception e)
			{
				immersed_process = null;
			}
		}
		
		//there is the chance that someone started immersed manually so.
		//lets check again by looking at running processes.
		immersed_process = null;
		// Any exception from the name lookup leaves immersed_process null, so the method reports
		// not alive.
		try
		{
			Process[] processes = Process.GetProcessesByName (process_name);
			if (processes.Length > 0)
			{
				// When several instances share the name, only the first returned is tracked.
				immersed_process = processes [0];
			}
		}
		catch (Exception e)
		{
		}
		
		return immersed_process != null;
	}
	
	/// <summary>
	/// Skips launching while a crash is flagged, so a crashing process is not restarted until
	/// ResetCrashedState is called.
	/// </summary>
	public void SpawnImmersedProcess ()
	{
		if (!IsProcessAlive () && !BrarodexService.json_server.ImmersedHasCrashed ())
		{
			string application = GetExePath ();
			try 
			{
				ProcessStartInfo info;
				// The assets path in the arguments is relative, so the working directory is set to
				// the executable's folder for it to resolve there.
				info = new ProcessStartInfo (application, "-level scene4 -assetslocation ..\\immersed\\ ");
				info.WorkingDirectory = System.IO.Path.GetDirectoryName (application);
				
				immersed_process = Process.Start (info);
			} 
			catch (Exception e)
			{
			}
		}
	}
	
	public void FindImmersedWindow ()
	{
		lock (this)
		{
			BrarodexService.json_server.CheckWindowSyncronization ();	
		}
	}
	
	/// <summary>
	/// The button is shown only when the executable exists and the source is one the sources server
	/// accepts.
	/// </summary>
	public void UpdateButton (Source source)
	{
		if (GetExePath () == null)
		{
			HideButton ();
			return;
		}

		if (BansheSourcesServer.IsValidSource (source))
		{
			DisplayButton ();
		}
		else 
		{
			HideButton ();
		}
	}
	
	
	/// <summary>
	/// Array order is the stored index: the schemas store positions in these arrays and the combo
	/// boxes show them in the same order.
	/// </summary>
	private static string [] Resolution_names =  { "1080", "720", "576", "480" };
	
	private static string [] Antialiasing_names = { "High", "Medium", "Low", "Off" };
	
	private static string [] Background_names = { "Metal", "Classic Pattern", "Nebula", "Night" };
	
	/// <summary>
	/// Stored range is 0 to 3; default 1 selects "720".
	/// </summary>
	public static readonly SchemaEntry<int> ResolutionSchema = new SchemaEntry<int> (
		"Immersed", "display_resolution",
		1,
		0, Resolution_names.Length - 1,
		"Resolution",
		"Display resolution to use"
	);
	
	/// <summary>
	/// Default 3 selects "Off".
	/// </summary>
	public static readonly SchemaEntry<int> AntialiasingSchema = new SchemaEntry<int> (
		"Immersed", "display_antialiasing",
		3,
		0, Antialiasing_names.Length - 1,
		"Smoothing",
		"Amount of smoothing (antialiasing) to use"
	);
	
	/// <summary>
	/// Default 0 selects "Metal".
	/// </summary>
	public static readonly SchemaEntry<int> BackgroundSchema = new SchemaEntry<int> (
		"Immersed", "display_background",
		0,
		0, Background_names.Length - 1,
		"Background image",
		"Image to display behind the Video Wall"
	);
	
	public static readonly SchemaEntry<bool> AutomaticStartupSchema = new SchemaEntry<bool> (
		"Immersed", "automatic_startup",
		false,
		false, true,
		"Automatic startup",
		"Automatically switch to Immersed UI upon startup"
	);
	
	private Preferences.PreferenceBase display_resolution_preference;
	private Preferences.PreferenceBase display_antialiasing_preference;
	private Preferences.PreferenceBase display_background_preference;
	
	private Preferences.PreferenceBase automatic_startup_preference;
	
	/// <summary>
	/// Builds the "immersed" page with a display section and a startup section, and subscribes to
	/// widget adapter installation so the integer preferences get combo boxes instead of default
	/// widgets.
	/// </summary>
	private void InstallPreferences ()
	{
		Banshee.Preferences.PreferenceService service = ServiceManager.Get<Banshee.Preferences.PreferenceService>();
		
		if (service == null)
		{
			return;
		}
		
		service.InstallWidgetAdapters += OnPreferencesServiceInstallWidgetAdapters;
		
		Preferences.Page page = new Preferences.Page ("immersed", "Immersed", 1);
		service.Add (page);
		
		Preferences.Section display_section = new Preferences.Section ("display", "Display", 1);
		page.Add (display_section);
		display_resolution_preference = service ["immersed"]["display"].Add (
			new SchemaPreference<int> (ResolutionSchema, Catalog.GetString ("Resolution"), Catalog.GetString ("Display resolution to use")));
		display_antialiasing_preference = service ["immersed"]["display"].Add (
			new SchemaPreference<int> (AntialiasingSchema, Catalog.GetString ("Smoothing"), Catalog.GetString ("Amount of smoothing (antialiasing) to use")));
		display_background_preference = service ["immersed"]["display"].Add (
			new SchemaPreference<int> (BackgroundSchema, Catalog.GetString ("Background image"), Catalog.GetString ("Image to display behind the Video Wall")));
			
		Preferences.Section startup_section = new Preferences.Section ("startup", "Startup", 2);
		page.Add (startup_section);
		automatic_startup_preference = service ["immersed"]["startup"].Add (
			new SchemaPreference<bool> (AutomaticStartupSchema, Catalog.GetString ("Automatic startup"), 
			Catalog.GetString ("Automatically switch to Immersed UI upon startup"),
				delegate { 
					// Keeps the cached flag current so Startup sees a change made in the dialog
					// without a restart.
					this.AutomaticStartup = AutomaticStartupSchema.Get ();
				}));
	} 
	
	/// <summary>
	/// Removes the page and the adapter handler installed by InstallPreferences; returns early when
	/// either the service or the page is missing.
	/// </summary>
	private void UninstallPreferences ()
	{
		Banshee.Preferences.PreferenceService service = ServiceManager.Get<Banshee.Preferences.PreferenceService>();

		if (service == null)
		{
			return;
		}
		
		Page immersed_page = service ["immersed"];
		if (immersed_page == null)
		{
			return;
		}
		
		service.Remove (immersed_page);
		service.InstallWidgetAdapters -= OnPreferencesServiceInstallWidgetAdapters;
	}
	
	/// <summary>
	/// Swaps each integer preference's widget for a combo over its name array; Changed writes the
	/// selected index back, and the initial Active is taken from the stored value.
	/// </summary>
	private void OnPreferencesServiceInstallWidgetAdapters (object o, EventArgs args)
	{
		PreferenceService service = ServiceManager.Get<PreferenceService> ();
		
		if (service == null)
		{
			return;
		}

		Banshee.Preferences.Page page = service ["immersed"];
		if (page == null)
		{
			return;
		}
		
		Banshee.Preferences.Section display_section = page ["display"];
		if (display_section == null)
		{
			return;
		}

		ComboBox resolution_widget = new ComboBox (Resolution_names);
		resolution_widget.Changed += delegate (object sender, EventArgs e) {
			((Preference<int>)display_section [ResolutionSchema.Key]).Value = resolution_widget.Active;
		};
		// The widget is attached before Active is set, so the Changed write that setting Active
		// may trigger stores the same value it just read.
		display_section [ResolutionSchema.Key].DisplayWidget = resolution_widget;
		((ComboBox)display_section [ResolutionSchema.Key].DisplayWidget).Active = ((Preference<int>)display_section [ResolutionSchema.Key]).Value;
		
		ComboBox antialiasing_widget = new ComboBox (Antialiasing_names);
		antialiasing_widget.Changed += delegate (object sender, EventArgs e) {
			((Preference<int>)display_section [AntialiasingSchema.Key]).Value = antialiasing_widget.Active;
		};
		display_section [AntialiasingSchema.Key].DisplayWidget = antialiasing_widget;
		((ComboBox)display_section [AntialiasingSchema.Key].DisplayWidget).Active = ((Preference<int>)display_section [AntialiasingSchema.Key]).Value;
		
		ComboBox background_widget = new ComboBox (Background_names);
		background_widget.Changed += delegate (object sender, EventArgs e) {
			((Preference<int>)display_section [BackgroundSchema.Key]).Value = background_widget.Active;
		};
		display_section [BackgroundSchema.Key].DisplayWidget = background_widget;
		((ComboBox)display_section [BackgroundSchema.Key].DisplayWidget).Active = ((Preference<int>)display_section [BackgroundSchema.Key]).Value;

	}
}

}
