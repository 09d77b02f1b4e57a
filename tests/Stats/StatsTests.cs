/*
 * Drives the whole program against a web service run on this machine and checks what the usage
 * statistics code sends and keeps, and the one-time radio station import. Each test starts a
 * WebServicesRun, starts a ProgramRun whose requests that service answers, and waits for a log
 * line that marks a stage as finished. It then disposes the run and reads either the posts the
 * service stored or the program's SQLite database directly. Several tests plant rows in the
 * database between two starts on the same home. A first run must therefore create the home and its
 * tables, the test edits them, and a second start finds and sends them.
 */
using System;
using System.IO;
using System.Linq;
using Hyena;
using Hyena.Data.Sqlite;
using Hyena.Json;
using Xunit;

namespace Brarodex.Tests
{
	// The usage statistics and the radio station fetcher of the Brarodex extension, run as a user
	// starts the program, against the web services stand-in.
	public class StatsTests
	{
		/// <summary>
		/// Config key holding the instance id the program registered; tests compare it with the iid
		/// the service stored, and preset or read it back to check when a new registration happens.
		/// </summary>
		const string InstanceKey = "plugins.brarodex.stats/instance_id";

		/// <summary>
		/// Blocks until the account stage logs its finish, so registration and any sending of
		/// pending statistics have run before the caller inspects the service; passing an earlier
		/// run's Home starts on that run's config and database.
		/// </summary>
		static ProgramRun StartedAt (WebServicesRun service, string home = null)
		{
			// Serve is applied to the run before Start, so the program's requests reach this
			// service from its first moment.
			ProgramRun run = service.Serve (new ProgramRun (home)).Start ("--debug");
			run.WaitFor ("Finished - Brarodex Account");
			return run;
		}

		/// <summary>
		/// Flattens every stored statistics post into its playbacks, because one start can make
		/// several posts (one per activity and timestamp) and tests count playbacks across all of
		/// them.
		/// </summary>
		static JsonObject [] Playbacks (WebServicesRun service)
		{
			return service.Stored ("statistics").Cast<JsonObject> ()
				.SelectMany (s => ((JsonArray) s["playbacks"]).Cast<JsonObject> ()).ToArray ();
		}

		static int Count (ProgramRun run, string sql)
		{
			// A new connection per query on the run's database file; callers use it between runs,
			// when the program has stopped and its writes are in the file.
			using (HyenaSqliteConnection db = new HyenaSqliteConnection (run.DatabaseFile))
				return db.Query<int> (sql);
		}

		static void Execute (ProgramRun run, string sql, params object [] args)
		{
			// The statement's ? placeholders are bound in order to args, which lets tests plant
			// rows the program will find at its next start.
			using (HyenaSqliteConnection db = new HyenaSqliteConnection (run.DatabaseFile))
				db.Execute (sql, args);
		}

		static void AddPlayback (ProgramRun run, string title, int activity, DateTime activity_timestamp)
		{
			// Only the title, activity id and timestamp vary; the other columns are fixed music
			// metadata, so tests tell rows apart by title and the sending code groups them by
			// activity and timestamp.
			Execute (run, "INSERT INTO PlaybackEvents (Type, Duration, Artist, Collection, Title, Year, Language, Source, Tags, ActivityID, ActivityTimestamp) VALUES ('music', 30, 'Singer', 'Album', ?, 2001, 'N/A', 'Local', 'Pop', ?, ?)",
				title, activity, DateTimeUtil.FromDateTime (activity_timestamp));
		}

		/// <summary>
		/// The second start reuses the first home, so it must find the stored id and only report an
		/// activity: one instance, two activities, both carrying that id, and the config value
		/// unchanged afterwards.
		/// </summary>
		[Fact]
		public void TheInstanceIsRegisteredOnceAndAnActivityAtEachStart ()
		{
			using (WebServicesRun service = new WebServicesRun ().Start ()) {
				ProgramRun first = StartedAt (service);
				first.Dispose ();
				// Read after Dispose so the config the first run wrote is complete.
				string iid = first.GetConfig (InstanceKey);
				StartedAt (service, first.Home).Dispose ();

				JsonObject instance = (JsonObject) Assert.Single (service.Stored ("instances"));
				Assert.Equal (iid, instance["iid"]);
				JsonArray activities = service.Stored ("activities");
				Assert.Equal (2, activities.Count);
				// Every activity, from either start, names the same instance.
				Assert.All (activities, a => Assert.Equal (iid, ((JsonObject) a)["iid"]));
				Assert.Equal (iid, first.GetConfig (InstanceKey));
			}
		}

