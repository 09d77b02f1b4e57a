using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Hyena.Jobs;
using Banshee.Brarodex;
using Banshee.Gui.Widgets;
using Banshee.ServiceStack;
using Hyena.Data.Sqlite;
using Xunit;

namespace Brarodex.Tests
{
	// The main window's widgets, used as a user does (DriveMainWindow starts the program and clicks
	// for the test): the video details panel, the compact-mode button, the database status label
	// and the ad banner.
	public class MainWindowTests
	{

		// The program reaching the web services stand-in through http_proxy.
		static ProgramRun StartWithWebServices (WebServicesRun web, params string [] args)
		{
			ProgramRun run = new ProgramRun ();
			web.ProxyFor (run);
			return run.StartProgram (ProgramRun.Driver, args);
		}

		// The track editor opened on TITLE, its video page searching TYPE titles for SEARCH (RESULTS:
		// the page's current title, and the results with their year), then identifying the video as CHOICE.
		static void IdentifyInEditor (ProgramRun run, string title, string type, string search, string results, string choice)
		{
			run.Send ("select " + title);
			run.Send ("click Track.TrackEditorAction");
			run.Send ("editor-search " + type + "|" + search);
			Assert.EndsWith ("results: " + results, run.WaitFor ("driver: results: "));
			run.Send ("editor-choose " + choice);
			Assert.EndsWith ("closed", run.WaitFor ("driver: editor: "));
		}

		[Fact]
		public void SelectingAFilmShowsItsDetailsKeepsTheRatingAndCoverAndPlaysTheTrailer ()
		{
			using (WebServicesRun web = new WebServicesRun ().Start ())
			using (ProgramRun run = StartWithWebServices (web)) {
				// Two folders of plain names, as in the track editor's test.
				string videos = Path.Combine (run.Home, "library", "videos");
				Directory.CreateDirectory (videos);
				run.Send ("identify " + Media.Avi (videos, "The Silent Harbor (2004).avi", 95 * 60, 640, 352) + " tt9000001");
				run.WaitFor ("driver: identified: \\d+ The Silent Harbor");
				run.Send ("import " + Media.Avi (videos, "holidays.avi", 5 * 60, 320, 240));
				run.WaitFor ("driver: imported:");

				run.Send ("select The Silent Harbor");
				Assert.EndsWith ("selected: The Silent Harbor", run.WaitFor ("driver: selected: "));
				string details = run.Ask ("details", @"covers=[2-9].*trailer=http");
				Assert.Contains ("shown=True|title=The Silent Harbor|synopsis=A lighthouse keeper finds a ship", details);
				Assert.Contains ("|duration=01:52:00|", details);
				Assert.Contains ("|director=Ines Valderrama|actors=Mateo Lorca, Helen Marsh|genres=Drama, Mystery|", details);
				Assert.Contains ("|trailer=http://www.youtube.com/videoplayback?v=SilentHrbr1", details);

				run.Send ("rate 5");
				run.Send ("next-cover");
				run.WaitFor ("driver: cover: next");
				run.Send ("trailer");
				run.WaitFor ("driver: trailer: clicked");
				run.Send ("playing");
				Assert.Contains ("Playing http://www.youtube.com/videoplayback?v=SilentHrbr1", run.WaitFor ("driver: playing: "));

				run.Send ("select holidays");
				Assert.EndsWith ("selected: holidays", run.WaitFor ("driver: selected: "));
				details = run.Ask ("details", @"definition=320x240");
				Assert.Contains ("title=holidays|synopsis=|rating=0|duration=00:05:00|definition=320x240|director=|actors=|genres=|covers=0|trailer=", details);

				// Back on the film, the user's rating wins over the film's, and the saved cover is one more.
				run.Send ("select The Silent Harbor");
				details = run.Ask ("details", @"covers=4.*trailer=http");
				Assert.Contains ("|rating=5|", details);

				// A video whose track can no longer be read takes no rating, nor gives it to the film.
				using (HyenaSqliteConnection db = new HyenaSqliteConnection (run.DatabaseFile))
					db.Execute ("DELETE FROM CoreTracks WHERE Title = 'holidays'");
				run.Send ("select holidays");
				Assert.EndsWith ("selected: holidays", run.WaitFor ("driver: selected: "));
				run.Send ("rate 3");
				run.WaitFor ("driver: rated: 3");
				run.Dispose ();

				using (HyenaSqliteConnection db = new HyenaSqliteConnection (run.DatabaseFile))
					Assert.Equal (5, db.Query<int> ("SELECT Rating FROM CoreTracks WHERE Title = 'The Silent Harbor'"));
				string covers = Path.Combine (run.Home, "cache", "brarodex", "album-art");
				Assert.True (File.Exists (Path.Combine (covers, "inesvalderrama-thesilentharbor.jpg")));
				Assert.True (File.Exists (Path.Combine (covers, "512", "inesvalderrama-thesilentharbor.jpg")));
			}
		}

