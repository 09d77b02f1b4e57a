/*
 * Extension service that schedules two one-off tasks after startup. After five seconds it offers
 * an import prompt if both the music and video libraries are empty. After fifteen seconds it
 * queues an UpdateSystemJob. It also keeps the path of an installer the user chose to run later
 * and starts it when the service is disposed.
 */
using System;
using System.Diagnostics; 
using System.Threading;
using Gtk;
using Mono.Unix;

using Hyena;
using Hyena.Jobs;

using Banshee.Gui;
using Banshee.Base;
using Banshee.Sources;
using Banshee.Collection;
using Banshee.MediaEngine;
using Banshee.Configuration;
using Banshee.Library;
using Banshee.Library.Gui;
using Banshee.ServiceStack;
using Banshee.Brarodex;

using Timer = System.Timers.Timer;
using ElapsedEventArgs = System.Timers.ElapsedEventArgs;
using ElapsedEventHandler = System.Timers.ElapsedEventHandler;
namespace Banshee.UpdateSystem
{
	
	public class UpdateSystemService : IExtensionService, IDisposable
	{
	
		public static readonly SchemaEntry<bool> EnabledSchema = new SchemaEntry<bool>(
            "plugins.update_system", "enabled",
            true,
            "Plugin enabled", "Update System plugin enabled"
        );
		 private static EventHandler import_dialog_delegate;
		
		/// <summary>
		/// Set by DownloadedFile when the user picks Later, and cleared once started so it runs
		/// only once.
		/// </summary>
		public static string execute_on_exit;
		
		public void Dispose()
        {
			if (execute_on_exit != null) {
				Process.Start(execute_on_exit);
				execute_on_exit = null;
			}
		}
		
		public UpdateSystemService() {
			
		}
		
		void IExtensionService.Initialize ()
        {
			Timer timer_import = new Timer();
			timer_import.Interval = 5000;
			// Elapsed is raised on a pool thread. The handler checks Enabled and stops the timer
			// before working, so a later tick finds Enabled false and does nothing.
			timer_import.Elapsed+=delegate {
				if (timer_import!=null && timer_import.Enabled) {
					timer_import.Stop();
					CheckImport();
					timer_import.Dispose();
					timer_import = null;
				}
			};
            timer_import.Start();
			
			Timer timer_update = new Timer();
			timer_update.Interval = 15000;
			timer_update.Elapsed+=delegate {
				if (timer_update!=null && timer_update.Enabled) {
					timer_update.Stop();
					InitializeService();
					timer_update.Dispose();
					timer_update = null;
				}
			};
            timer_update.Start();
        }
		
		private void CheckImport() {
			// The checkbox in ImportDialog sets this flag.
			if (ConfigurationClient.Get<bool> ("plugins.update_system", "never_show_import", false) == true) {
				return ;
			}
			if (ServiceManager.SourceManager.MusicLibrary.Count == 0 && ServiceManager.SourceManager.VideoLibrary.Count == 0) { 
				bool focus = false;
				// The window's focus is read on the GTK thread; this runs on a timer's thread.
				while (!focus) {
					ThreadAssist.BlockingProxyToMain (delegate { focus = ServiceManager.Get<GtkElementsService> ().PrimaryWindow.HasToplevelFocus; });
					// Retries every three seconds until the main window has focus, so the prompt
					// waits for the user to be at the window.
					if (!focus)
						System.Threading.Thread.Sleep (3000);
				}
  				if (import_dialog_delegate == null) {
					import_dialog_delegate = OnImportDialog;
				}
           		Gtk.Application.Invoke (import_dialog_delegate);			
			}
		}

        private static void OnImportDialog (object o, EventArgs args)
        {
			
			ImportDialog import_dialog = new ImportDialog();
			
			ResponseType result = (ResponseType)import_dialog.Run ();
				switch ((int)result) {
				    case (int)ResponseType.DeleteEvent:
				        break;
					case (int)ResponseType.Cancel:
						break;
					case (int)ResponseType.Ok:
						// The prompt is hidden rather than destroyed while the library import
						// dialog runs; it is destroyed after the switch for every answer.
						import_dialog.Hide();
						Banshee.Library.Gui.ImportDialog dialog = new Banshee.Library.Gui.ImportDialog ();
						ResponseType response = dialog.Run ();
			
            			IImportSource source = dialog.ActiveSource;
			
            			dialog.Destroy ();
			
			            // Importing starts only when the user confirmed the library dialog, and it
			            // uses the source chosen there.
			            if (response == ResponseType.Ok) {
			              source.Import ();
			            }
						break;
				}
			import_dialog.Destroy();
		}
			
		private void InitializeService() {

			Log.Information ("Automatic Update system started.");
			
			// Each startup queues exactly one job, whose Run checks, downloads and installs in
			// that order.
			ServiceManager.JobScheduler.Add (new UpdateSystemJob());
		}
		
		string IService.ServiceName {
            get { return "UpdateSystemService"; }
        }
	}
}
