/*
 * Builds one video library shared by a test class and checks what identification wrote and what
 * the JSON messages return. The fixture starts a local web service and the program, writes five
 * small AVI files, has a front end scan their folder and waits until identification finishes.
 * xUnit creates the fixture once for VideoLibraryTests and disposes it after the last test, so
 * every test reads the same database and none may change what another checks. Tests either query
 * the tables directly or send front-end messages and match the answers in its output with regular
 * expressions keyed by query_id. Ids such as a genre, film or series are taken from one answer to
 * build the next request.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Hyena.Data.Sqlite;
using Xunit;

namespace Brarodex.Tests
{
	// The program with the web services stand-in as its network, a film, two episodes of one series,
	// an episode of a series with no season yet and a file that no service knows imported into the
	// video library through StartScanningDir, and their identification done.
	public class VideoLibrary : IDisposable
	{
		/// <summary>
		/// Sent as source_id in every film query to name the video library the films come from.
		/// </summary>
		public const string Source = "VideoLibrarySource-VideoLibrary";

		/// <summary>
		/// Both runs belong to the fixture and are stopped in Dispose.
		/// </summary>
		public readonly WebServicesRun Services;
		public readonly ProgramRun Program;

		public VideoLibrary ()
		{
			Services = new WebServicesRun ().Start ();
			Program = new ProgramRun ();
			// ProxyFor routes the program's requests through the service, so identification and
			// cover downloads get its answers instead of going out.
			Services.ProxyFor (Program);
			// Two folders of plain names: the identification reads the two folders above a file
			// too (a "cd2" in the home's random name would make the film its second part).
			string videos = Path.Combine (Program.Home, "library", "videos");
			Directory.CreateDirectory (videos);
			// The film file; with Copper Street's two episodes it is what identification is
			// expected to turn into library entries.
			Media.Avi (videos, "The.Silent.Harbor.2004.DVDRip.XviD.avi", 1, 32, 24, 700000000);
			Media.Avi (videos, "Copper.Street.S02E02.HDTV.XviD.avi", 1, 32, 24, 350000000);
			// Two episodes of one series, identified on separate threads; the test later checks
			// the series, its genres and persons were written once.
			Media.Avi (videos, "Copper.Street.S02E01.HDTV.XviD.avi", 1, 32, 24, 350000000);
			// No service knows this title, so it stays unidentified.
			Media.Avi (videos, "Quiet.Glacier.Tales.2001.DVDRip.avi", 1, 32, 24, 700000000);
			// Its series has no season 1 to write it in, so it stays as imported.
			Media.Avi (videos, "Harbour.Lights.S01E01.HDTV.XviD.avi", 1, 32, 24, 350000000);

			// If any step throws, xUnit never gets a fixture to dispose, so the catch stops the
			// started program and service itself before rethrowing.
			try {
				Program.Start ("--debug");
				Program.WaitFor ("Starting - Brarodex Account");
				using (ProgramRun front_end = FrontEnd ()) {
					front_end.Send ("{\"service_name\":\"StartScanningDir\",\"args\":{\"uri\":\"" + videos + "\"}}");
					// Identification gets a longer wait than the default; it runs while the front
					// end that asked for the scan is still open.
					Program.WaitFor ("Finished - Identifying videos", 120);
				}
			} catch {
				Dispose ();
				throw;
			}
		}

		// A front end stand-in synced with the program.
		public ProgramRun FrontEnd ()
		{
			// A new front end on the program's home at each call; the caller owns and disposes it.
			return new ProgramRun (Program.Home).StartFrontEnd ();
		}

		public void Dispose ()
		{
			// The program is stopped before the service it talks to.
			Program.Dispose ();
			Services.Dispose ();
		}
	}

	public class VideoLibraryTests : IClassFixture<VideoLibrary>
	{
		/// <summary>
		/// The shared fixture, handed in by xUnit for each test.
		/// </summary>
		VideoLibrary library;

		public VideoLibraryTests (VideoLibrary library)
		{
			this.library = library;
		}

		/// <summary>
		/// Returns the pattern's first capture group; the assert first fails with pattern and
		/// message, rather than letting an empty id go into the next request.
		/// </summary>
		static string Value (string message, string pattern)
		{
			Match match = Regex.Match (message, pattern);
			Assert.True (match.Success, pattern + " in " + message);
			return match.Groups[1].Value;
		}

		[Fact]
		public void VideosBecomeAFilmAndTVEpisodesAndTheUnknownOneStaysUnidentified ()
		{
			using (HyenaSqliteConnection db = new HyenaSqliteConnection (library.Program.DatabaseFile)) {
				// Exactly one film row: the unknown file and the episodes wrote none.
				Assert.Equal ("The Silent Harbor|2004-10-08|tt9000001", db.Query<string> (
					"SELECT Title || '|' || ReleaseDate || '|' || ImdbID FROM Films"));
				// GROUP_CONCAT over an ordered subquery gives a fixed order to compare with.
				Assert.Equal ("Drama,Mystery", db.Query<string> ("SELECT GROUP_CONCAT(Name) FROM (SELECT Genres.Name FROM Film2Genre " +
					"JOIN Genres USING (GenreID) JOIN Films USING (FilmID) WHERE Films.Title = 'The Silent Harbor' ORDER BY Genres.Name)"));
				Assert.Equal ("Actor Helen Marsh,Actor Mateo Lorca,Director Ines Valderrama", db.Query<string> (
					"SELECT GROUP_CONCAT(Person) FROM (SELECT Role || ' ' || Name AS Person FROM Film2Person " +
					"JOIN Persons USING (PersonID) ORDER BY Role, Name)"));
				// The track itself takes the identified title and year and is filed under the
				// Movie genre.
				Assert.Equal ("The Silent Harbor|2004|Movie", db.Query<string> (
					"SELECT Title || '|' || Year || '|' || Genre FROM CoreTracks WHERE Uri LIKE '%Silent.Harbor%'"));

				// One season row in all: only Copper Street's season 2, since Harbour Lights got
				// none.
				Assert.Equal ("Copper Street|2005-09-13|2", db.Query<string> ("SELECT TVSeries.Name || '|' || TVSeries.ReleaseDate || '|' || " +
					"TVSeasons.SeasonNumber FROM TVSeasons JOIN TVSeries ON (TVSeries.id = TVSeasons.SeriesID)"));
				// The episodes' threads write the series, its genres and persons once.
				Assert.Equal ("1|2|3", db.Query<string> ("SELECT (SELECT COUNT(*) FROM TVSeries WHERE Name = 'Copper Street') || '|' || (SELECT COUNT(*) FROM " +
					"TVEpisode2Genre WHERE SeriesID > 0) || '|' || (SELECT COUNT(*) FROM TVEpisode2Person WHERE SeriesID > 0)"));
				Assert.Equal ("Crime,Drama", db.Query<string> ("SELECT GROUP_CONCAT(Name) FROM (SELECT DISTINCT Genres.Name FROM TVEpisode2Genre " +
					"JOIN Genres USING (GenreID) ORDER BY Genres.Name)"));
				Assert.Equal ("Felix Arden,Nora Quill,Rhea Santos", db.Query<string> ("SELECT GROUP_CONCAT(Name) FROM (SELECT DISTINCT Persons.Name " +
					"FROM TVEpisode2Person JOIN Persons USING (PersonID) ORDER BY Persons.Name)"));
				// Type = 2 marks a TV episode in VideosIdentified, whose FilmID then holds the
				// season id joined to TVSeasons.
				Assert.Equal ("Copper Street - Season 2 - Episode 2|TV Episode|2|2", db.Query<string> (
					"SELECT CoreTracks.Title || '|' || Genre || '|' || SeasonNo || '|' || EpisodeNo FROM CoreTracks " +
					"JOIN VideosIdentified USING (TrackID) JOIN TVSeasons ON (TVSeasons.id = VideosIdentified.FilmID) WHERE Type = 2 AND CoreTracks.Uri LIKE '%S02E02%'"));

				// Tried once and left as it was: its own title, no film or season.
				Assert.Equal ("Quiet.Glacier.Tales.2001.DVDRip|0|0", db.Query<string> ("SELECT Title || '|' || FilmID || '|' || Type " +
					"FROM CoreTracks JOIN VideosIdentified USING (TrackID) WHERE CoreTracks.Uri LIKE '%Quiet.Glacier%'"));
				// Its series has no season to write it in: left as it was too.
				Assert.Equal ("Harbour.Lights.S01E01.HDTV.XviD|0|0", db.Query<string> ("SELECT Title || '|' || FilmID || '|' || Type " +
					"FROM CoreTracks JOIN VideosIdentified USING (TrackID) WHERE CoreTracks.Uri LIKE '%Harbour.Lights%'"));
			}
		}

		[Fact]
		public void FilmsAreListedFilteredAndDetailedThroughTheJsonApi ()
		{
			// GENRE is filter id 2; that id is sent back as the filter id in query 22.
			using (ProgramRun front_end = library.FrontEnd ()) {
				front_end.Send ("{\"service_name\":\"GetFilmFilters\",\"args\":{}}");
				Assert.Contains ("{\"id\":\"2\",\"label\":\"GENRE\"}", front_end.WaitFor ("\"FilmFilters\""));

				front_end.Send ("{\"service_name\":\"GetFilmsFiltered\",\"args\":{\"filters\":[],\"columns\":[],\"query_id\":21," +
					"\"category\":\"Movie\",\"source_id\":\"" + VideoLibrary.Source + "\"}}");
				// With no filters, query 21 lists every film; the program then answers with an
				// empty-id FilmsFiltered and one FilmFilterElements per filter, each waited for
				// here.
				string films = front_end.WaitFor ("\"FilmsFiltered\".*\"query_id\":21,\"elements\"");
				Assert.Contains ("\"Title\":\"The Silent Harbor\",\"ArtistName\":\"Ines Valderrama\",\"Director\":\"Ines Valderrama\"", films);
				Assert.Contains ("\"Year\":\"2004\",\"Runtime\":\"112\"", films);
				front_end.WaitFor ("\"FilmsFiltered\",\"args\":{\"query_id\":21,\"id\":\"\"}");
				string genres = front_end.WaitFor ("\"FilmFilterElements\".*\"query_id\":21,\"elements\".*\"id\":\"2\"");
				front_end.WaitFor ("\"FilmFilterElements\".*\"query_id\":21,\"elements\".*\"label\":\"2004\".*\"id\":\"3\"");
				front_end.WaitFor ("\"FilmFilterElements\".*\"query_id\":21,\"elements\".*\"label\":\"Ines Valderrama\".*\"id\":\"1\"");
				front_end.WaitFor ("\"FilmFilterElements\".*\"query_id\":21,\"elements\".*\"label\":\"Mateo Lorca\".*\"id\":\"0\"");

				// The Mystery genre's id is read from query 21's genre elements and used to filter
				// query 22.
				string mystery = Value (genres, "\"id\":\"(\\d+)\",\"label\":\"Mystery\"");
				front_end.Send ("{\"service_name\":\"GetFilmsFiltered\",\"args\":{\"filters\":[{\"id\":\"2\",\"value\":\"" + mystery + "\"}]," +
					"\"columns\":[],\"query_id\":22,\"category\":\"Movie\",\"source_id\":\"" + VideoLibrary.Source + "\"}}");
				string mysteries = front_end.WaitFor ("\"FilmsFiltered\".*\"query_id\":22,\"elements\"");
				Assert.Contains ("The Silent Harbor", mysteries);
				// The filter excludes the TV series from the film list.
				Assert.DoesNotContain ("Copper Street", mysteries);

				// The film id from query 22 selects the film whose details query 23 asks for.
				string film_id = Value (mysteries, "\"FilmID\":\"(\\d+)\"");
				front_end.Send ("{\"service_name\":\"GetFilmExtendedInformation\",\"args\":{\"query_id\":23,\"element_id\":\"" + film_id + "\",\"category\":\"Movie\"}}");
				string film = front_end.WaitFor ("\"FilmExtendedInformation\".*\"TrailerField\"");
				Assert.Contains ("\"Synopsis\":\"A lighthouse keeper finds a ship", film);
				Assert.Contains ("\"Genres\":[\"Drama\",\"Mystery\"],\"Actors\":[\"Helen Marsh\",\"Mateo Lorca\"]", film);
				// Title here is the file name, not the identified title.
				Assert.Contains ("\"Title\":\"The.Silent.Harbor.2004.DVDRip.XviD.avi\"", film);
				Assert.Contains ("\"TrailerField\":\"http://www.youtube.com/videoplayback?v=SilentHrbr1&itag=18\"", film);

				front_end.Send ("{\"service_name\":\"ClearFilmQueries\",\"args\":{}}");
				// Each message runs on a thread of its own: the next query waits for the clearing.
				System.Threading.Thread.Sleep (1000);
				front_end.Send ("{\"service_name\":\"GetFilmsFiltered\",\"args\":{\"filters\":[],\"columns\":[],\"query_id\":24," +
					"\"category\":\"Movie\",\"source_id\":\"" + VideoLibrary.Source + "\"}}");
				// A new query answers after clearing, so the program keeps serving film queries.
				front_end.WaitFor ("\"FilmsFiltered\".*\"query_id\":24,\"elements\"");
			}
		}

		[Fact]
		public void TVSeasonsAreListedThroughTheJsonApi ()
		{
			string season_id;
			using (HyenaSqliteConnection db = new HyenaSqliteConnection (library.Program.DatabaseFile))
				season_id = db.Query<string> ("SELECT id FROM TVSeasons WHERE SeasonNumber = 2");
			using (ProgramRun front_end = library.FrontEnd ()) {
				front_end.Send ("{\"service_name\":\"GetTVSeriesFilters\",\"args\":{}}");
				// SERIE is filter id 0, used as the filter id for a chosen series below.
				Assert.Contains ("{\"id\":\"0\",\"label\":\"SERIE\"}", front_end.WaitFor ("\"TVSeriesFilters\""));

				front_end.Send ("{\"service_name\":\"GetTVSeasonsFiltered\",\"args\":{\"filters\":[],\"columns\":[],\"query_id\":31}}");
				string seasons = front_end.WaitFor ("\"TVSeasonsFiltered\".*\"query_id\":31,\"elements\"");
				Assert.Contains ("\"PosterUri\":\"http://www.thetvdb.com/banners/seasons/80001-2-400x578.png\",\"Title\":\"Copper Street\",\"ArtistName\":\"2\"", seasons);
				Assert.Contains ("\"CoverName\":\"copperstreettvshow-season2.jpg\"", seasons);

				// The series, its persons and genres, through the episodes.
				front_end.Send ("{\"service_name\":\"GetTVSeriesFilterElements\",\"args\":{\"category\":\"0\",\"filters\":[],\"query_id\":32}}");
				// The series id from query 32 builds the filter that queries 33 to 35 apply.
				string series_id = Value (front_end.WaitFor ("\"TVSeriesFilterElements\".*\"query_id\":32,\"elements\""), "\"id\":\"(\\d+)\",\"label\":\"Copper Street\"");
				string series = "{\"id\":\"0\",\"value\":\"" + series_id + "\"}";
				// Category 1 lists the series' persons and category 2 its genres, both gathered
				// through its episodes.
				front_end.Send ("{\"service_name\":\"GetTVSeriesFilterElements\",\"args\":{\"category\":\"1\",\"filters\":[" + series + "],\"query_id\":33}}");
				Assert.Matches ("\"label\":\"Felix Arden\".*\"label\":\"Nora Quill\".*\"label\":\"Rhea Santos\"", front_end.WaitFor ("\"TVSeriesFilterElements\".*\"query_id\":33,\"elements\""));
				front_end.Send ("{\"service_name\":\"GetTVSeriesFilterElements\",\"args\":{\"category\":\"2\",\"filters\":[" + series + "],\"query_id\":34}}");
				Assert.Matches ("\"label\":\"Crime\".*\"label\":\"Drama\"", front_end.WaitFor ("\"TVSeriesFilterElements\".*\"query_id\":34,\"elements\""));
				front_end.Send ("{\"service_name\":\"GetTVSeasonsFiltered\",\"args\":{\"filters\":[" + series + "],\"columns\":[],\"query_id\":35}}");
				Assert.Contains ("\"Title\":\"Copper Street\",\"ArtistName\":\"2\"", front_end.WaitFor ("\"TVSeasonsFiltered\".*\"query_id\":35,\"elements\""));

				// The season's episode with its file, persons and genres.
				front_end.Send ("{\"service_name\":\"GetTVSeasonExtendedInformation\",\"args\":{\"query_id\":36,\"season_id\":" + season_id + "}}");
				string episodes = front_end.WaitFor ("\"TVSeriesExtendedInformation\".*\"query_id\":36,\"elements\"");
				Assert.Contains ("\"Name\":\"Tailings\",\"EpisodeNumber\":\"2\"", episodes);
				Assert.Contains ("Copper.Street.S02E02.HDTV.XviD.avi\",\"Actors\":[{\"Name\":\"Nora Quill\"", episodes);
				// In the genres' order in the database, which the film's Drama may come first in.
				Assert.Matches ("\"Genres\":\\[(\"Crime\",\"Drama\"|\"Drama\",\"Crime\")\\]", episodes);
			}
		}

		[Fact]
		public void CoversAreDownloadedResizedAndCached ()
		{
			string poster = "http://www.thetvdb.com/banners/seasons/80001-2-400x578.png";
			// One poster, resized to at most 200 wide.
			string request = "{\"service_name\":\"GetCover\",\"args\":{\"images\":[{\"url\":\"" + poster + "\",\"resize\":true,\"max_width\":200}]}}";
			using (ProgramRun front_end = library.FrontEnd ()) {
				front_end.Send (request);
				string cover = front_end.WaitFor ("\"ArtCover\".*\"result\":true");
				string file = Value (cover, "\"filename\":\"([^\"]+)\"");
				// The downloaded picture is stored under the home's cache, which lets a later
				// request reuse it.
				Assert.StartsWith (Path.Combine (library.Program.Home, "cache", "media-art"), file);
				using (Gdk.Pixbuf picture = new Gdk.Pixbuf (file)) {
					// Width is capped at 200 and the height of 289 follows from keeping the
					// poster's aspect ratio.
					Assert.Equal (200, picture.Width);
					Assert.Equal (289, picture.Height);
				}

				// The same request again returns the same file, and the service log shows the
				// poster was fetched only once.
				front_end.Send (request);
				Assert.Contains (file, front_end.WaitFor ("\"ArtCover\".*\"result\":true"));
				Assert.Single (Regex.Matches (library.Services.Output, "GET www.thetvdb.com/banners/seasons/80001-2-400x578.png"));
			}
		}

		// Each response is closed once its picture is read or found no picture, so more covers than
		// the two connections that one host gets are all downloaded, after two pages that aren't.
		[Fact]
		public void CoversOfOneHostAreAllDownloaded ()
		{
			string images = "";
			// Two API pages that hold no picture, then three posters of one host, all in one
			// request.
			foreach (string page in new[] { "api/GetSeries.php?seriesname=A", "api/GetSeries.php?seriesname=B", "banners/posters/80001-301x400.png", "banners/posters/80001-302x400.png", "banners/posters/80001-303x400.png" })
				images += (images == "" ? "" : ",") + "{\"url\":\"http://www.thetvdb.com/" + page + "\",\"resize\":false,\"max_width\":0}";
			using (ProgramRun front_end = library.FrontEnd ()) {
				front_end.Send ("{\"service_name\":\"GetCover\",\"args\":{\"images\":[" + images + "]}}");
				// Each poster must report success; the longer limit allows them to download one
				// after another over the host's two connections.
				for (int width = 301; width <= 303; width++)
					front_end.WaitFor ("-" + width + "x400.png\",[^}]*\"result\":true", 60);
			}
		}
	}
}
