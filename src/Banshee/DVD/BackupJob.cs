/*
 * Wraps a native DVD backup library in a cancellable background job that writes a disc image to a
 * file and reports progress. Run creates the native context, registers the error and progress
 * callbacks, passes the device and file name as unmanaged strings, and inhibits the screensaver
 * while dvdbackup_start runs. It then reports success through the finish callback and destroys the
 * context. Cancel and Run share context_lock and the context handle, so an abort only reaches a
 * context that is still alive.
 */
using System;
using System.Runtime.InteropServices;

using Banshee.Base;
using Banshee.Kernel;
using Banshee.ServiceStack;
using Banshee.MediaProfiles;
using Banshee.Networking;
using Banshee.PlatformServices;

using Hyena;
using Hyena.Jobs;
using Gdk;

using Mono.Unix;

namespace Banshee.DVD
{
	public class BackupJob : SimpleAsyncJob {
		string label;
		string device;
		string filename;

		/// <summary>
		/// Holds a zero handle except while Run owns a live native context; Cancel uses the zero
		/// value to tell that no backup is running.
		/// </summary>
		HandleRef context;
		object context_lock = new object ();
		OnBackupFinishedCallback on_backup_finished;
		ScreensaverManager screensaver;
		Pixbuf cover;

		/// <summary>
		/// Kept as fields so these delegates stay reachable while the native context may still call
		/// them.
		/// </summary>
		DvdBackupErrorCallback error_callback;
		DvdBackupProgressCallback progress_callback;


		#region static
		[DllImport ("libfludvdbackup")]
		static extern IntPtr dvdbackup_new();

		[DllImport ("libfludvdbackup")]
		static extern void dvdbackup_destroy (HandleRef context);

		[DllImport ("libfludvdbackup")]
		static extern void dvdbackup_set_error_callback (HandleRef context, DvdBackupErrorCallback cb);

		[DllImport ("libfludvdbackup")]
		static extern void dvdbackup_set_progress_callback (HandleRef context, DvdBackupProgressCallback cb);

		[DllImport ("libfludvdbackup")]
		static extern bool dvdbackup_start (HandleRef context, IntPtr device, IntPtr filename);

		[DllImport ("libfludvdbackup")]
		static extern bool dvdbackup_abort (HandleRef context);
		#endregion



		public string Filename {
			get { return filename; }
		}

		public Pixbuf Cover {
			get { return cover; }
		}


		public BackupJob (string label, string device, string filename, OnBackupFinishedCallback on_backup_finished, Pixbuf cover)
		: base (String.Format (Catalog.GetString ("Backing up {0}"), label), PriorityHints.SpeedSensitive, Resource.Cpu, Resource.Disk) {
			this.label = label;
			this.device = device;
			this.filename = filename;
			this.on_backup_finished = on_backup_finished;
			this.cover = cover;

			IsBackground = false;
			CanCancel = true;
			DelayShow = false;

			IconNames = new string [] { "media-dvd" };
			CancelMessage = I18n.Catalog.GetString ("A DVD is being backed up. Stopping the process now will remove the partial ISO file.");
			CancelRequested += OnCancelRequested;

			error_callback = new DvdBackupErrorCallback (OnDvdBackupError);
			progress_callback = new DvdBackupProgressCallback (OnDvdBackupProgress);

			// Starting from a zero handle makes a Cancel that arrives before Run a no-op.
			context = new HandleRef (this, IntPtr.Zero);


			
			screensaver = new ScreensaverManager ();
		}


		protected override void Run () {
			IntPtr ctx = dvdbackup_new ();
			// If allocation fails, an error dialog is shown on the main thread and the job ends.
			// on_backup_finished is not called on this path.
			if (ctx == IntPtr.Zero) {
				ThreadAssist.ProxyToMain (delegate {
					ErrorDialog.Show (I18n.Catalog.GetString ("Unable to initialize DVD backup system"), I18n.Catalog.GetString ("Out of memory?"));
				});
				OnFinished ();
				return;
			}
			context = new HandleRef (this, ctx);

			dvdbackup_set_error_callback (context, error_callback);
			dvdbackup_set_progress_callback (context, progress_callback);

			Status = I18n.Catalog.GetString ("Preparing backup...");

			// Both strings are duplicated into unmanaged memory and are freed as soon as
			// dvdbackup_start returns.
			IntPtr dev = GLib.Marshaller.StringToPtrGStrdup (device);
			IntPtr fname = GLib.Marshaller.StringToPtrGStrdup (filename);
			
			//prevent the display from blanking
			screensaver.Inhibit ();
			
			bool success = dvdbackup_start (context, dev, fname);
			GLib.Marshaller.Free (dev);
			GLib.Marshaller.Free (fname);

			on_backup_finished (success);

			// Clean up, under the lock that Cancel takes
			lock (context_lock) {
				// Destroying the context and resetting the handle under the lock keeps Cancel from
				// aborting a destroyed context; any later Cancel finds zero and does nothing.
				dvdbackup_destroy (context);
				context = new HandleRef (this, IntPtr.Zero);
			}

			OnFinished ();

			//allow the display to blank 
			screensaver.UnInhibit ();
			screensaver.Dispose ();
		}

		
		/// <summary>
		/// Reached from the job's CancelRequested event; it aborts only while a native context
		/// exists.
		/// </summary>
		public void Cancel () {
			lock (context_lock) {
				if (context.Handle != IntPtr.Zero)
					dvdbackup_abort (context);
			}
		}


		private void OnDvdBackupError (IntPtr context, IntPtr error)
		{
			// A null error pointer is reported as "Unknown Error". The dialog is marshalled to the
			// main thread because this callback comes from the native side.
			string error_message = (error == IntPtr.Zero) ? I18n.Catalog.GetString ("Unknown Error"): GLib.Marshaller.Utf8PtrToString (error);
			ThreadAssist.ProxyToMain (delegate {
				ErrorDialog.Show (string.Format (I18n.Catalog.GetString ("Error during DVD backup of {0}"), label), error_message);
			});
		}

		private void OnDvdBackupProgress (IntPtr context, IntPtr status, double progress)
		{
			Status = GLib.Marshaller.Utf8PtrToString (status);
			Progress = progress;
		}


		private void OnCancelRequested (object o, EventArgs args) {
			Cancel ();
		}
	}
}
