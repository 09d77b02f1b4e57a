/*
 * Drives the running program through its JSON service messages and its XML-RPC port. Each test
 * starts from StartWithMusic, so a fresh Home holds three tagged WAV files that the front end has
 * asked to be scanned. Requests go out through Send as JSON objects with a service_name and its
 * args. Answers are read back with WaitFor, which takes a regular expression and returns the
 * matched output. Several requests get no reply, so the tests either wait on a later reply or
 * sleep before checking, and they dispose the run before reading its database or config file.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Hyena.Data.Sqlite;
using Xunit;

namespace Brarodex.Tests
{
	// The Brarodex extension's API, as the front end (its stand-in) and XML-RPC clients use it,
	// against the running program with a small music library.
	public class JsonApiTests
	{
		// The program with three songs imported through StartScanningDir, and a front end synced.
		static ProgramRun StartWithMusic (out ProgramRun front_end, int first_seconds = 60)
		{
			ProgramRun run = new ProgramRun ();
			string music = Path.Combine (run.Home, "music");
			Directory.CreateDirectory (music);
			// Only the first song's length can change, and a short first song lets a playlist test
			// reach its end within seconds. Songs one and two share Band A and First Album, so the
			// album queries see one album of two tracks and one album of one.
			Media.Wav (music, "1.wav", first_seconds, "Song One", "Band A", "First Album", "Rock");
			Media.Wav (music, "2.wav", 60, "Song Two", "Band A", "First Album", "Rock");
			Media.Wav (music, "3.wav", 60, "Song Three", "Band B", "Other Album", "Jazz");
			run.Start ();
			// The front end is started only once the XML-RPC server reports that it is listening.
			run.WaitFor ("RPC XML Started listening");
			front_end = new ProgramRun (run.Home).StartFrontEnd ();
			front_end.Send ("{\"service_name\":\"StartScanningDir\",\"args\":{\"uri\":\"" + music + "\"}}");
			// Later tests refer to the imported songs by track ids 1, 2 and 3.
			front_end.WaitFor ("\"type\":\"MusicTrackAdded\"");
			return run;
		}

		// A playlist made by the front end and filled with TRACKS; its id.
		static string NewPlaylist (ProgramRun front_end, string tracks)
		{
			front_end.Send ("{\"service_name\":\"CreatePlaylist\",\"args\":{\"query_id\":1}}");
			// The new playlist's id is the first "id":number in the PlaylistCreated reply.
			string id = System.Text.RegularExpressions.Regex.Match (front_end.WaitFor ("\"PlaylistCreated\""), "\"id\":(\\d+)").Groups[1].Value;
			// With "1,3" the playlist becomes Song One followed by Song Three.
			front_end.Send ("{\"service_name\":\"AddToPlaylist\",\"args\":{\"playlist_id\":" + id + ",\"tracks\":[" + tracks + "],\"position\":0}}");
			// Nothing waits for an answer to AddToPlaylist, so the pause gives the program time to
			// fill the playlist before the caller uses it.
			System.Threading.Thread.Sleep (1500);
			return id;
		}

		static string Uri (ProgramRun run, string name)
		{
			// Turns a name in the music folder into the file URI that PlayFile takes, and the file
			// need not exist.
			return new Uri (Path.Combine (run.Home, "music", name)).AbsoluteUri;
		}

		[Fact]
		public void PlaybackRequestsPlayPauseAndReport ()
		{
			ProgramRun front_end;
			using (ProgramRun run = StartWithMusic (out front_end))
			using (front_end) {
				// A missing file is asked for first. The later requests must still be served, and
				// the final check shows that its name never reaches the program's output.
				front_end.Send ("{\"service_name\":\"PlayFile\",\"args\":{\"file_uri\":\"" + Uri (run, "missing.wav") + "\"}}");
				front_end.Send ("{\"service_name\":\"PlayFile\",\"args\":{\"file_uri\":\"" + Uri (run, "2.wav") + "\"}}");
				front_end.WaitFor ("\"PlayerState\".*\"TrackTitle\":\"Song Two\".*\"player_state\":\"PLAYING\"");

				// The volume request after an unknown service shows that the program kept handling
				// messages.
				front_end.Send ("{\"service_name\":\"NoSuchService\",\"args\":{}}");
				front_end.Send ("{\"service_name\":\"SetCurrentVolume\",\"args\":{\"volume\":40}}");
				front_end.WaitFor ("\"CurrentVolume\".*\"volume\":40");
				front_end.Send ("{\"service_name\":\"CurrentTrack\",\"args\":{}}");
				front_end.WaitFor ("\"service_name\":\"CurrentTrack\".*\"ArtistName\":\"Band A\"");
				front_end.Send ("{\"service_name\":\"PausePlaying\",\"args\":{}}");
				front_end.WaitFor ("\"PlayerState\".*\"player_state\":\"PAUSED\"");
				front_end.Send ("{\"service_name\":\"TogglePlaying\",\"args\":{\"restart\":true}}");
				front_end.WaitFor ("\"PlayerState\".*\"player_state\":\"PLAYING\"");

				Assert.DoesNotContain ("missing", run.Output);
			}
		}

		[Fact]
		public void APlaylistGoesOnToTheNextTrackWhenOneEnds ()
		{
			ProgramRun front_end;
			// The first song lasts two seconds, so it ends soon after playback starts.
			using (ProgramRun run = StartWithMusic (out front_end, 2))
			using (front_end) {
				string id = NewPlaylist (front_end, "1,2,3");
				front_end.Send ("{\"service_name\":\"PlayPlaylistTrack\",\"args\":{\"playlist_id\":" + id + ",\"playlist_type\":\"Core\",\"playlist_track\":0}}");

				// When Song One ends, the player first reports NEXT with Song Two and then
				// PLAYING. CurrentTrack then confirms that Song Two is current.
				front_end.WaitFor ("\"TrackTitle\":\"Song Two\".*\"player_state\":\"NEXT\"");
				front_end.WaitFor ("\"TrackTitle\":\"Song Two\".*\"player_state\":\"PLAYING\"");
				front_end.Send ("{\"service_name\":\"CurrentTrack\",\"args\":{}}");
				front_end.WaitFor ("\"service_name\":\"CurrentTrack\".*\"TrackTitle\":\"Song Two\"");
			}
		}

		[Fact]
		public void ScanningNotifiesOnlyOfAddedTracks ()
		{
			ProgramRun front_end;
			using (ProgramRun run = StartWithMusic (out front_end))
			using (front_end) {
				string more = Path.Combine (run.Home, "more");
				Directory.CreateDirectory (more);
				Media.Wav (more, "4.wav", 60, "Song Four", "Band B");
				// A folder that does not exist is scanned first and must add nothing.
				front_end.Send ("{\"service_name\":\"StartScanningDir\",\"args\":{\"uri\":\"" + Path.Combine (run.Home, "missing") + "\"}}");
				front_end.Send ("{\"service_name\":\"StartScanningDir\",\"args\":{\"uri\":\"" + more + "\"}}");
				front_end.WaitFor ("\"type\":\"MusicTrackAdded\"");
				System.Threading.Thread.Sleep (1000);

				// Output holds everything the front end has received, including the notices from
				// the scan in StartWithMusic, so two is the total over all three scans.
				Assert.Equal (2, System.Text.RegularExpressions.Regex.Matches (front_end.Output, "MusicTrackAdded").Count);
			}
		}

		[Fact]
		public void AlbumsAreListedByArtistAndByNameWithTheirTracks ()
		{
			ProgramRun front_end;
			using (ProgramRun run = StartWithMusic (out front_end))
			using (front_end) {
				// The reply echoes query_id, which lets WaitFor tell the answers to queries 7 and
				// 9 apart.
				front_end.Send ("{\"service_name\":\"GetAlbumsFiltered\",\"args\":{\"filter\":\"ARTIST\",\"query_id\":7}}");
				string albums = front_end.WaitFor ("\"AlbumsFiltered\".*\"query_id\":7,\"elements\"");
				Assert.Contains ("\"Title\":\"First Album\",\"Artist\":\"Band A\"", albums);
				Assert.Contains ("\"NumTracks\":2", albums);

				// The [^}]* part keeps the match inside one element, so the AlbumID that is taken
				// belongs to First Album.
				string album_id = System.Text.RegularExpressions.Regex.Match (albums, "\"AlbumID\":\"(\\d+)\"[^}]*\"Title\":\"First Album\"").Groups[1].Value;
				front_end.Send ("{\"service_name\":\"GetAlbumExtendedInformation\",\"args\":{\"element_id\":\"" + album_id + "\",\"query_id\":8}}");
				string tracks = front_end.WaitFor ("\"ExtendedAlbumInformation\"");
				Assert.Contains ("\"TrackTitle\":\"Song One\"", tracks);
				Assert.Contains ("\"TrackTitle\":\"Song Two\"", tracks);
				Assert.DoesNotContain ("Song Three", tracks);

				// NAME, as SendAlbumFilters names the album filter.
				front_end.Send ("{\"service_name\":\"GetAlbumsFiltered\",\"args\":{\"filter\":\"NAME\",\"query_id\":9}}");
				// Sorted by name, First Album must come before Other Album.
				Assert.Matches ("\"Title\":\"First Album\".*\"Title\":\"Other Album\"", front_end.WaitFor ("\"AlbumsFiltered\".*\"query_id\":9,\"elements\""));
			}
		}

		[Fact]
		public void PlaylistsAreCreatedFilledAndTrimmed ()
		{
			ProgramRun front_end;
			using (ProgramRun run = StartWithMusic (out front_end))
			using (front_end) {
				string id = NewPlaylist (front_end, "1,3");
				// PlaylistUpdated shows that the additions were applied before anything is
				// removed.
				front_end.WaitFor ("\"type\":\"PlaylistUpdated\"");
				// Removing position 0 takes out Song One and leaves Song Three.
				front_end.Send ("{\"service_name\":\"RemoveFromPlaylist\",\"args\":{\"playlist_id\":" + id + ",\"track_positions\":[0]}}");
				// RemoveFromPlaylist is not waited for, so this pause lets it finish.
				System.Threading.Thread.Sleep (2000);
				front_end.Send ("{\"service_name\":\"GetPlaylistTracks\",\"args\":{\"playlist_id\":" + id + ",\"playlist_type\":\"Core\",\"query_id\":2}}");
				string tracks = front_end.WaitFor ("\"PlaylistTracks\".*\"query_id\":2");

				Assert.Contains ("Song Three", tracks);
				Assert.DoesNotContain ("Song One", tracks);
				run.Dispose ();
				// The one entry left must be track 3, which is Song Three.
				using (HyenaSqliteConnection db = new HyenaSqliteConnection (run.DatabaseFile))
					Assert.Equal (3, db.Query<int> ("SELECT TrackID FROM CorePlaylistEntries WHERE PlaylistID = ?", int.Parse (id)));
			}
		}

		[Fact]
		public void SettingsAndBookmarksAreStored ()
		{
			ProgramRun front_end;
			using (ProgramRun run = StartWithMusic (out front_end))
			using (front_end) {
				// The test expects these values to be stored changed: resolution 3 as 2,
				// background 2 as 1, and volume 7 as 100 under player_engine/volume.
				front_end.Send ("{\"service_name\":\"SaveSettings\",\"args\":{\"resolution\":3,\"background\":2,\"volume\":7}}");
				front_end.Send ("{\"service_name\":\"SetBookmarkForTrack\",\"args\":{\"track_id\":2,\"position\":5000}}");
				// The reply to this request is the first answer after two requests that get none,
				// and the pause after it gives those two time to be stored.
				front_end.Send ("{\"service_name\":\"GetHomeLocationCode\",\"args\":{}}");
				front_end.WaitFor ("\"HomeLocationCode\".*\"code\":-1");
				System.Threading.Thread.Sleep (1000);
				front_end.Send ("{\"service_name\":\"GetBookmarkForTrack\",\"args\":{\"track_id\":2}}");
				front_end.WaitFor ("\"BookmarkForTrack\".*\"TrackID\":2,\"Position\":5000");
				front_end.Send ("{\"service_name\":\"GetBookmarkForTrack\",\"args\":{\"track_id\":3}}");
				// Track 3 has no bookmark, yet its reply still comes, with Position 0.
				front_end.WaitFor ("\"BookmarkForTrack\".*\"TrackID\":3,\"Position\":0");
				run.Dispose ();

				string config = File.ReadAllText (Path.Combine (run.Home, "config", "brarodex", "config.xml"));
				Assert.Contains ("<entry key=\"Immersed/display_resolution\">2</entry>", config);
				Assert.Contains ("<entry key=\"Immersed/display_background\">1</entry>", config);
				Assert.Contains ("<entry key=\"player_engine/volume\">100</entry>", config);
				using (HyenaSqliteConnection db = new HyenaSqliteConnection (run.DatabaseFile))
					Assert.Equal (5000, db.Query<int> ("SELECT Position FROM LastPositionMarks WHERE TrackID = 2"));
			}
		}

		[Fact]
		public void EraseDatabaseEmptiesTheLibrary ()
		{
			ProgramRun front_end;
			using (ProgramRun run = StartWithMusic (out front_end))
			using (front_end) {
				front_end.Send ("{\"service_name\":\"EraseDatabase\",\"args\":{}}");
				// erase_db appears in the program's own output. The pause and the disposal come
				// before the tables are counted.
				run.WaitFor ("erase_db");
				System.Threading.Thread.Sleep (1000);
				run.Dispose ();

				using (HyenaSqliteConnection db = new HyenaSqliteConnection (run.DatabaseFile)) {
					Assert.Equal (0, db.Query<int> ("SELECT COUNT(*) FROM CoreTracks"));
					Assert.Equal (0, db.Query<int> ("SELECT COUNT(*) FROM CoreAlbums"));
				}
			}
		}

		static string XmlRpcCall (string method, string service_name, string arg_name, string arg_value)
		{
			// Builds an XML-RPC methodCall with one struct parameter, holding service_name and an
			// args struct of a single string member.
			string body = "<?xml version=\"1.0\"?><methodCall><methodName>" + method + "</methodName><params><param><value><struct>"
				+ "<member><name>service_name</name><value><string>" + service_name + "</string></value></member>"
				+ "<member><name>args</name><value><struct><member><name>" + arg_name + "</name><value><string>" + arg_value
				+ "</string></value></member></struct></value></member></struct></value></param></params></methodCall>";
			// The XML-RPC server listens on loopback port 9996. With no proxy set, the request
			// goes straight to it.
			HttpWebRequest request = (HttpWebRequest) WebRequest.Create ("http://127.0.0.1:9996/");
			request.Proxy = null;
			request.Method = "POST";
			request.ContentType = "text/xml";
			byte [] data = Encoding.UTF8.GetBytes (body);
			using (Stream stream = request.GetRequestStream ())
				stream.Write (data, 0, data.Length);
			using (WebResponse response = request.GetResponse ())
				return new StreamReader (response.GetResponseStream ()).ReadToEnd ();
		}

		[Fact]
		public void XmlRpcCallsReachTheSameService ()
		{
			ProgramRun front_end;
			using (ProgramRun run = StartWithMusic (out front_end))
			using (front_end) {
				// A method that throws on its own thread leaves the program running.
				XmlRpcCall ("brarodex", "PlayFile", "uri", Uri (run, "1.wav"));
				// With the right argument name, the reply carries the integer 0 and the front end
				// sees the song play.
				Assert.Contains ("<i4>0</i4>", XmlRpcCall ("brarodex", "PlayFile", "file_uri", Uri (run, "1.wav")));
				front_end.WaitFor ("\"TrackTitle\":\"Song One\".*\"player_state\":\"PLAYING\"");

				// A method name other than brarodex gets an XML-RPC fault instead of reaching the
				// service.
				Assert.Contains ("<name>faultCode</name>", XmlRpcCall ("nosuchmethod", "PlayFile", "file_uri", Uri (run, "1.wav")));
			}
		}

		[Fact]
		public void AutomaticStartupLaunchesTheFrontEndAndShowsIt ()
		{
			using (ProgramRun run = new ProgramRun ()) {
				Directory.CreateDirectory (Path.Combine (run.Home, "config", "brarodex"));
				// A config file written before start turns automatic startup on.
				File.WriteAllText (Path.Combine (run.Home, "config", "brarodex", "config.xml"),
					"<configuration><entry key=\"Immersed/automatic_startup\">True</entry></configuration>");
				run.UseLauncher = true;
				run.Start ();

				// The first wait is given a longer limit because it spans the launch of the front
				// end. The front end must be shown and then sent MediaSources.
				run.WaitFor ("\"service_name\":\"set_application_visible\"", 60);
				run.WaitFor ("\"service_name\":\"MediaSources\"");
			}
		}
	}
}
