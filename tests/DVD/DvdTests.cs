using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Hyena.Data.Sqlite;
using Xunit;

namespace Brarodex.Tests.DVD
{
	// The DVD sources of the running program, used as a user does (DriveMainWindow starts the
	// program and works for the test): a disc in the drive, its source selected, its actions
	// clicked, its dialogs answered, with the web services stand-in.
	public class DvdTests
	{

		// A disc in FOLDER/LABEL: its VIDEO_TS with a menu, one title set of 3 MB (or, sparse, of
		// LENGTH) and their backups; SEED or LENGTH makes a disc of other contents (so of another disc
		// id). It is made aside and then moved in place, so that the drive sees it whole.
		public static string MakeDisc (string folder, string label, byte seed = 0, long length = 3 * 1024 * 1024)
		{
			// The disc is built in a dot-named folder beside its final place, so Directory.Move is
			// a rename within one folder.
			string aside = Path.Combine (folder, "." + label);
			string video_ts = Directory.CreateDirectory (Path.Combine (aside, "VIDEO_TS")).FullName;
			// Both info files begin with their ASCII marker and are zero after it, so two discs
			// differ only where seed or length differs.
			byte [] vmg = new byte [2048];
			byte [] vts = new byte [4096];
			System.Text.Encoding.ASCII.GetBytes ("DVDVIDEO-VMG").CopyTo (vmg, 0);
			System.Text.Encoding.ASCII.GetBytes ("DVDVIDEO-VTS").CopyTo (vts, 0);
			// Byte 100 of the title set's info file is the only byte that seed sets, so discs with
			// different seeds have different contents and so different ids.
			vts[100] = seed;
			File.WriteAllBytes (Path.Combine (video_ts, "VIDEO_TS.IFO"), vmg);
			File.WriteAllBytes (Path.Combine (video_ts, "VIDEO_TS.BUP"), vmg);
			File.WriteAllBytes (Path.Combine (video_ts, "VTS_01_0.IFO"), vts);
			File.WriteAllBytes (Path.Combine (video_ts, "VTS_01_0.BUP"), vts);
			byte [] vob = new byte [3 * 1024 * 1024];
			// A repeating byte pattern, i * 7 modulo 251: byte 1 is 7 and byte 36 is 252 % 251 =
			// 1, so the title holds more than zeros.
			for (int i = 0; i < vob.Length; i++)
				vob[i] = (byte) (i * 7 % 251);
			using (FileStream title = File.Create (Path.Combine (video_ts, "VTS_01_1.VOB"))) {
				title.Write (vob, 0, vob.Length);
				// SetLength cuts the 3 MB title down when length is smaller and extends it without
				// further writes when larger, as with the 2 GB disc of the stop test.
				title.SetLength (length);
			}
			Directory.Move (aside, Path.Combine (folder, label));
			return Path.Combine (folder, label);
		}

		// The program with the disc HOME/LABEL in the drive and the video library in HOME/videos,
		// its DVD source selected once it has read its id.
		static ProgramRun StartWithDisc (WebServicesRun web, string label, byte seed = 0, long length = 3 * 1024 * 1024)
		{
			ProgramRun run = web.Serve (new ProgramRun ());
			// Both settings are written before the program starts, so it finds the disc and the
			// library folder from its first read.
			run.SetConfig ("hardware/disc_folder", MakeDisc (run.Home, label, seed, length));
			run.SetConfig ("library/VideoLibrarySource-VideoLibrary_folder", Videos (run));
			// If the program fails to start or to reach Idle, the run is disposed before the
			// exception goes on, since the caller's using never gets the run.
			try {
				run.StartProgram (ProgramRun.Driver, "--debug");
				run.WaitFor (" New status = Idle");
				run.Send ("select-dvd");
				run.WaitFor ("driver: dvd: ");
				return run;
			} catch {
				run.Dispose ();
				throw;
			}
		}

		static string Videos (ProgramRun run)
		{
			return Path.Combine (run.Home, "videos");
		}

		// Clicks Backup, answers what it asks (unless ANSWER is null), waits for the backup's end;
		// the question's texts.
		static string Backup (ProgramRun run, string answer = null)
		{
			// The click is confirmed before any answer is sent, so the answer goes to the dialog
			// that this click opens.
			run.Send ("click DVDSourceActions.BackupAction");
			run.WaitFor ("driver: clicked: DVDSourceActions.BackupAction$");
			string texts = null;
			// An answer pairs a text of the expected dialog with the button to press, as "already
			// exists|No"; the returned dialog line holds that dialog's texts.
			if (answer != null) {
				run.Send ("answer " + answer);
				texts = run.WaitFor ("driver: dialog: ");
			}
			run.WaitFor ("driver: backup: finished ");
			return texts;
		}

		static int Count (ProgramRun run, string sql, params object [] args)
		{
			// The database is opened straight from its file; the tests call this only after
			// run.Dispose, when the program has ended.
			using (HyenaSqliteConnection db = new HyenaSqliteConnection (run.DatabaseFile))
				return db.Query<int> (sql, args);
		}

