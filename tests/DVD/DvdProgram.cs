using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using Banshee.DVD;
using Banshee.Gui;
using Banshee.Hardware;
using Banshee.ServiceStack;
using Banshee.Sources;
using Hyena;
using Hyena.CommandLine;
using Xunit;

namespace Brarodex.Tests.DVD
{
	[CollectionDefinition ("DVD program")]
	public class DvdProgramCollection : ICollectionFixture<DvdProgram>
	{
	}

	// Brarodex started by its own Main, on a thread of this test process, with a home of its own
	// and the web services stand-in behind http_proxy, so that the tests can work its DVD sources
	// as a user does: put a disc in the drive (the disc folder setting), select a source, use its
	// actions and answer its dialogs, on the program's main loop. This process has no entry
	// assembly, which the search by file name reads (MediaIdentifier): a disc is identified here by
	// its id only; DvdStartTests runs the program as a user starts it for the search by name.
	public class DvdProgram : IDisposable
	{
		static readonly string [] Variables = { "HOME", "XDG_CONFIG_HOME", "XDG_CACHE_HOME", "XDG_DATA_HOME", "http_proxy", "no_proxy" };

		readonly Dictionary<string, string> saved = new Dictionary<string, string> ();
		readonly Thread thread;
		readonly TextWriter saved_out;
		readonly System.Net.IWebProxy saved_proxy;
		readonly CommandLineParser saved_command_line;
		readonly bool saved_debugging;

		public DvdProgram ()
		{
			Web = new DvdWebServices ();
			Home = Run.TempDir ();
			foreach (string name in Variables)
				saved[name] = Environment.GetEnvironmentVariable (name);
			Environment.SetEnvironmentVariable ("HOME", Home);
			Environment.SetEnvironmentVariable ("XDG_CONFIG_HOME", Path.Combine (Home, "config"));
			Environment.SetEnvironmentVariable ("XDG_CACHE_HOME", Path.Combine (Home, "cache"));
			Environment.SetEnvironmentVariable ("XDG_DATA_HOME", Path.Combine (Home, "data"));
			// The windows of this process stay in one folder for its whole life: its own, unless
			// it has one already.
			if (String.IsNullOrEmpty (Environment.GetEnvironmentVariable ("WIN32_STUB_DIR")))
				Environment.SetEnvironmentVariable ("WIN32_STUB_DIR", Directory.CreateDirectory (Path.Combine (Home, "windows")).FullName);
			Environment.SetEnvironmentVariable ("http_proxy", Web.Proxy);
			Environment.SetEnvironmentVariable ("no_proxy", "127.0.0.1,localhost");
			// The process reads http_proxy once, maybe before: the same proxy, set for it.
			saved_proxy = System.Net.WebRequest.DefaultWebProxy;
			System.Net.WebRequest.DefaultWebProxy = new System.Net.WebProxy (Web.Proxy, false, new [] { @"127\.0\.0\.1", "localhost" });

			// The program's log goes to a file of its home.
			saved_out = Console.Out;
			Console.SetOut (TextWriter.Synchronized (new StreamWriter (Path.Combine (Home, "program.log")) { AutoFlush = true }));
			saved_command_line = ApplicationContext.CommandLine;
			saved_debugging = Log.Debugging;
			ApplicationContext.CommandLine = new CommandLineParser (new string [] { "--debug" }, 0);
			Log.Debugging = true;
			thread = new Thread (() => Brarodex.Client.Main (new string [0]));
			thread.Start ();
			WaitUntil (() => ServiceManager.Get<InterfaceActionService> () != null
				&& ServiceManager.Get<InterfaceActionService> ().FindActionGroup ("DVDSourceActions") != null);
			OnMain (() => true);
		}

		public DvdWebServices Web { get; private set; }
		public string Home { get; private set; }

		// A disc in FOLDER/LABEL: its VIDEO_TS with a menu, one title set of VOB_SIZE bytes (past
		// 3 MB, zeros that take no room), and their backups; SEED makes a disc of other contents
		// (so of another disc id). It is made aside and then moved in place, so that the drive sees
		// it whole.
		public static string MakeDisc (string folder, string label, byte seed = 0, long vob_size = 3 * 1024 * 1024)
		{
			string aside = Path.Combine (folder, "." + label);
			string video_ts = Directory.CreateDirectory (Path.Combine (aside, "VIDEO_TS")).FullName;
			byte [] vmg = new byte [2048];
			byte [] vts = new byte [4096];
			System.Text.Encoding.ASCII.GetBytes ("DVDVIDEO-VMG").CopyTo (vmg, 0);
			System.Text.Encoding.ASCII.GetBytes ("DVDVIDEO-VTS").CopyTo (vts, 0);
			vts[100] = seed;
			File.WriteAllBytes (Path.Combine (video_ts, "VIDEO_TS.IFO"), vmg);
			File.WriteAllBytes (Path.Combine (video_ts, "VIDEO_TS.BUP"), vmg);
			File.WriteAllBytes (Path.Combine (video_ts, "VTS_01_0.IFO"), vts);
			File.WriteAllBytes (Path.Combine (video_ts, "VTS_01_0.BUP"), vts);
			byte [] vob = new byte [Math.Min (vob_size, 3 * 1024 * 1024)];
			for (int i = 0; i < vob.Length; i++)
				vob[i] = (byte) (i * 7 % 251);
			using (FileStream file = File.Create (Path.Combine (video_ts, "VTS_01_1.VOB"))) {
				file.Write (vob, 0, vob.Length);
				file.SetLength (vob_size);
			}
			Directory.Move (aside, Path.Combine (folder, label));
			return Path.Combine (folder, label);
		}

