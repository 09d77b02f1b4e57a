/*
 * Plugs the Brarodex features into the player as an extension service. Initialize must run first:
 * it creates every static server and manager and hooks player, source and shutdown events.
 * DelayedInitialize then starts the JSON server and Immersed, and OnStartupFinished starts stats,
 * schedules activity registration and starts the radio fetcher. Player events count how long the
 * current track has actually played, and OnPlaybackFinished converts that count into a playback
 * stat. Dispose closes some of the servers and unhooks the source, player and startup events.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Management;

using Mono.Unix;
using Mono.Addins;

using Hyena;
using Banshee.Base;
using Banshee.Services;
using Banshee.Sources;
using Banshee.Library;
using Banshee.Streaming;
using Banshee.Configuration;
using Banshee.Collection;
using Banshee.Playlist;
using Banshee.PlaybackController;

using Banshee.MediaEngine;
using Banshee.Collection.Database;
using Banshee.Collection.Gui;

using Banshee.ServiceStack;
using Banshee.WebBrowser;

using Banshee.Gui;

using Banshee.Brarodex;
using Hyena.Gui;
using Gtk;
using Gdk;
using Brarodex;
using ObvaTo;
using Hyena.Json;

namespace Banshee.Brarodex
{
    public class BrarodexService : IExtensionService, IDisposable, IDelayedInitializeService
    {			
        private bool disposed;
		
		/// <summary>
		/// These are static so other classes, such as BrarodexJsonServer reading settings_server,
		/// can reach them. They stay null until Initialize runs.
		/// </summary>
		public static BrarodexImmersed Immersed = null;
		public static BrarodexJsonServer json_server = null;
		public static ArtCoversServer art_covers = null;
		public static AudioDatabaseServer audio_server = null;
        public static FilmDatabaseServer film_server = null;
        public static BrarodexRadioFetcher radio_fetcher = null;
        public static LastPlayPosition last_play_position_server = null;
		public static TVSeriesDatabaseServer tvseries_server = null;	
		public static ScannerMonitor scanner_monitor = null;
		public static PlaybackServer playback_server = null;
		public static ContentProviderServer content_provider_server = null;
		public static SettingsServer settings_server = null;
		
		public static CoversManager Covers = null;
		public static ProvidersManager Providers = null;
		
        public static XmlRpcServer rpc_server = null;
	
		public static Banshee.Brarodex.Stats.StatsManager Stats = null;
		public static Banshee.Brarodex.Stats.ActivityManager Activity = null;
		
		public static readonly SchemaEntry<bool> EnabledSchema = new SchemaEntry<bool> (
				"plugins.brarodex", "enabled",
				true, "Plugin enabled", "Brarodex plugin enabled"
			);
		
        public BrarodexService ()
        {
        }
		
        public void DelayedInitialize ()
        {
			// Depends on IExtensionService.Initialize having already assigned json_server and
			// Immersed; otherwise these calls dereference null.
			json_server.Startup ();
			Immersed.Startup ();
        }
		
		void IExtensionService.Initialize ()
		{
            json_server = new BrarodexJsonServer();
            rpc_server = new XmlRpcServer();
			art_covers = new ArtCoversServer();
			audio_server = new AudioDatabaseServer();
			playback_server = new PlaybackServer();
			film_server = new FilmDatabaseServer();
			last_play_position_server = new LastPlayPosition();
			tvseries_server = new TVSeriesDatabaseServer();			
			radio_fetcher = new BrarodexRadioFetcher();			
			content_provider_server = new ContentProviderServer();			
			settings_server = new SettingsServer();			
			
            Stats = new Banshee.Brarodex.Stats.StatsManager ();
            Activity = new Banshee.Brarodex.Stats.ActivityManager ();
			Immersed = new BrarodexImmersed ();
			
			Covers = new CoversManager ();
			Providers = new ProvidersManager ();
			
            scanner_monitor = new ScannerMonitor();
			
			Log.Information("Automatic Update system started.");
			
			TrackInfo.PlaybackFinished += OnPlaybackFinished;
			ServiceManager.SourceManager.ActiveSourceChanged += OnActiveSourceChanged;
			ServiceManager.PlayerEngine.ConnectEvent (OnPlayerEvent, PlayerEvent.Iterate);			
			ServiceManager.PlayerEngine.ConnectEvent (OnPlayerEvent, PlayerEvent.StateChange);

			Banshee.ServiceStack.Application.ShutdownRequested += OnShutdownRequested;
            ServiceManager.StartupFinished += OnStartupFinished;
		}
		
        public void OnStartupFinished(object sender, EventArgs e)
        {
            // The handler removes itself first, so the startup work below runs only once.
            ServiceManager.StartupFinished -= OnStartupFinished;

            Stats.Startup();
            RegisterActivityJob job = new RegisterActivityJob();
            ServiceManager.JobScheduler.Add(job);
            
            radio_fetcher.Initialize ();
        }

		string IService.ServiceName {
			get { return "BrarodexService"; }
		}
		
		public void Dispose ()
		{
			json_server.Close ();
			rpc_server.Close ();
			Immersed.Close ();
			art_covers.Close();
			content_provider_server.Close();
			
			ServiceManager.SourceManager.ActiveSourceChanged -= OnActiveSourceChanged;
			ServiceManager.PlayerEngine.DisconnectEvent (OnPlayerEvent);
            ServiceManager.StartupFinished -= OnStartupFinished;
		}

        private bool OnShutdownRequested()
        {
			// Records a Quit navigation event and then flushes the listening time counted so far.
			// The empty TrackInfo passed in is ignored, because OnPlaybackFinished uses
			// last_track.
			Stats.RegisterNavigationEvent("Quit", 
					Banshee.Brarodex.Stats.StatEventValue.start, DateTime.Now);
			OnPlaybackFinished(new TrackInfo (), 0);
			return true;
		}
		
		/// <summary>
		/// Play-time tracking state: last_timer is the time of the previous player event, duration
		/// holds the milliseconds counted for last_track, and all three are reset on each state
		/// change.
		/// </summary>
		private DateTime last_timer;
		private double duration;
		private TrackInfo last_track;
		
		private void OnPlayerEvent (PlayerEventArgs args)
		{
			lock (this)
			{
				if (args.Event == PlayerEvent.Iterate)
				{
					// Only gaps shorter than one second are added, so pauses and stalls do not
					// count. For example, ticks at 0, 500 and 3500 ms add 500 and then skip the
					// 3000 ms gap, leaving duration at 500.
					double elapsed = (DateTime.Now-last_timer).TotalMilliseconds;
					if (elapsed < 1000) duration += elapsed;
					last_timer = DateTime.Now;
				}
				if (args.Event == PlayerEvent.StateChange)
				{
					// A state change starts counting again for the current track, so time counted
					// before it is discarded unless OnPlaybackFinished has already used it.
					last_track = ServiceManager.PlayerEngine.CurrentTrack;
					last_timer = DateTime.Now;
					duration = 0;
				}
			}
		}

		private void OnActiveSourceChanged (SourceEventArgs args)
		{
            Stats.RegisterNavigation(args.Source);

			Immersed.UpdateButton (args.Source);
			
		}

		public void OnPlaybackFinished (TrackInfo track, 
                                        double percentCompleted)
		{
			// Milliseconds are truncated to whole seconds, so 1999 ms gives 1 s and anything under
			// 1000 ms registers nothing.
			int seconds = (int)(duration/1000);
			if(seconds > 0) RegisterTrack(last_track, seconds);
			last_track = null;
			last_timer = DateTime.Now;
			duration = 0;
		}

		/// <summary>
		/// The duration parameter, in seconds, shadows the millisecond field of the same name.
		/// </summary>
		private void RegisterTrack (TrackInfo track, int duration)
		{
			if (track == null) return;
			PlaybackDetails details = new PlaybackDetails();
			
			details.artist = track.ArtistName; 
			details.collection = track.AlbumTitle;
              
			details.year = track.Year; 
			details.artist = track.ArtistName; 
			details.entry = track.TrackTitle; 
			details.language = "N/A"; 
			details.source =  track.IsLive ? "Stream" : "Local";
			// A live stream with no album title uses its URI string as the collection.
			if (track.IsLive && details.collection == null) 
			   details.collection = track.Uri.ToString();
			
			 // video track : playback informations are managed by the video identifier
			if ((track.MediaAttributes & TrackMediaAttributes.VideoStream) != 0) 
			{
				if (ServiceManager.Contains ("VideoIdentifierService"))
						return;
			}
			else
			{
				details.tags    = new string[]{track.Genre};
                Stats.RegisterPlaybackEvent("music", duration, details);
			}
		}
	}
}