		static string Uri (string file)
		{
			// Tracks are stored by absolute URI, so a path is compared in that form.
			return new Hyena.SafeUri (file).AbsoluteUri;
		}

		[Fact]
		public void PlayOpensTheDiscInThePlayerAndShowsNowPlaying ()
		{
			using (WebServicesRun web = new WebServicesRun ().Start ())
			using (ProgramRun run = StartWithDisc (web, "PLAYED", seed: 2)) {
				run.Send ("click DVDSourceActions.PlayAction");
				run.WaitFor ("driver: clicked: DVDSourceActions.PlayAction$");
				// The disc path is escaped because Ask takes a regular expression and the path may
				// hold characters such as '.'.
				run.Ask ("playing", "Playing " + Regex.Escape ("dvd://" + Path.Combine (run.Home, "PLAYED")) + "$");
				run.Ask ("dvd", "active=NowPlayingSource ");
			}
		}

		[Fact]
		public void BackupWritesTheImageIntoTheVideoLibraryWithItsIdentificationAndCover ()
		{
			using (WebServicesRun web = new WebServicesRun ().Start ())
			using (ProgramRun run = StartWithDisc (web, "SILENT_HARBOR")) {
				// The backup takes the cover that the view shows.
				run.Ask ("dvd", "The Silent Harbor status=idle covers=[1-9]");
				run.Send ("watch-backup");
				Backup (run);
				// Disposing first ends the program, so the output is complete and the database can
				// be read here.
				run.Dispose ();

				Assert.Contains ("Job shown: Backing up The Silent Harbor", run.Output);
				Assert.Contains ("driver: backup: finished Backup done 1", run.Output);
				string iso = Path.Combine (Videos (run), "The Silent Harbor.iso");
				// The library must hold the image alone, with no temporary file left beside it.
				Assert.Equal (new [] { iso }, Directory.GetFiles (Videos (run)));
				// The joins require that the track belongs to the album of the film's title and
				// has an identification with a positive FilmID.
				Assert.Equal (1, Count (run, "SELECT COUNT(*) FROM CoreTracks t JOIN CoreAlbums a ON a.AlbumID = t.AlbumID " +
					"JOIN VideosIdentified v ON v.TrackID = t.TrackID WHERE t.Uri = ? AND a.Title = 'The Silent Harbor' AND v.FilmID > 0", Uri (iso)));
				Assert.True (File.Exists (Path.Combine (run.Home, "cache", "brarodex", "album-art", "inesvalderrama-thesilentharbor.jpg")));
			}
		}

		[Fact]
		public void StoppingABackupRemovesThePartialFile ()
		{
			using (WebServicesRun web = new WebServicesRun ().Start ())
			// A disc of 2 GB, still being copied when the driver hears of the backup.
			using (ProgramRun run = StartWithDisc (web, "SILENT_HARBOR", length: 2L << 30)) {
				try {
					// Both commands are sent before the click, so the driver stops the backup as
					// soon as it hears of it, while the 2 GB title is still being copied.
					run.Send ("watch-backup");
					run.Send ("stop-backup");
					run.Send ("click DVDSourceActions.BackupAction");
					// The line waited for shows the partial .iso.tmp existing at the moment of
					// stopping, so the empty library checked below shows that it was removed.
					run.WaitFor ("driver: backup: stopping at Copying VIDEO_TS/.*, .*/The Silent Harbor.iso.tmp exists");
					run.Send ("answer Stop Backing up The Silent Harbor?|Yes");
					run.WaitFor ("driver: dialog: ");
					run.WaitFor ("driver: backup: finished Copying ");

					Assert.DoesNotContain ("Backup done", run.Output);
					Assert.Empty (Directory.GetFiles (Videos (run)));
				} finally {
					run.Dispose ();
					Directory.Delete (Path.Combine (run.Home, "SILENT_HARBOR"), true);
					if (Directory.Exists (Videos (run)))
						Directory.Delete (Videos (run), true);
				}
			}
		}

		[Fact]
		public void ABackupOverAnExistingFileAsksToOverwriteItOrNumberTheNewOne ()
		{
			using (WebServicesRun web = new WebServicesRun ().Start ())
			using (ProgramRun run = StartWithDisc (web, "SILENT_HARBOR")) {
				string iso = Path.Combine (Videos (run), "The Silent Harbor.iso");
				string first = Path.Combine (Videos (run), "The Silent Harbor(1).iso"), second = Path.Combine (Videos (run), "The Silent Harbor(2).iso");
				Directory.CreateDirectory (Videos (run));
				// The earlier file is a 17-byte text, so a file larger than the 3 MB title can
				// only be a new image.
				File.WriteAllText (iso, "an earlier backup");
				run.Send ("watch-backup");

				// Traced: the first No saves as (1); the second No finds (1) taken and saves as
				// (2); Yes then overwrites the original.
				Assert.Contains ("saved as " + first, Backup (run, "already exists|No"));
				Assert.Contains ("saved as " + second, Backup (run, "already exists|No"));
				Assert.Contains ("File " + iso + " already exists", Backup (run, "already exists|Yes"));
				run.Dispose ();

				Assert.Equal (new [] { iso, first, second }.OrderBy (f => f), Directory.GetFiles (Videos (run)).OrderBy (f => f));
				Assert.True (new FileInfo (iso).Length > 3 * 1024 * 1024);
				// The same disc gives images of the same size, so the overwritten original now
				// matches the second copy.
				Assert.Equal (new FileInfo (iso).Length, new FileInfo (second).Length);
				// The numbered copy is added to the library like any other backup.
				Assert.Equal (1, Count (run, "SELECT COUNT(*) FROM CoreTracks WHERE Uri = ?", Uri (first)));
			}
		}

