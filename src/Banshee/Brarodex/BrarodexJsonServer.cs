/*
 * Connects the player to an external window through ObvaTo.JsonServer messages. Startup subscribes
 * OnMessageReceived, and Close unsubscribes it only once. A "Synchronize" message stores the
 * sender's window handle, which SendString and SetFocus then target; until then those calls do
 * nothing. An "ImmersedCrashed" message sets the crash flag and clears synchronization. Any other
 * service name, except "Brarodex Execution", is dispatched by reflection to a public instance
 * method of BrarodexExportableService and run on a spawned thread. All shared flags are read and
 * written under lock(this).
 */
using System;
using System.Reflection;
using System.Threading;
using ObvaTo;
using Hyena.Json;
using Hyena;
using Banshee.MediaEngine;

using Banshee.ServiceStack;
using Gtk;

namespace Banshee.Brarodex
{
	public class BrarodexJsonServer
	{
		/// <summary>
		/// Target of the reflective dispatch in OnMessageReceived; each incoming service name is
		/// looked up as a method on this object.
		/// </summary>
		private BrarodexExportableService service;
		/// <summary>
		/// Stays Zero until a "Synchronize" message arrives, and sends are silently dropped while
		/// it is Zero.
		/// </summary>
		private IntPtr target_window = IntPtr.Zero;
		private bool is_syncronized = false;
		private bool closed = false;
		private bool show_immersed_when_synch = false;
		private bool has_crashed = false;
	
		public BrarodexJsonServer ()
		{
			service = new BrarodexExportableService();
		}
		
		public void Startup ()
		{
			ObvaTo.JsonServer.MessageReceived += OnMessageReceived;
		}
		
		public void ShowImmersedWhenSynch ()
		{
			show_immersed_when_synch = true;
		}
		
		public void Close ()
		{
			lock (this) {
				// The closed flag makes repeated Close calls harmless, so the handler is removed
				// at most once.
				if (closed == false) {
					closed = true;
					ObvaTo.JsonServer.MessageReceived -= OnMessageReceived;	
				}
			}
		}
		
		public void SendSpecialString (string message)
		{
            // Sends with id 1, while the one-argument SendString overload sends with id 0.
            SendString(message, 1);
		}
		
		public void SendString (string message, int id)
		{
			IntPtr window = IntPtr.Zero;
			// The handle is copied under the lock and posted after it is released, so the native
			// post never runs while the lock is held.
			lock (this) {
				if (closed)	return;
				window = target_window;
			}
			if (window != IntPtr.Zero)
				ObvaTo.JsonServer.PostStringMessage(message, id, window);	
		}
		
		public void SendString (string message)
		{
			this.SendString(message, 0);
		}
		
		public void SendMessage (string service_name, object data)
		{
			// Wraps data as {"service_name": ..., "args": data}, the same shape OnMessageReceived
			// reads on the incoming side.
			Hyena.Json.JsonObject json_data = new Hyena.Json.JsonObject();
			json_data.Add ("service_name", service_name);
			json_data.Add ("args", data);
			SendString (json_data.ToString ());
		}
	
		public bool IsSyncronized ()
		{
			bool ret = false;
			lock (this) {
				ret = is_syncronized;
			}
			return ret;
		}
		
		public bool ImmersedHasCrashed ()
		{
			bool ret = false;
			lock (this) {
				ret = has_crashed;
			}
			return ret;
		}
		
		public void ResetCrashedState()
		{
			lock (this) {
				has_crashed = false;
			}
		}
		
		/// <summary>
		/// Can only clear is_syncronized; it becomes true again only when a new "Synchronize"
		/// message arrives. A GetWindowLong result of 0 is taken to mean the window is gone.
		/// </summary>
		public void CheckWindowSyncronization ()
		{
			lock (this) {
				if (target_window == IntPtr.Zero)
					is_syncronized = false;
				else {
					int style = ObvaTo.JsonServer.GetWindowLong(target_window, -6);
                    if (style == 0)	is_syncronized = false;
				}
			}
		}
		
		public void SetFocus ()
		{
			IntPtr window = IntPtr.Zero;
			lock (this) {
				if (closed) return;	
				window = target_window;
			}
			if (window != IntPtr.Zero)
				ObvaTo.JsonServer.SetFocus(window);	
		}
		
		public void OnMessageReceived (Hyena.Json.JsonObject json_obj, uint dwData, IntPtr hwnd)
		{
			lock (this) {
                if (closed == true) return;	
				string service_name = (string)json_obj["service_name"];
				if (service_name == "Synchronize") {
					target_window = hwnd;
					is_syncronized = true;
				    
					// Each synchronization resets show_immersed_when_synch from the
					// ImmersedAutoStartup setting, which overrides any earlier
					// ShowImmersedWhenSynch call.
					if (BrarodexService.settings_server != null &&
						BrarodexService.settings_server.ImmersedAutoStartup == true)
						show_immersed_when_synch = true;
					else
						show_immersed_when_synch = false;
                } else if (service_name == "ImmersedCrashed") {
					// Monitor locks are re-entrant, so taking lock(this) again on the same thread
					// does not block.
					lock (this) {
						has_crashed = true;
						is_syncronized = false;
					}
				} else if (service_name != "Brarodex Execution") {
					try {	
						Type service_type = service.GetType();				
						// GetMethod matches the exact name among public instance methods. The
						// DeclaringType check keeps object members such as ToString from being
						// called, and a method with that name that is overloaded throws, which is
						// then logged below.
						MethodInfo method_info = service_type.GetMethod(service_name, BindingFlags.Public | BindingFlags.Instance);
						if (method_info != null && method_info.DeclaringType != typeof(object)) {
                            // The call runs on its own thread so the service method does not run
                            // while the lock is held. It is passed the single "args" value, so a
                            // target method with a different parameter count fails inside Invoke,
                            // and that failure is only logged.
                            ThreadStart threadStart = delegate {
                                try {
                                    method_info.Invoke(service, new object[] {json_obj["args"]});
                                }
                                catch (Exception e) {
                                    Hyena.Log.ErrorFormat ("Error: {0}", e);
                                }
                            };
                            ThreadAssist.Spawn (threadStart);
						}
						
					} catch (Exception e)  {
						Hyena.Log.ErrorFormat ("Error: {0}", e);
					}
				} 
			}
		}

	}
		
}
