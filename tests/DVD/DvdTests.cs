using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using Banshee.Collection.Database;
using Banshee.Configuration;
using Banshee.DVD;
using Banshee.Hardware;
using Banshee.ServiceStack;
using Banshee.Sources.Gui;
using Gtk;
using Hyena.Jobs;
using Xunit;

namespace Brarodex.Tests.DVD
{
	// The DVD sources of the running program, used as a user does: a disc in the drive, its
	// source selected, its actions clicked and its dialogs answered.
	[Collection ("DVD program")]
	public class DvdTests
	{
		readonly DvdProgram program;

		public DvdTests (DvdProgram program)
		{
			this.program = program;
		}

		// The video library in a folder of the test's own.
		string UseVideoLibrary (string name)
		{
			string folder = Path.Combine (program.Home, name);
			ConfigurationClient.Set<string> ("library", "VideoLibrarySource-VideoLibrary_folder", folder);
			return folder;
		}

		// Inserts the disc and shows its source, with the disc's details in its view.
		DVDSource InsertAndSelect (string disc)
		{
			DVDSource source = program.Insert (disc);
			program.Select (source);
			DVDView view = (DVDView) source.Properties.Get<ISourceContents> ("Nereid.SourceContents");
			DvdProgram.WaitUntil (() => program.OnMain (() => view.Source == source));
			return source;
		}

		// Runs a backup of the source: START clicks Backup (and answers what it asks), then the
		// backup is waited for until the source is idle again. ON_UPDATE sees the job's reports
		// from the time the scheduler lists it. The job, or null when none ran.
		BackupJob RunBackup (DVDSource source, System.Action start, Action<Job> on_update = null)
		{
			BackupJob backup = null;
			List<string> statuses = new List<string> ();
			EventHandler on_status = delegate { lock (statuses) statuses.Add (source.GetStatusString ()); };
			Action<Job> on_added = job => {
				if (!(job is BackupJob))
					return;
				backup = (BackupJob) job;
				if (on_update != null)
					job.Updated += delegate { on_update (job); };
			};
			source.DVDStatusChanged += on_status;
			ServiceManager.JobScheduler.JobAdded += on_added;
			try {
				start ();
				DvdProgram.WaitUntil (() => { lock (statuses) return statuses.SkipWhile (s => s != "backing up").Contains ("idle"); });
			} finally {
				source.DVDStatusChanged -= on_status;
				ServiceManager.JobScheduler.JobAdded -= on_added;
			}
			return backup;
		}

		// Clicks Backup and answers the question about the existing file; the question's texts.
		string BackupOver (DVDSource source, ResponseType answer)
		{
			string texts = null;
			RunBackup (source, () => {
				program.Activate ("DVDSourceActions.BackupAction");
				program.Answer (program.WaitForDialog ("already exists", out texts), answer);
			});
			return texts;
		}

		[System.Runtime.InteropServices.DllImport ("libc")]
		static extern int symlink (string target, string path);

		static int TracksOf (string file)
		{
			return ServiceManager.DbConnection.Query<int> ("SELECT COUNT(*) FROM CoreTracks WHERE Uri = ? AND PrimarySourceID = ?",
				new Hyena.SafeUri (file).AbsoluteUri, ServiceManager.SourceManager.VideoLibrary.DbId);
		}

		[Fact]
		public void PlayOpensTheDiscInThePlayerAndShowsNowPlaying ()
		{
			string disc = program.MakeDisc ("PLAYED", seed: 2);
			try {
				DVDSource source = InsertAndSelect (disc);

				program.Activate ("DVDSourceActions.PlayAction");

				DvdProgram.WaitUntil (() => ServiceManager.SourceManager.ActiveSource is Banshee.NowPlaying.NowPlayingSource);
				Assert.Same (source.TrackInfo, ServiceManager.PlayerEngine.CurrentTrack);
				Assert.Equal ("dvd://" + disc, ServiceManager.PlayerEngine.ActiveEngine.CurrentUri.AbsoluteUri);
				Assert.Equal (Banshee.MediaEngine.PlayerState.Playing, ServiceManager.PlayerEngine.CurrentState);
			} finally {
				program.OnMain (() => { ServiceManager.PlayerEngine.Close (); return true; });
				program.Eject ();
			}
		}

