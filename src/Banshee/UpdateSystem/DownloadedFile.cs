/*
 * Holds one downloaded update and installs it. A patch is a cabinet archive: it is unpacked into
 * the application prefix, and its version string is then written to a version file. A full
 * installer is instead offered to the user through a confirmation dialog. Install takes the
 * running job so status and progress reach it. The job reference and the file counters are static
 * so the cabinet callback can reach them, which means only one install should run at a time.
 */
using System;
using System.IO;
using Mono.Unix;
using Banshee.ServiceStack;
using Banshee.Gui;
using Gtk;
using GLib;
using CabLib;
using Hyena;
using Hyena.Jobs;

namespace Banshee.UpdateSystem
{
	public class DownloadedFile {
		
		public bool is_patch;
		public string filename;
		public string version;
		public string version_file;
		
		private UpdateSystemConfirmationDialog dialog;
		
		private static SimpleAsyncJob update_job = null;
		
		public DownloadedFile(string file, bool patch, string ver, string ver_file) {
			filename = file;
			is_patch = patch;
			version = ver;
			version_file = ver_file;
		}
		
		/// <summary>
		/// Returns 0 after a patch installs, -1 on failure, and 1 once an installer prompt is
		/// queued. Any non-zero result stops the caller's loop, so files listed after an installer
		/// wait for a later run.
		/// </summary>
		public int Install(SimpleAsyncJob parent_job) {
			
			try {
				update_job = parent_job; 
		
				if (is_patch) {
					if (InstallPatch() < 0) {
						return -1;
					}
				} else {
					InstallInstaller();
					return 1;
				}
			} catch (Exception e) {
				return -1;
			}
			return 0;
		}
		
		protected void InstallInstaller () {
			// Runs on the job's thread, not the GTK thread. It polls every five seconds until the
			// main window has focus or a cancel is requested.
			while (!update_job.IsCancelRequested && !ServiceManager.Get<GtkElementsService> ().PrimaryWindow.HasToplevelFocus ) {
				System.Threading.Thread.Sleep (5000);
			}
			if (update_job.IsCancelRequested) {
				return;
			}
			// The dialog runs on the GTK main loop, so Install returns before the user answers.
			Gtk.Application.Invoke (delegate {
			
			dialog = new UpdateSystemConfirmationDialog();
			dialog.file_to_install = filename;
			
			ResponseType result = (ResponseType)dialog.Run ();
				switch ((int)result) {
				    case (int)ResponseType.DeleteEvent:
				        break;
					case (int)ResponseType.Cancel:
						break;
					case (int)ResponseType.No:
						OnLaterClicked();
						break;
					case (int)ResponseType.Ok:
						OnUpdateClicked();
						break;
				}
            	
          
			dialog.Destroy();
			});			
		}
		
		private void OnUpdateClicked() {
			System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo(dialog.file_to_install, "");
			dialog.Destroy();
			System.Diagnostics.Process.Start(startInfo);
			// The process ends here, so for Accept the Destroy after the switch is never reached.
			System.Diagnostics.Process.GetCurrentProcess().Kill();
		}
		
		private void OnLaterClicked() {
			// UpdateSystemService.Dispose starts this path when the application shuts down.
			UpdateSystemService.execute_on_exit = dialog.file_to_install;
		}
		
		protected int InstallPatch () {
			int result = -1;
			try {
				update_job.Status = Catalog.GetString ("Installing file") + ": " + filename;
				
				CabLib.Extract extract = new CabLib.Extract();
				extract.evBeforeCopyFile += new Extract.delBeforeCopyFile(OnFileInfo);
				
				Extract.kHeaderInfo InfoCabinet;
				if (extract.IsFileCabinet(filename, out InfoCabinet)) {
					// OnFileInfo divides by this count and reads current_files before incrementing
					// it. With 10 files, progress goes 0, 0.1, … 0.9.
					total_files = InfoCabinet.u16_Files; 
					current_files = 0;
					extract.ExtractFile(filename, Paths.InstalledApplicationPrefix);
					result = SaveCurrentVersion();
				}
			} catch (Exception e) {
				update_job.Status = e.Message;
				System.Threading.Thread.Sleep (3000);
			}
			// Returns -1 when the file is not a cabinet or an exception occurs; otherwise it
			// returns SaveCurrentVersion's result.
			return result;
		}
		private int SaveCurrentVersion() {
			StreamWriter writer = new StreamWriter(version_file);
			if (writer != null) {
				// Written without a newline, so UpdateSystemJob.GetCurrentVersion reads back
				// exactly this string.
				writer.Write(version);
				writer.Close();
				return 0;
			}	
			return -1;
		}			
		
		private static int total_files = 0; 
		private static int current_files = 0;
		
		private static bool OnFileInfo (Extract.kCabinetFileInfo k_Info) {
			update_job.Status = Catalog.GetString ("Copying") + ": " + k_Info.s_File;
			update_job.Progress = (double)((float)current_files / (float)total_files);
			current_files++;
			return true; // Continue.
		}
		
	}
}