		[Fact]
		public void TheTrackEditorsVideoPageIdentifiesVideosByHand ()
		{
			using (WebServicesRun web = new WebServicesRun ().Start ())
			using (ProgramRun run = StartWithWebServices (web, "--debug")) {
				// Two folders of plain names: the identification reads the two folders above a file.
				string videos = Path.Combine (run.Home, "library", "videos");
				Directory.CreateDirectory (videos);
				run.Send ("identify " + Media.Avi (videos, "The Silent Harbor (2004).avi", 60, 320, 240) + " tt9000001");
				run.WaitFor ("driver: identified: ");
				run.Send ("import " + Media.Avi (videos, "holidays.avi", 60, 320, 240));
				// The list reloads once the new video is passed over, losing its selection.
				run.WaitFor ("Finished - Identifying videos");

				// The file that no service knows becomes the episode chosen.
				IdentifyInEditor (run, "holidays", "TV Episode", "Copper Street", " | Copper Street (2005)", "Copper Street|Season 2|02");
				run.Send ("select Copper Street - Season 2 - Episode 2");
				run.Ask ("details", @"title=Copper Street\|synopsis=Two detectives");

				// The known film becomes the film chosen, and is then never identified again.
				IdentifyInEditor (run, "The Silent Harbor", "Movie", "Red Orchard", "The Silent Harbor | Red Orchard (1998)", "Red Orchard");
				run.Send ("select Red Orchard");
				run.Ask ("details", @"title=Red Orchard\|synopsis=Two families");
				run.Send ("click Track.TrackEditorAction");
				// A title is searched whole, and each film known by no IMDb id is kept.
				run.Send ("editor-search Movie|Salt & Amber");
				Assert.DoesNotContain ("Salt Flats", run.WaitFor ("driver: results: "));
				run.Send ("editor-search Movie|Salt");
				string salt = run.WaitFor ("driver: results: ");
				Assert.Contains ("Salt & Amber (2009)", salt);
				Assert.Contains ("Salt Flats (2013)", salt);
				run.Send ("editor-never");
				Assert.EndsWith ("closed", run.WaitFor ("driver: editor: "));
				run.Dispose ();

				using (HyenaSqliteConnection db = new HyenaSqliteConnection (run.DatabaseFile)) {
					Assert.Equal ("2|2|0", db.Query<string> ("SELECT SeasonNo || '|' || EpisodeNo || '|' || NeverIdentify FROM VideosIdentified " +
						"JOIN TVSeasons ON (TVSeasons.id = VideosIdentified.FilmID) WHERE Type = 2 AND Uri LIKE '%holidays%'"));
					Assert.Equal ("Red Orchard|1", db.Query<string> ("SELECT Title || '|' || NeverIdentify FROM VideosIdentified " +
						"JOIN Films ON (Films.FilmID = VideosIdentified.FilmID) WHERE Type = 1"));
				}
			}
		}

		[Fact]
		public void PlayingAVideoShowsItsDetailsAndSelectingMusicHidesThem ()
		{
			using (ProgramRun run = new ProgramRun ().StartProgram (ProgramRun.Driver)) {
				run.Send ("import " + Media.Avi (run.Home, "holidays.avi", 60, 320, 240));
				run.Send ("import " + Media.Wav (run.Home, "song.wav", 60, "Song", "Band"));
				run.WaitFor ("driver: imported:");
				run.WaitFor ("driver: imported:");

				run.Send ("play holidays");
				run.Ask ("playing", "Playing .*holidays.avi");
				run.Ask ("details", @"shown=True\|title=holidays\|.*definition=320x240");
				run.Send ("select Song");
				run.Ask ("details", @"shown=False");
			}
		}