		[Fact]
		public void PlayedSecondsAndFrontEndStatisticsReachTheServiceAtTheNextStart ()
		{
			using (WebServicesRun service = new WebServicesRun ().Start ()) {
				ProgramRun run = StartedAt (service);
				string music = Path.Combine (run.Home, "music");
				Directory.CreateDirectory (music);
				// A three-second file; the recorded duration is accepted as 2 or 3 because start
				// and stop of playback aren't timed exactly by the test.
				string song = Media.Wav (music, "song.wav", 3, "Song", "Singer", "Album", "Pop");
				using (ProgramRun front_end = new ProgramRun (run.Home).StartFrontEnd ()) {
					front_end.Send ("{\"service_name\":\"StartScanningDir\",\"args\":{\"uri\":\"" + music + "\"}}");
					front_end.WaitFor ("\"type\":\"MusicTrackAdded\"");
					front_end.Send ("{\"service_name\":\"PlayFile\",\"args\":{\"file_uri\":\"" + new Uri (song).AbsoluteUri + "\"}}");
					front_end.WaitFor ("\"TrackTitle\":\"Song\".*\"player_state\":\"PLAYING\"");
					// Sleeping past the file's length lets it play to its end, so its seconds are
					// recorded as a playback.
					System.Threading.Thread.Sleep (4000);
					// Front-end statistics for a video with its own duration and two tags; it
					// becomes the second of the two playbacks checked below.
					front_end.Send ("{\"service_name\":\"MediaStats\",\"args\":{\"media_type\":\"video\",\"duration\":42,\"info\":{\"artist\":\"Cast\",\"collection\":\"Films\",\"entry\":\"Clip\",\"year\":1999,\"language\":\"en\",\"source\":\"Local\",\"tags\":[\"Drama\",\"Comedy\"]}}}");
					front_end.Send ("{\"service_name\":\"NavigationStats\",\"args\":{\"path\":\"Music/Albums/\",\"event\":\"ENTER\",\"date\":\"2026-01-02 10:00:00\"}}");
					// The path is sent without its root and with ENTER; the log shows it stored
					// under Immersed/ as a start, the form the service later receives in
					// usage_args.
					run.WaitFor ("Recording NavigationEvent: Immersed/Music/Albums, start, 2026-01-02 10:00:00");
					// Gives the program time to store the last message before the front end is
					// closed.
					System.Threading.Thread.Sleep (1000);
				}
				run.Dispose ();
				// Statistics go out only at a start, so after this first run the service has none
				// yet.
				Assert.Empty (service.Stored ("statistics"));

				// The first run's activity is 1; waiting for its sent line ensures the posts are
				// stored before the assertions read them.
				using (ProgramRun next = service.Serve (new ProgramRun (run.Home)).Start ("--debug"))
					next.WaitFor (@"Pending statistics for <ActivityID=1, .*> sent");

				JsonObject [] playbacks = Playbacks (service);
				Assert.Equal (2, playbacks.Length);
				JsonObject played = playbacks.Single (p => (string) p["entry"] == "Song");
				Assert.Equal ("music", played["media_type"]);
				Assert.InRange ((int) played["duration"], 2, 3);
				// Tags arrive as objects with a code, not as plain strings.
				Assert.Equal ("Pop", ((JsonObject) ((JsonArray) played["tags"])[0])["code"]);
				JsonObject clip = playbacks.Single (p => (string) p["entry"] == "Clip");
				Assert.Equal (42, clip["duration"]);
				Assert.Equal (2, ((JsonArray) clip["tags"]).Count);
				// The front end's playback is stamped with the instance id from this home's
				// config.
				Assert.Equal (run.GetConfig (InstanceKey), clip["instance"]);
				// Rows that were sent are deleted from the local table, and so are the navigation
				// rows checked below.
				Assert.Equal (0, Count (run, "SELECT COUNT(*) FROM PlaybackEvents"));
				Assert.Contains (service.Stored ("statistics").Cast<JsonObject> ()
					.SelectMany (p => ((JsonArray) p["usages"]).Cast<JsonObject> ())
					.SelectMany (u => ((JsonArray) u["cases"]).Cast<JsonObject> ()),
					c => (string) c["usage_args"] == "Immersed/Music/Albums");
				Assert.Equal (0, Count (run, "SELECT COUNT(*) FROM NavigationEvents"));
			}
		}

