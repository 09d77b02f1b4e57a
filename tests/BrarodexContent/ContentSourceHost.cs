using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Gtk;
using Banshee.BrarodexContent;
using Banshee.Configuration;
using Banshee.Preferences;
using Banshee.Preferences.Gui;
using Banshee.ServiceStack;

namespace Brarodex.Tests
{
	// The Brarodex content source as the host creates it, in the test's own process: a config
	// folder of its own (that a program run with the same Home reads), the host's action and
	// preference services, the preferences window that Edit > Preferences opens on the source's
	// page, and the web services stand-in, reached as the program reaches it (the account at the
	// configured user address, plain http:// addresses through the proxy).
	public class ContentSourceHost : IDisposable
	{
		static bool gtk_ready;

		public readonly string Home = Run.TempDir ();
		public readonly WebServicesRun WebServices = new WebServicesRun ().Start ();
		public readonly BrarodexContentSource Source;
		public readonly PreferenceDialog Preferences;
		readonly IWebProxy old_proxy = WebRequest.DefaultWebProxy;

		public ContentSourceHost ()
		{
			Environment.SetEnvironmentVariable ("XDG_CONFIG_HOME", Path.Combine (Home, "config"));
			Environment.SetEnvironmentVariable ("XDG_CACHE_HOME", Path.Combine (Home, "cache"));
			Hyena.Paths.ApplicationName = "brarodex";
			ConfigurationClient.Set ("libraries.brarodex_account", "user", WebServices.Url + "account/1.0/user");
			WebRequest.DefaultWebProxy = new WebProxy (WebServices.Url, true);

			if (!gtk_ready) {
				Gtk.Application.Init ();
				ServiceManager.RegisterService (new Banshee.Gui.InterfaceActionService ());
				gtk_ready = true;
			}
			ServiceManager.RegisterService (new PreferenceService ());
			Source = new BrarodexContentSource ();
			Preferences = new PreferenceDialog ();
			Preferences.ShowSourcePageId (Source.PreferencesPageId);
		}

		public static IEnumerable<T> Find<T> (Widget root) where T : Widget
		{
			if (root is T)
				yield return (T) root;
			Container container = root as Container;
			if (container == null)
				yield break;
			foreach (Widget child in container.Children)
				foreach (T found in Find<T> (child))
					yield return found;
		}

		public static string Texts (Widget root)
		{
			return String.Join ("\n", Find<Label> (root).Select (l => l.Text));
		}

		// Clicks the button with that label (a stock button's label is its stock id).
		public static void Click (Widget root, string label)
		{
			Find<Button> (root).First (b => b.Label == label).Click ();
		}

		public void Click (string label)
		{
			Click (Preferences, label);
		}

		// Drives the dialog of that type once it shows, from its own main loop (the one that Run
		// spins); a failure there closes it and fails the test once Run has returned.
		public void WhenShown<T> (Action<T> drive) where T : Dialog
		{
			GLib.Timeout.Add (50, delegate {
				T dialog = Window.ListToplevels ().OfType<T> ().FirstOrDefault (d => d.Visible);
				if (dialog == null)
					return true;
				try {
					drive (dialog);
				} catch (Exception e) {
					failure = failure ?? e;
					dialog.Respond (ResponseType.Cancel);
				}
				return false;
			});
		}

		Exception failure;

		public void ThrowIfADialogFailed ()
		{
			if (failure != null)
				throw new Exception ("A dialog's driver failed", failure);
		}

		public void Dispose ()
		{
			Preferences.Destroy ();
			Source.Dispose ();
			WebRequest.DefaultWebProxy = old_proxy;
			WebServices.Dispose ();
		}
	}
}