		[Fact]
		public void BackupWritesTheImageIntoTheVideoLibraryWithItsIdentificationAndCover ()
		{
			string videos = UseVideoLibrary ("backup");
			string disc = program.MakeDisc ("SILENT_HARBOR");
			try {
				DVDSource source = InsertAndSelect (disc);
				DVDView view = (DVDView) source.Properties.Get<ISourceContents> ("Nereid.SourceContents");
				DvdProgram.WaitUntil (() => view.CurrentCover != null);

				BackupJob job = RunBackup (source, () => program.Activate ("DVDSourceActions.BackupAction"));

				Assert.Equal ("Backup done", job.Status);
				Assert.Equal (1.0, job.Progress);
				string iso = Path.Combine (videos, "The Silent Harbor.iso");
				Assert.Equal (new [] { iso }, Directory.GetFiles (videos));
				using (FileStream image = File.OpenRead (iso)) {
					byte [] descriptor = new byte [6];
					image.Seek (16 * 2048, SeekOrigin.Begin);
					image.Read (descriptor, 0, 6);
					Assert.Equal ("\u0001CD001", System.Text.Encoding.ASCII.GetString (descriptor));
					Assert.True (image.Length > 3 * 1024 * 1024);
				}

				Assert.Equal (1, TracksOf (iso));
				int track_id = DatabaseTrackInfo.GetTrackIdForUri (new Hyena.SafeUri (iso));
				DatabaseTrackInfo track = DatabaseTrackInfo.Provider.FetchSingle (track_id);
				Assert.Equal ("The Silent Harbor", track.AlbumTitle);
				Assert.True (DatabaseVideosIdentified.FetchOrCreate (track_id).FilmId > 0);
				string cover = Banshee.Base.CoverArtSpec.GetPath (Banshee.Base.CoverArtSpec.CreateArtistAlbumId (
					String.IsNullOrEmpty (track.AlbumArtist) ? null : track.AlbumArtist, track.AlbumTitle));
				Assert.True (File.Exists (cover), cover);
			} finally {
				program.Eject ();
			}
		}

		[Fact]
		public void CancellingABackupRemovesThePartialFile ()
		{
			string videos = UseVideoLibrary ("cancelled");
			string disc = program.MakeDisc ("SILENT_HARBOR_LONG", vob_size: 256 * 1024 * 1024);
			ManualResetEvent copying = new ManualResetEvent (false), cancelled = new ManualResetEvent (false);
			List<string> reports = new List<string> ();
			try {
				DVDSource source = InsertAndSelect (disc);

				// The copy waits at its first block seen until the test has cancelled it.
				RunBackup (source, () => {
					program.Activate ("DVDSourceActions.BackupAction");
					Assert.True (copying.WaitOne (30000));
					Assert.True (File.Exists (Path.Combine (videos, "The Silent Harbor.iso.tmp")));
					BackupJob job = (BackupJob) ServiceManager.JobScheduler.Jobs.Single (j => j is BackupJob);
					ServiceManager.JobScheduler.Cancel (job);
					cancelled.Set ();
				}, job => {
					lock (reports)
						reports.Add (job.Status);
					if (job.Progress > 0 && job.Progress < 1 && !copying.WaitOne (0)) {
						copying.Set ();
						cancelled.WaitOne (30000);
					}
				});

				Assert.Contains (reports, r => r.StartsWith ("Copying VIDEO_TS/"));
				Assert.DoesNotContain ("Backup done", reports);
				Assert.Empty (Directory.GetFiles (videos));
				Assert.Equal (0, TracksOf (Path.Combine (videos, "The Silent Harbor.iso")));
			} finally {
				cancelled.Set ();
				program.Eject ();
			}
		}

		[Fact]
		public void ABackupOverAnExistingFileAsksToOverwriteItOrNumberTheNewOne ()
		{
			string videos = UseVideoLibrary ("numbered");
			Directory.CreateDirectory (videos);
			string iso = Path.Combine (videos, "The Silent Harbor.iso");
			File.WriteAllText (iso, "an earlier backup");
			string disc = program.MakeDisc ("SILENT_HARBOR_AGAIN");
			try {
				DVDSource source = InsertAndSelect (disc);

				Assert.Contains ("saved as " + iso + "(1)", BackupOver (source, ResponseType.No));
				Assert.Contains ("saved as " + iso + "(2)", BackupOver (source, ResponseType.No));
				Assert.Contains ("File " + iso + " already exists", BackupOver (source, ResponseType.Yes));

				Assert.Equal (new [] { iso, iso + "(1)", iso + "(2)" }, Directory.GetFiles (videos).OrderBy (f => f));
				Assert.True (new FileInfo (iso).Length > 3 * 1024 * 1024);
				Assert.Equal (new FileInfo (iso).Length, new FileInfo (iso + "(2)").Length);
				Assert.Equal (1, TracksOf (iso + "(1)"));
			} finally {
				program.Eject ();
			}
		}