		// Each finished activity is sent on its own, one post per activity and timestamp; the one
		// now running keeps its events, and an activity with nothing to report is deleted unsent.
		[Fact]
		public void PendingAreTheOtherActivitiesEachWithItsTimestamp ()
		{
			using (WebServicesRun service = new WebServicesRun ().Start ()) {
				ProgramRun run = StartedAt (service);
				run.Dispose ();
				// t2 lies five hours after t1, so activity 1 gets two distinct timestamps and thus
				// two posts.
				DateTime t1 = new DateTime (2026, 1, 2, 10, 0, 0), t2 = t1.AddHours (5);
				// A visit of no seconds (left within the second it began) is passed over alone.
				Execute (run, "INSERT INTO NavigationEvents (NavPath, Start, ActivityID, ActivityTimestamp) VALUES ('Immersed/Radio', ?, 1, ?)",
					DateTimeUtil.FromDateTime (t1.AddMinutes (1)), DateTimeUtil.FromDateTime (t1));
				// Music starts at the same second as Radio and ten seconds before Videos, which
				// gives the expected Immersed/Music:10 case below.
				Execute (run, "INSERT INTO NavigationEvents (NavPath, Start, ActivityID, ActivityTimestamp) VALUES ('Immersed/Music', ?, 1, ?)",
					DateTimeUtil.FromDateTime (t1.AddMinutes (1)), DateTimeUtil.FromDateTime (t1));
				Execute (run, "INSERT INTO NavigationEvents (NavPath, Start, ActivityID, ActivityTimestamp) VALUES ('Immersed/Videos', ?, 1, ?)",
					DateTimeUtil.FromDateTime (t1.AddMinutes (1).AddSeconds (10)), DateTimeUtil.FromDateTime (t1));
				// Early and Later share activity 1 but not its timestamp, so they end up in
				// separate posts.
				AddPlayback (run, "Early", 1, t1);
				AddPlayback (run, "Later", 1, t2);
				// Activity 2 is the one the next start runs under, so this row must stay unsent.
				AddPlayback (run, "Current", 2, t2);
				// Activity 3 has only a video identification row; the counts below show it is
				// deleted while no third post is made.
				Execute (run, "INSERT INTO VideoIdentificationEvents (Success, FileUrl, Title, FormerTitle, ActivityID, ActivityTimestamp) VALUES (1, 'file:///film.avi', 'Film', 'film', 3, ?)",
					DateTimeUtil.FromDateTime (t2));

				StartedAt (service, run.Home).Dispose ();

				JsonObject [] posts = service.Stored ("statistics").Cast<JsonObject> ().ToArray ();
				// Two posts, both for activity 1: one at t1 and one at t2.
				Assert.Equal (2, posts.Length);
				// Only the t1 post carries usages, since every navigation row was planted at t1.
				JsonObject early = posts.Single (p => ((JsonArray) p["usages"]).Count > 0);
				Assert.Equal ("Early", ((JsonObject) ((JsonArray) early["playbacks"])[0])["entry"]);
				JsonArray cases = (JsonArray) ((JsonObject) ((JsonArray) early["usages"])[0])["cases"];
				Assert.Equal (new [] { "Immersed/Music:10", "Immersed/Videos:1" },
					cases.Cast<JsonObject> ().Select (c => c["usage_args"] + ":" + c["usage_time"]));
				Assert.Equal (new [] { "Early", "Later" }, Playbacks (service).Select (p => (string) p["entry"]).OrderBy (e => e));
				// The running activity's playback is the only row left in the table.
				Assert.Equal (1, Count (run, "SELECT COUNT(*) FROM PlaybackEvents WHERE Title = 'Current'"));
				Assert.Equal (1, Count (run, "SELECT COUNT(*) FROM PlaybackEvents"));
				Assert.Equal (0, Count (run, "SELECT COUNT(*) FROM NavigationEvents"));
				Assert.Equal (0, Count (run, "SELECT COUNT(*) FROM VideoIdentificationEvents"));
			}
		}

