// Stand-in for the host framework's GTK client base (Banshee.Gui.GtkBaseClient): starts GTK, the
// services and the main loop for a client class, written from the project's callers.
using System;

using Hyena;
using Banshee.ServiceStack;

namespace Banshee.Gui
{
	public abstract class GtkBaseClient : Client
	{
		private static object proxy_lock = new object ();

		public static void Startup<T> (string [] args) where T : GtkBaseClient
		{
			Paths.ApplicationName = "brarodex";
			Gtk.Application.Init ("brarodex", ref args);
			Gtk.IconTheme.Default.AppendSearchPath (System.IO.Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "icons"));
			ThreadAssist.InitializeMainThread ();
			// GLib# records an idle source after adding it; the idle waits for that, lest it end
			// before and leave a record that GLib# removes again at exit ("Source ID N was not found").
			ThreadAssist.ProxyToMainHandler = delegate (InvokeHandler handler) {
				lock (proxy_lock) {
					GLib.Idle.Add (delegate {
						lock (proxy_lock) {
						}
						handler ();
						return false;
					});
				}
			};
			Banshee.ServiceStack.Application.Shutdowned += delegate {
				Gtk.Application.Quit ();
			};

			T client = (T) Activator.CreateInstance (typeof (T));
			client.Initialize (true);
			GLib.Idle.Add (delegate {
				Banshee.ServiceStack.Application.OnClientStarted (client);
				return false;
			});
			Gtk.Application.Run ();
			Banshee.ServiceStack.Application.Shutdown ();
			client.Dispose ();
		}

		protected virtual void Initialize (bool registerCommonServices)
		{
			if (registerCommonServices)
				ServiceManager.RegisterDefaultServices ();
			OnRegisterServices ();
			ServiceManager.Run ();
		}

		protected virtual void OnRegisterServices ()
		{
		}
	}
}