		public string MakeDisc (string label, byte seed = 0, long vob_size = 3 * 1024 * 1024)
		{
			return MakeDisc (Path.Combine (Home, "discs"), label, seed, vob_size);
		}

		public IEnumerable<DVDSource> DvdSources {
			get { return ServiceManager.SourceManager.DeviceList.Children.OfType<DVDSource> (); }
		}

		public DVDSource SourceOf (string disc)
		{
			return DvdSources.FirstOrDefault (s => s.Volume != null && s.Volume.DeviceNode == disc);
		}

		// Puts the disc in the drive and waits for its source to have read its id.
		public DVDSource Insert (string disc)
		{
			HardwareManager.DiscFolderSchema.Set (disc);
			WaitUntil (() => SourceOf (disc) != null && SourceOf (disc).GetStatusString () == "idle");
			return SourceOf (disc);
		}

		// Empties the drive and waits for the DVD sources to go.
		public void Eject ()
		{
			HardwareManager.DiscFolderSchema.Set ("");
			WaitUntil (() => !DvdSources.Any ());
		}

		public void Select (Source source)
		{
			OnMain (() => { ServiceManager.SourceManager.SetActiveSource (source); return true; });
		}

		public Gtk.Action Action (string path)
		{
			return ServiceManager.Get<InterfaceActionService> ().FindAction (path);
		}

		// Clicks an action; it runs on the main loop, where it may open a dialog.
		public void Activate (string path)
		{
			Gtk.Action action = Action (path);
			Assert.True (OnMain (() => action.Sensitive && action.Visible), path + " can't be used");
			ThreadAssist.ProxyToMain (action.Activate);
		}

		// The open message dialog whose texts hold TEXT, with all its texts.
		public Hyena.Widgets.HigMessageDialog WaitForDialog (string text, out string texts)
		{
			Hyena.Widgets.HigMessageDialog found = null;
			string found_texts = null;
			WaitUntil (() => OnMain (() => {
				foreach (Gtk.Window window in Gtk.Window.ListToplevels ()) {
					Hyena.Widgets.HigMessageDialog dialog = window as Hyena.Widgets.HigMessageDialog;
					if (dialog == null || !dialog.Visible)
						continue;
					string all = String.Join ("\n", Labels (dialog).Select (l => l.Text));
					if (all.Contains (text)) {
						found = dialog;
						found_texts = all;
						return true;
					}
				}
				return false;
			}));
			texts = found_texts;
			return found;
		}

		public void Answer (Gtk.Dialog dialog, Gtk.ResponseType response)
		{
			ThreadAssist.ProxyToMain (() => dialog.Respond (response));
		}

		public static IEnumerable<Gtk.Label> Labels (Gtk.Widget widget)
		{
			return Widgets<Gtk.Label> (widget);
		}

		public static IEnumerable<T> Widgets<T> (Gtk.Widget widget) where T : Gtk.Widget
		{
			if (widget is T)
				yield return (T) widget;
			Gtk.Container container = widget as Gtk.Container;
			if (container == null)
				yield break;
			foreach (Gtk.Widget child in container.AllChildren)
				foreach (T found in Widgets<T> (child))
					yield return found;
		}

		// Runs CALL on the program's main loop and answers its result.
		public T OnMain<T> (Func<T> call)
		{
			T result = default (T);
			Exception error = null;
			ManualResetEvent done = new ManualResetEvent (false);
			ThreadAssist.ProxyToMain (delegate {
				try {
					result = call ();
				} catch (Exception e) {
					error = e;
				} finally {
					done.Set ();
				}
			});
			if (!done.WaitOne (30000))
				throw new TimeoutException ("The main loop did not answer");
			if (error != null)
				throw new Exception ("On the main loop: " + error.Message, error);
			return result;
		}

		public static void WaitUntil (Func<bool> condition, int seconds = 30)
		{
			for (DateTime until = DateTime.Now.AddSeconds (seconds); !condition (); Thread.Sleep (50)) {
				if (DateTime.Now > until)
					throw new TimeoutException ("Still waiting after " + seconds + " s");
			}
		}

		public void Dispose ()
		{
			try {
				ThreadAssist.ProxyToMain (() => Banshee.ServiceStack.Application.Shutdown ());
				thread.Join (30000);
			} finally {
				Console.SetOut (saved_out);
				ApplicationContext.CommandLine = saved_command_line;
				Log.Debugging = saved_debugging;
				System.Net.WebRequest.DefaultWebProxy = saved_proxy;
				foreach (KeyValuePair<string, string> pair in saved)
					Environment.SetEnvironmentVariable (pair.Key, pair.Value);
				Web.Dispose ();
			}
		}
	}
}
