/*
 * Runs the client through ProgramRun.Driver and checks what it reports about its window and
 * player. Ask queries the running program and matches the answer against a pattern. The tests
 * cover closing the window, playing files given on the command line, --no-gui, --debug-console,
 * and handing files from a second launch to the first.
 */
using System;
using System.IO;
using Hyena.Data.Sqlite;
using Xunit;

namespace Brarodex.Tests
{
	// The program's start, Brarodex.Client.Main, run as the README starts it.
	public class ClientTests
	{
		const uint WM_CLOSE = 0x0010;

		[Fact]
		public void StartsWithItsSourcesAndClosingTheWindowEndsIt ()
		{
			using (ProgramRun run = new ProgramRun ().StartProgram (ProgramRun.Driver)) {
				// The sources must be listed in this order, with an optional Brarodex entry before
				// Devices, and mini must be False.
				run.Ask ("window", @"sources=Now Playing, Play Queue, Music, Videos, Radio, (Brarodex, )?Devices\|mini=False");
				IntPtr main_window = run.FindWindow ("gdkWindowToplevel", "Brarodex");
				Assert.NotEqual (IntPtr.Zero, main_window);

				// Posting the standard close message to the main window must end the program with
				// exit code 0.
				run.PostMessage (main_window, WM_CLOSE);

				Assert.Equal (0, run.WaitForExit ());
			}
		}

		[Fact]
		public void OneFilePlaysUntilItsEnd ()
		{
			using (ProgramRun run = new ProgramRun ()) {
				string song = Media.Wav (run.Home, "song.wav", 2, "Song", "Singer");
				run.StartProgram (ProgramRun.Driver, song);

				run.Ask ("playing", "Playing .*song.wav");
				DateTime playing = DateTime.Now;
				// The file lasts two seconds, so the time from Playing to Idle must lie between
				// 1.5 and 4 seconds.
				run.Ask ("playing", "Idle");

				Assert.InRange ((DateTime.Now - playing).TotalSeconds, 1.5, 4);
			}
		}

		[Fact]
		public void PlayEnqueuedImportsQueuesAndPlaysTheLastInCompactMode ()
		{
			using (ProgramRun run = new ProgramRun ()) {
				string a = Media.Wav (run.Home, "a.wav", 30, "First", "Band");
				string b = Media.Wav (run.Home, "b.wav", 30, "Second", "Band");
				string c = Media.Wav (run.Home, "c.wav", 30, "Third", "Band");
				// A missing file sits among three real ones. The last real file must play, the
				// queue holds only the three files that exist, and mini is True.
				run.StartProgram (ProgramRun.Driver, "--play-enqueued", a, b, Path.Combine (run.Home, "missing.wav"), c);

				run.Ask ("playing", "Playing .*c.wav");
				run.Ask ("window", @"mini=True\|active=Play Queue \(3 items\)");
				run.Dispose ();

				using (HyenaSqliteConnection db = new HyenaSqliteConnection (run.DatabaseFile)) {
					// Titles in TrackID order show that the files were imported in the order they
					// were given.
					Assert.Equal ("First,Second,Third", db.Query<string> (
						"SELECT GROUP_CONCAT(Title) FROM (SELECT Title FROM CoreTracks ORDER BY TrackID)"));
					Assert.Equal ("Band", db.Query<string> ("SELECT Name FROM CoreArtists JOIN CoreTracks USING (ArtistID) LIMIT 1"));
				}
			}
		}

		[Fact]
		public void NoGuiRunsTheServicesWithoutTheWindow ()
		{
			using (ProgramRun run = new ProgramRun ().Start ("--no-gui", "--debug")) {
				run.WaitFor ("Service registered: LibraryImportManager");
				Assert.NotEqual (IntPtr.Zero, run.FindWindow ("gdkWindowToplevel", "rpc_server_child_window"));

				// The services run and the RPC window exists, but the player interface is never
				// loaded.
				Assert.DoesNotContain ("BrarodexPlayerInterface", run.Output);
			}
		}

		[Fact]
		public void DebugConsoleSendsGtkMessagesToTheLog ()
		{
			using (ProgramRun run = new ProgramRun ()) {
				// GTK cannot load a module that does not exist, and the message it logs about it
				// must reach the program's log.
				run.Environment["GTK_MODULES"] = "no-such-module";
				run.Start ("--debug-console");

				run.WaitFor (@"\(GLogHandler:Gtk\) Failed to load module ""no-such-module""");
			}
		}

		[Fact]
		public void ASecondLaunchHandsItsFilesToTheRunningProgram ()
		{
			using (ProgramRun run = new ProgramRun ().StartProgram (ProgramRun.Driver))
			using (ProgramRun second = new ProgramRun (run.Home)) {
				string a = Media.Wav (run.Home, "a.wav", 30, "One", "Band");
				string b = Media.Wav (run.Home, "b.wav", 30, "Two", "Band");
				run.FindWindow ("gdkWindowToplevel", "Brarodex");
				run.FindWindow ("gdkWindowToplevel", "rpc_server_child_window");

				// The second launch must hand both files over and exit with 0. The first run then
				// plays b.wav, the last file given.
				second.StartProgram (Path.Combine (Run.Bin, "Brarodex", "SendPlayMessage.exe"), "--play-enqueued", a, b);

				Assert.Equal (0, second.WaitForExit ());
				run.Ask ("playing", "Playing .*b.wav");
			}
		}
	}
}