		[Fact]
		public void AFailedBackupStartIsReportedAndLeavesNoFile ()
		{
			string videos = UseVideoLibrary ("failed");
			string disc = program.MakeDisc ("SILENT_HARBOR_SCRATCHED");
			string lost = Path.Combine (disc, "AUDIO_TS", "LOST.AOB");
			Directory.CreateDirectory (Path.GetDirectoryName (lost));
			// A file the disc lists but that can't be read.
			Assert.Equal (0, symlink (Path.Combine (disc, "nowhere"), lost));
			try {
				DVDSource source = InsertAndSelect (disc);
				Assert.Equal ("The Silent Harbor", source.Name);

				string texts = null;
				RunBackup (source, () => {
					program.Activate ("DVDSourceActions.BackupAction");
					program.Answer (program.WaitForDialog ("Error during DVD backup of The Silent Harbor", out texts), ResponseType.Close);
				});

				Assert.Contains ("Cannot read " + lost, texts);

				Assert.False (Directory.Exists (videos) && Directory.GetFiles (videos).Length > 0);
				Assert.Equal (0, TracksOf (Path.Combine (videos, "The Silent Harbor.iso")));
			} finally {
				program.Eject ();
			}
		}

		[Fact]
		public void ManualIdentificationSearchesStepsThroughTheResultsAndSaves ()
		{
			string disc = program.MakeDisc ("MYSTERY", seed: 4);
			try {
				DVDSource source = InsertAndSelect (disc);
				Assert.Null (source.DVDVideoInfo);
				Widget view = ((ISourceContents) source.Properties.Get<ISourceContents> ("Nereid.SourceContents")).Widget;
				Func<string, Button> button = stock => DvdProgram.Widgets<Button> (view).First (b => b.Label == stock);
				Label position = DvdProgram.Labels (view).First (l => l.Parent == button (Stock.GoForward).Parent);
				Assert.False (program.Action ("DVDSourceActions.BackupAction").Sensitive);

				program.OnMain (() => {
					DvdProgram.Widgets<Entry> (view).First ().Text = "el";
					button (Stock.Find).Click ();
					return true;
				});
				Assert.Matches (@"^1 / [2-9]$", program.OnMain (() => position.Text));
				string first = program.OnMain (() => ((DatabaseFilmInfo) ((DVDWidget) view).CurrentVideoInfo).Title);
				program.OnMain (() => { button (Stock.GoForward).Click (); return true; });
				Assert.StartsWith ("2 / ", program.OnMain (() => position.Text));
				string second = program.OnMain (() => ((DatabaseFilmInfo) ((DVDWidget) view).CurrentVideoInfo).Title);
				Assert.NotEqual (first, second);
				program.OnMain (() => { button (Stock.Save).Click (); return true; });

				Assert.Equal (second, source.Name);
				Assert.True (program.OnMain (() => program.Action ("DVDSourceActions.BackupAction").Sensitive));
			} finally {
				program.Eject ();
			}
		}

		[Fact]
		public void EjectUnmapsTheSourceAndARemovedDiscDisappears ()
		{
			string disc = program.MakeDisc ("EJECTED", seed: 5);
			try {
				DVDSource source = InsertAndSelect (disc);
				Gtk.Action eject = program.Action ("Source.UnmapSourceAction");
				Assert.Equal ("Eject Disc", program.OnMain (() => eject.Label));

				program.Activate ("Source.UnmapSourceAction");
				DvdProgram.WaitUntil (() => program.SourceOf (disc) == null);
				Assert.Same (ServiceManager.SourceManager.MusicLibrary, ServiceManager.SourceManager.ActiveSource);
				Assert.Empty (ServiceManager.HardwareManager.GetAllCdromDevices ().Single ());

				// Taken out and put in again while the program runs (the drive looks twice a second).
				Directory.Delete (disc, true);
				Thread.Sleep (1000);
				program.MakeDisc ("EJECTED", seed: 5);
				DvdProgram.WaitUntil (() => program.SourceOf (disc) != null);
				Directory.Delete (disc, true);
				DvdProgram.WaitUntil (() => program.SourceOf (disc) == null);
			} finally {
				program.Eject ();
			}
		}
	}
}
