// Stand-in for the host framework's GTK client base (Banshee.Gui.GtkBaseClient): starts GTK, the
// services and the main loop for a client class, written from the project's callers.
using System;

using Hyena;
using Banshee.ServiceStack;

namespace Banshee.Gui
{
	public abstract class GtkBaseClient : Client
	{
		public static void Startup<T> (string [] args) where T : GtkBaseClient
		{
			Paths.ApplicationName = "brarodex";
			Gtk.Application.Init ("brarodex", ref args);
			Gtk.IconTheme.Default.AppendSearchPath (System.IO.Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "icons"));
			ThreadAssist.InitializeMainThread ();
			ThreadAssist.ProxyToMainHandler = delegate (InvokeHandler handler) {
				GLib.Idle.Add (delegate {
					handler ();
					return false;
				});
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
