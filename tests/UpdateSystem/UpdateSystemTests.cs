using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Banshee.UpdateSystem;
using Hyena.Data.Sqlite;
using Xunit;

namespace Brarodex.Tests
{
	// The update system's extension service: the import prompt of a first start, and the update
	// check against the update server of the web services stand-in.
	public class UpdateSystemTests
	{
		const uint WM_CLOSE = 0x0010;
		const string NeverShowImport = "<entry key=\"plugins.update_system/never_show_import\">True</entry>";

		[Fact]
		public void EmptyLibraryPromptImportsTheChosenFolderAndCanBeTurnedOff ()
		{
			string home;
			using (ProgramRun run = new ProgramRun ()) {
				home = run.Home;
				Media.Wav (Directory.CreateDirectory (Path.Combine (home, "music")).FullName, "song.wav", 2, "Song", "Singer");
				run.Start ("--debug");

				// "Never show this dialog again", then Import.
				Desktop.Keys (Desktop.WaitForWindow (run.Pid, "Start Importing Media Files"), "space", "Tab", "Return");
				Desktop.Keys (Desktop.WaitForWindow (run.Pid, "Import Media to Library"), "alt+i");
				string chooser = Desktop.WaitForWindow (run.Pid, "Import Folder to Library");
				Desktop.Keys (chooser, "ctrl+l");
				Thread.Sleep (1000); // the location entry completes what is typed once it has read the folder
				Desktop.Type (chooser, "music/");
				Desktop.Keys (chooser, "Return");
				run.WaitFor ("Finished - Importing media");
				run.Dispose ();

				using (HyenaSqliteConnection db = new HyenaSqliteConnection (run.DatabaseFile))
					Assert.Equal ("Song", db.Query<string> ("SELECT Title FROM CoreTracks"));
				Assert.Contains (NeverShowImport, File.ReadAllText (Path.Combine (home, "config", "brarodex", "config.xml")));
			}

			// The library is empty again, and the prompt stays away.
			File.Delete (Path.Combine (home, "config", "brarodex", "brarodex.db"));
			using (ProgramRun run = new ProgramRun (home).Start ("--debug")) {
				run.WaitFor ("Starting - Update System");
				Assert.Null (Desktop.FindWindow (run.Pid, "Start Importing Media Files"));
			}
		}

		[Fact]
		public void UpdateCheckExtractsTheNewerPatchOverTheInstall ()
		{
			using (WebServicesRun server = new WebServicesRun ().Start ())
			using (ProgramRun run = new ProgramRun ()) {
				string install = Install (run.Home, "2.1.0.0", "2.1.0.0");
				StartUpdating (run, install, server);
				run.WaitFor ("Finished - Update System", 60);

				Assert.Equal ("2.1.0.1", File.ReadAllText (Path.Combine (install, "share", "brarodexcore_patch.version")));
				Assert.StartsWith ("Brarodex core 2.1.0.1", File.ReadAllText (Path.Combine (install, "share", "brarodex", "changes-2.1.0.1.txt")));
				// The installer and the base patch are not newer than the install: not downloaded.
				Assert.Equal (new string [] { "Update_en_brarodexcore_2.1.0.1.cab" },
					Array.ConvertAll (Directory.GetFiles (Path.Combine (run.Home, "tmp")), f => Path.GetFileName (f)));
			}
		}

		[Fact]
		public void NewerInstallerRunsOnAcceptOrAtExitAndNotOnCancel ()
		{
			using (WebServicesRun server = new WebServicesRun ().Start ()) {
				string home = Run.TempDir ();
				string install = Install (home, null, null);
				string setup_log = Path.Combine (home, "tmp", "brarodex_setup.log");

				// Cancel, then Later: the installer runs once, when the program ends.
				foreach (string keys in new string [] { "Tab Tab Return", "Tab Return" }) {
					using (ProgramRun run = new ProgramRun (home)) {
						StartUpdating (run, install, server);
						Desktop.Keys (Desktop.WaitForWindow (run.Pid, "Update the application"), keys);
						run.WaitFor ("Finished - Update System");
						run.PostMessage (run.FindWindow ("gdkWindowToplevel", "Brarodex"), WM_CLOSE);
						Assert.Equal (0, run.WaitForExit ());
					}
				}
				Assert.Equal (1, SetupRuns (setup_log, 1));

				// Accept: the installer runs, and the program ends.
				using (ProgramRun run = new ProgramRun (home)) {
					StartUpdating (run, install, server);
					Desktop.Keys (Desktop.WaitForWindow (run.Pid, "Update the application"), "Return");
					run.WaitForExit ();
				}
				Assert.Equal (2, SetupRuns (setup_log, 2));
			}
		}

		[Fact]
		public void VersionsCompareByNumberAndOnlyANewerOneIsDownloaded ()
		{
			using (FileServer server = new FileServer (7, 7)) {
				string name = "core_" + Guid.NewGuid ().ToString ("N") + ".cab";
				string current = Path.Combine (Run.TempDir (), "core.version");
				TestJob job = new TestJob ();

				File.WriteAllText (current, "2.1.0.10");
				Assert.Equal (0, job.DownloadIfNewer (server.Url, "core", name, current, "2.1.0.9"));
				Assert.Equal (0, job.DownloadIfNewer (server.Url, "core", name, current, "2.1.0.10"));
				Assert.Equal (0, server.Requests.Count);

				Assert.Equal (2, job.DownloadIfNewer (server.Url, "core", name, current, "2.1.1"));
				Assert.Equal ("/Update_en_" + name, server.Requests[0]);
				Assert.Equal (7, new FileInfo (job.downloaded_file).Length);
				File.Delete (job.downloaded_file);
			}
		}