		[Fact]
		public void TheCompactModeButtonSwitchesToTheCompactPlayerAndBack ()
		{
			using (ProgramRun run = new ProgramRun ().StartProgram (ProgramRun.Driver)) {
				run.Send ("mini");
				Assert.Contains ("True browser visible False", run.WaitFor ("driver: mini: "));
				run.Send ("mini");
				Assert.Contains ("False browser visible True", run.WaitFor ("driver: mini: "));
			}
		}

		[Fact]
		public void TheStatusLabelShowsTheLibraryImport ()
		{
			using (ProgramRun run = new ProgramRun ().StartProgram (ProgramRun.Driver)) {
				string music = Path.Combine (run.Home, "music");
				Directory.CreateDirectory (music);
				for (int i = 0; i < 20; i++)
					Media.Wav (music, i + ".wav", 1, "Song " + i, "Band");
				run.Send ("watch-status");
				// The jobs of the start (the account's registration, the radio stations) end first.
				run.WaitFor ("driver: status: $");
				using (ProgramRun front_end = new ProgramRun (run.Home).StartFrontEnd ()) {
					front_end.Send ("{\"service_name\":\"StartScanningDir\",\"args\":{\"uri\":\"" + music + "\"}}");
					front_end.WaitFor ("\"type\":\"MusicTrackAdded\"");
					run.WaitFor (@"driver: status: Importing media: \d+\.wav");
					run.WaitFor ("driver: status: $");
				}
			}
		}

		class InstantJob : SimpleAsyncJob
		{
			public InstantJob () : base ("Importing media", PriorityHints.None) {}
			protected override void Run () { OnFinished (); }
		}

		// An import that ends before the scheduler announces it (as one of a folder that doesn't
		// exist can) leaves no status behind.
		[Fact]
		public void AJobThatEndsBeforeItIsAnnouncedLeavesNoStatus ()
		{
			ServiceManager.RegisterService (new JobSchedulerService ());
			Scheduler scheduler = ServiceManager.JobScheduler;
			ManualResetEvent removed = new ManualResetEvent (false);
			scheduler.JobAdded += job => removed.WaitOne (10000);
			ScannerMonitor monitor = new ScannerMonitor ();
			scheduler.JobRemoved += job => removed.Set ();
			scheduler.Add (new InstantJob ());
			Assert.Equal ("", monitor.Status);
		}

		[Fact]
		public void TheBannerShowsTheAdServiceOfferAndAClickIsRecorded ()
		{
			using (ProgramRun run = new ProgramRun ().StartProgram (ProgramRun.Driver)) {
				run.Send ("banner");
				// The form's window sits in the banner's place, not over the sources and the menu.
				Assert.Matches ("ready=True offer=1 form=[0-9a-f]+ mapped=True at=0,0$", run.WaitFor ("driver: banner: "));
				string folder = Path.Combine (run.Home, "config", "dallarix");
				Assert.StartsWith ("1 banner_300_250 ", File.ReadAllText (Path.Combine (folder, "offers.log")));
				Assert.Contains ("width:300px;height:250px", File.ReadAllText (Path.Combine (folder, "banner_300_250.html")));

				run.Send ("banner-click");
				Assert.Contains ("offer 0", run.WaitFor ("driver: banner-click: "));
				Assert.StartsWith ("1  ", File.ReadAllText (Path.Combine (folder, "clicks.log")));
			}
		}

		// Each banner stops its own timer.
		[Fact]
		public void TwoBannersEachStopTheirOwnTimer ()
		{
			Environment.SetEnvironmentVariable ("XDG_CONFIG_HOME", Path.Combine (Run.TempDir (), "config"));
			Gtk.Application.Init ();
			DallaRixDisplay first = new DallaRixDisplay ();
			DallaRixDisplay second = new DallaRixDisplay ();
			first.Dispose ();
			second.Dispose ();
		}

		[Fact]
		public void WithoutTheAdServiceTheBannerStaysEmpty ()
		{
			using (ProgramRun run = new ProgramRun ()) {
				// The ad service can't keep its folder: Initialize fails.
				Directory.CreateDirectory (Path.Combine (run.Home, "config"));
				File.WriteAllText (Path.Combine (run.Home, "config", "dallarix"), "");
				run.StartProgram (ProgramRun.Driver);
				run.WaitFor ("DALLARIX ERROR");
				run.Send ("banner");
				Assert.Contains ("ready=False offer=0", run.WaitFor ("driver: banner: "));
			}
		}
	}
}
