/*
 * Reads a DVD's identifier through the native dvdbackup library as a scheduled job and hands it to
 * a callback. Run creates a native context and installs an error callback that shows a dialog on
 * the main thread. It then queries the ID for the device path and calls the callback with the ID
 * or an empty string. Finally it destroys the context and marks the job finished.
 */
using System;
using System.Runtime.InteropServices;
using Hyena;

using Banshee.I18n;
using Hyena.Jobs;

namespace Banshee.DVD
{
	public class GetIdJob : SimpleAsyncJob
	{
		[DllImport("libfludvdbackup", EntryPoint = "dvdbackup_new")]
		static extern IntPtr dvdbackup_new();

		[DllImport("libfludvdbackup", EntryPoint = "dvdbackup_destroy")]
		static extern void dvdbackup_destroy(HandleRef context);

		[DllImport("libfludvdbackup", EntryPoint = "dvdbackup_set_error_callback")]
		static extern void dvdbackup_set_error_callback(HandleRef context, DvdBackupErrorCallback cb);

		[DllImport("libfludvdbackup", EntryPoint = "dvdbackup_get_id")]
		static extern IntPtr dvdbackup_get_id(HandleRef context, IntPtr device);
		
		string device;
        
		HandleRef context;

		OnIDRetrievedCallback on_id_retrieved;
		/// <summary>
		/// Kept in a field so the delegate given to native code stays referenced for the job's
		/// lifetime.
		/// </summary>
		DvdBackupErrorCallback error_callback;

		public GetIdJob(string device, OnIDRetrievedCallback on_id_retrieved) :
			base(String.Format(Catalog.GetString("Retrieving Disk ID for {0}"), device),
					PriorityHints.SpeedSensitive,
					Resource.Cpu, Resource.Disk)
		{
			this.device = device;
			this.on_id_retrieved = on_id_retrieved;
            
			IsBackground = false;
			CanCancel = false;
			DelayShow = false;
			IconNames = new string [] {"media-dvd"};
            
			error_callback = OnDvdGetIdError;
            
			context = new HandleRef(this, IntPtr.Zero);
		}
        
		protected override void Run()
		{
			IntPtr context_ptr = dvdbackup_new();
			
			// Without a context the callback is never called, so the caller's status stays as it
			// was.
			if(context_ptr == IntPtr.Zero)
			{
				ThreadAssist.ProxyToMain( delegate {
					ErrorDialog.Show(Catalog.GetString("Unable to initialize DVD backup system"),
						Catalog.GetString("Out of memory?"));
				});
				OnFinished();
				return;
			}
                
			context = new HandleRef(this, context_ptr);
                
			dvdbackup_set_error_callback(context, error_callback);
                
			// The device is passed as a newly allocated UTF-8 copy, which is freed right after the
			// call.
			IntPtr ptr = GLib.Marshaller.StringToPtrGStrdup(device);

			IntPtr id_ptr = dvdbackup_get_id(context, ptr);
			GLib.Marshaller.Free(ptr);

			// A null result becomes an empty string, which the callback receives as no ID.
			string id = (id_ptr == IntPtr.Zero) ? "" : GLib.Marshaller.Utf8PtrToString(id_ptr);
            
			on_id_retrieved(id);
            
			dvdbackup_destroy(context);
			context = new HandleRef(this, IntPtr.Zero);
            
		OnFinished();
		}

		void OnDvdGetIdError(IntPtr context, IntPtr error)
		{
			string error_message = (error == IntPtr.Zero) ? Catalog.GetString("Unknown Error")
				: GLib.Marshaller.Utf8PtrToString(error);
            
			ThreadAssist.ProxyToMain( delegate {
				ErrorDialog.Show(String.Format(Catalog.GetString("Error retrieving DVD ID for {0}"), device),
						error_message);
			});
		}
	}
}