		/// <summary>
		/// symlink from libc returns 0 on success; it is used to make a link whose target does not
		/// exist.
		/// </summary>
		[System.Runtime.InteropServices.DllImport ("libc")]
		static extern int symlink (string target, string path);

		[Fact]
		public void AFailedBackupStartIsReportedAndLeavesNoFile ()
		{
			using (WebServicesRun web = new WebServicesRun ().Start ())
			using (ProgramRun run = StartWithDisc (web, "SILENT_HARBOR")) {
				// A file the disc lists but that can't be read.
				string lost = Path.Combine (run.Home, "SILENT_HARBOR", "AUDIO_TS", "LOST.AOB");
				Directory.CreateDirectory (Path.GetDirectoryName (lost));
				// The link points to a path that is never made, so the disc lists the file but
				// reading it fails.
				Assert.Equal (0, symlink (Path.Combine (run.Home, "nowhere"), lost));
				run.Send ("watch-backup");

				// No answer is passed here, because the error dialog appears only after the backup
				// has started; it is answered on its own just below.
				Backup (run);
				run.Send ("answer Error during DVD backup of The Silent Harbor|Close");
				Assert.Contains ("Cannot read " + lost, run.WaitFor ("driver: dialog: "));

				Assert.DoesNotContain ("Backup done", run.Output);
				// Passes when the library folder was never made or is empty.
				Assert.False (Directory.Exists (Videos (run)) && Directory.GetFiles (Videos (run)).Length > 0);
			}
		}

		[Fact]
		public void ManualIdentificationSearchesStepsThroughTheResultsAndSaves ()
		{
			using (WebServicesRun web = new WebServicesRun ().Start ())
			using (ProgramRun run = StartWithDisc (web, "MYSTERY", seed: 4)) {
				run.Ask ("dvd", "MYSTERY status=idle .*play=True backup=False");

				run.Send ("search el");
				// Result lines read "film: N / TOTAL title"; a total from 2 to 9 is required so
				// that forward has a second, different result to step to.
				Match first = Regex.Match (run.WaitFor ("driver: film: "), "film: 1 / [2-9] (.+)$");
				Assert.True (first.Success);
				run.Send ("forward");
				Match second = Regex.Match (run.WaitFor ("driver: film: "), "film: 2 / [2-9] (.+)$");
				Assert.True (second.Success);
				Assert.NotEqual (first.Groups[1].Value, second.Groups[1].Value);
				run.Send ("save");
				Assert.EndsWith ("saved: " + second.Groups[1].Value, run.WaitFor ("driver: saved: "));

				// After saving, the view shows the chosen title and backup is enabled.
				Assert.Contains (second.Groups[1].Value + " status=idle covers=", run.Ask ("dvd", "backup=True"));
				web.WaitForStored ("identifications", "\"filename\":\"MYSTERY\"");
			}
		}

		[Fact]
		public void ARemovedDiscDisappearsAndEjectUnmapsTheSource ()
		{
			using (WebServicesRun web = new WebServicesRun ().Start ())
			using (ProgramRun run = StartWithDisc (web, "EJECTED", seed: 5)) {
				// Taken out and put in again while the program runs.
				Directory.Delete (Path.Combine (run.Home, "EJECTED"), true);
				run.WaitFor ("Disc EJECTED removed");
				run.Ask ("dvd", "^driver: dvd: none ");
				// The same seed gives back the same disc, and so the same id.
				MakeDisc (run.Home, "EJECTED", seed: 5);
				run.WaitFor ("Disc EJECTED inserted");
				run.WaitFor (" New status = Idle");

				// The selection is lost with the disc, so the source is selected again before its
				// eject action is checked.
				run.Send ("select-dvd");
				Assert.Contains ("eject=Eject Disc", run.WaitFor ("driver: dvd: "));
				run.Send ("click Source.UnmapSourceAction");
				run.WaitFor ("driver: clicked: Source.UnmapSourceAction$");
				run.WaitFor ("Disc EJECTED ejected");
				// Once ejected, no disc source is left, the music library is active and the drive
				// is empty.
				run.Ask ("dvd", "^driver: dvd: none .*active=MusicLibrarySource drive=empty$");
			}
		}
	}
}