		[Fact]
		public void ADownloadOfAnotherSizeThanAnnouncedIsRejectedAndFetchedAgain ()
		{
			// 100 bytes announced: 50 sent the first time, then all of them.
			using (FileServer server = new FileServer (100, 50, 100)) {
				string file = Path.Combine (Run.TempDir (), "Update_en_patch.cab");
				TestJob job = new TestJob ();

				Assert.Equal (-1, job.CopyUrl (server.Url + "/Update_en_patch.cab", file, "Update_en_patch.cab"));
				Assert.Null (job.downloaded_file);

				Assert.Equal (2, job.CopyUrl (server.Url + "/Update_en_patch.cab", file, "Update_en_patch.cab"));
				Assert.Equal (100, new FileInfo (file).Length);
			}
		}

		// An HTTP server on 127.0.0.1 announcing a file of a size, and sending the given number of
		// its bytes to each request in turn; it keeps the paths asked for.
		internal class FileServer : IDisposable
		{
			TcpListener listener = new TcpListener (IPAddress.Loopback, 0);
			public readonly List<string> Requests = new List<string> ();

			public FileServer (int size, params int [] sent)
			{
				listener.Start ();
				Thread serve = new Thread (delegate () {
					foreach (int count in sent) {
						using (TcpClient client = listener.AcceptTcpClient ())
						using (NetworkStream stream = client.GetStream ()) {
							StreamReader reader = new StreamReader (stream, Encoding.ASCII);
							lock (Requests)
								Requests.Add (reader.ReadLine ().Split (' ')[1]);
							while (reader.ReadLine () != "") {
							}
							byte[] head = Encoding.ASCII.GetBytes ("HTTP/1.1 200 OK\r\nContent-Length: " + size + "\r\nConnection: close\r\n\r\n");
							stream.Write (head, 0, head.Length);
							stream.Write (new byte [count], 0, count);
						}
					}
				});
				serve.IsBackground = true;
				serve.Start ();
			}

			public string Url {
				get { return "http://127.0.0.1:" + ((IPEndPoint) listener.LocalEndpoint).Port; }
			}

			public void Dispose ()
			{
				listener.Stop ();
			}
		}

		// The update job's steps, called as its Run calls them.
		class TestJob : UpdateSystemJob
		{
			public TestJob ()
			{
				Hyena.Paths.ApplicationName = "brarodex"; // as the program's start names it
			}

			public new int DownloadIfNewer (string url, string module, string file, string current_version_file, string new_version)
			{
				return base.DownloadIfNewer (url, module, file, current_version_file, new_version);
			}

			public new int CopyUrl (string url, string destination, string filename)
			{
				return base.CopyUrl (url, destination, filename);
			}
		}

		// The program copied into a folder of its own, as installed with these versions.
		static string Install (string home, string core_version, string patch_version)
		{
			string install = Path.Combine (home, "install");
			string bin = Path.Combine (Run.Bin, "Brarodex");
			foreach (string dir in Directory.GetDirectories (bin, "*", SearchOption.AllDirectories))
				Directory.CreateDirectory (install + dir.Substring (bin.Length));
			foreach (string file in Directory.GetFiles (bin, "*", SearchOption.AllDirectories))
				File.Copy (file, install + file.Substring (bin.Length));
			Assert.True (Directory.Exists (Path.Combine (install, "share", "brarodex")));
			if (core_version != null)
				File.WriteAllText (Path.Combine (install, "share", "brarodexcore.version"), core_version);
			if (patch_version != null)
				File.WriteAllText (Path.Combine (install, "share", "brarodexcore_patch.version"), patch_version);
			return install;
		}

		// Starts the installed program against the update server, the import prompt turned off,
		// with a temporary folder of its own (where the downloads go).
		static void StartUpdating (ProgramRun run, string install, WebServicesRun server)
		{
			string config = Path.Combine (run.Home, "config", "brarodex", "config.xml");
			if (!File.Exists (config)) {
				Directory.CreateDirectory (Path.GetDirectoryName (config));
				File.WriteAllText (config, "<configuration>" + NeverShowImport + "</configuration>");
			}
			server.ProxyFor (run);
			run.Environment["TMPDIR"] = Directory.CreateDirectory (Path.Combine (run.Home, "tmp")).FullName;
			run.StartProgram (Path.Combine (install, "Brarodex.exe"), "--debug");
		}

		// The runs in the installer's log, waiting up to 10 s for the expected number.
		static int SetupRuns (string log, int expected)
		{
			int runs = 0;
			for (DateTime until = DateTime.Now.AddSeconds (10); runs < expected && DateTime.Now < until; Thread.Sleep (200))
				runs = File.Exists (log) ? File.ReadAllLines (log).Length : 0;
			return runs;
		}
	}
}