		[Fact]
		public void StatisticsTheServiceRefusesAreKept ()
		{
			// Two services: the first registers the instance, the second only receives the
			// statistics post and has never seen the instance.
			using (WebServicesRun service = new WebServicesRun ().Start ())
			using (WebServicesRun other = new WebServicesRun ().Start ()) {
				ProgramRun run = StartedAt (service);
				run.Dispose ();
				AddPlayback (run, "Kept", 1, new DateTime (2026, 1, 2, 10, 0, 0));
				// A statistics service that never saw this instance.
				ProgramRun next = service.Serve (new ProgramRun (run.Home));
				// Only the statistics URL is changed, so registration and the activity still go to
				// the first service.
				next.SetConfig ("libraries.brarodex_account/statistics", "http://127.0.0.1:" + other.Port + "/account/1.0/statistics");
				using (next.Start ("--debug")) {
					// The refusal is logged with its status; the run still finishes its account
					// stage.
					next.WaitFor ("POST http://127.0.0.1:" + other.Port + "/account/1.0/statistics answered 404");
					next.WaitFor ("Finished - Brarodex Account");
				}

				Assert.Empty (other.Stored ("statistics"));
				// A refused post leaves its playback in the database for a later start.
				Assert.Equal (1, Count (run, "SELECT COUNT(*) FROM PlaybackEvents WHERE Title = 'Kept'"));
			}
		}

		// A service that doesn't know the kept instance refuses its activity: the instance id is
		// dropped and nothing is sent; the next start registers a new instance and sends then.
		[Fact]
		public void ARefusedActivityDropsTheInstanceAndTheNextStartRegistersAnew ()
		{
			using (WebServicesRun service = new WebServicesRun ().Start ()) {
				// This run is never started; it only provides a home and config, so the first
				// started program finds a preset id the service never registered.
				ProgramRun run = new ProgramRun ();
				run.SetConfig (InstanceKey, "lost-instance");
				using (ProgramRun first = StartedAt (service, run.Home))
					Assert.Contains ("/account/1.0/activity answered 404", first.Output);
				// The ?? "" accepts either a removed key or an emptied one.
				Assert.Equal ("", run.GetConfig (InstanceKey) ?? "");
				// Planted under an activity id other than the next start's, so that start treats
				// it as pending and sends it.
				AddPlayback (run, "Waiting", 7, new DateTime (2026, 1, 2, 10, 0, 0));

				StartedAt (service, run.Home).Dispose ();

				string iid = run.GetConfig (InstanceKey);
				// Exactly one instance exists, registered by the second start, and its id is now
				// in the config.
				Assert.Equal (iid, ((JsonObject) Assert.Single (service.Stored ("instances")))["iid"]);
				JsonObject sent = Assert.Single (Playbacks (service));
				Assert.Equal ("Waiting", sent["entry"]);
				// The waiting playback is sent with the new instance id, not the dropped one.
				Assert.Equal (iid, sent["instance"]);
				Assert.Equal (0, Count (run, "SELECT COUNT(*) FROM PlaybackEvents"));
			}
		}

		// The radio fetcher fills a library without Xiph stations with the directory's stations,
		// filed by genre; once they are there it doesn't fetch again.
		[Fact]
		public void TheRadioDirectoryIsFetchedOnceIntoTheLibrary ()
		{
			using (WebServicesRun service = new WebServicesRun ().Start ()) {
				// Waits for the station import stage instead of the account stage.
				ProgramRun run = service.Serve (new ProgramRun ()).Start ("--debug");
				run.WaitFor ("Finished - Importing stations");
				run.Dispose ();

				using (HyenaSqliteConnection db = new HyenaSqliteConnection (run.DatabaseFile)) {
					// All stations imported from the directory are marked with this Conductor
					// value, so six rows means the whole directory was filed.
					Assert.Equal (6, db.Query<int> ("SELECT COUNT(*) FROM CoreTracks WHERE Conductor = 'Xiph Radio Station'"));
					Assert.Equal (2, db.Query<int> ("SELECT COUNT(*) FROM CoreTracks WHERE Genre = 'Rock' AND Title IN ('Copper Rock Radio', 'Garage Rock Live')"));
					Assert.Equal ("http://stream.radio.example/stream/1001", db.Query<string> ("SELECT Uri FROM CoreTracks WHERE Title = 'Harbor Jazz FM' AND Genre = 'Jazz'"));
				}

				// A second start on the same home must not log any line ending right after
				// "Starting - ".
				using (ProgramRun next = StartedAt (service, run.Home))
					Assert.DoesNotMatch ("(?m)Starting - $", next.Output);
				// The service logs each request as a line; a single directory GET across both
				// starts shows the second start did not fetch it again.
				Assert.Equal (1, service.Output.Split ('\n').Count (l => l.StartsWith ("GET dir.xiph.org/yp.xml")));
				// No station was added twice: the library still holds six tracks.
				Assert.Equal (6, Count (run, "SELECT COUNT(*) FROM CoreTracks"));
			}
		}
	}
}
