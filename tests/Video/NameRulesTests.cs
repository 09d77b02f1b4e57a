using System;
using System.IO;
using ObvaTo;
using Xunit;

namespace Brarodex.Tests
{
	// The rules that identification rests on, through ObvaTo's own classes: what a file name says
	// (TV episode or film, season and episode, year, title), how the candidates that the services
	// answer are scored, which part of a file's path is searched, and that a series' record is
	// kept only once downloaded whole.
	public class NameRulesTests
	{
		[Fact]
		public void TVEpisodesAreToldFromFilmsByTheirFileNames ()
		{
			VideoDetails details;
			string rest;
			Assert.Equal (1, TVShowsIdentifier.IsTVShow ("Copper.Street.S02E05.HDTV.XviD", out details, out rest));
			Assert.Equal ("02 05", details.SeasonNo + " " + details.EpisodeNo);
			Assert.Equal ("Copper.Street.[].HDTV.XviD", rest);
			// Past a group tag, the separators before the name shift nothing.
			Assert.Equal (1, TVShowsIdentifier.IsTVShow ("[Grp] - Copper.Street.S02E05.HDTV", out details, out rest));
			Assert.Equal ("[]Grp[]- Copper.Street.[].HDTV", rest);
			Assert.Equal (1, TVShowsIdentifier.IsTVShow ("Copper Street 2x05", out details, out rest));
			Assert.Equal ("2 05", details.SeasonNo + " " + details.EpisodeNo);
			// Three bare digits are only a weak sign: season 1, episode 05.
			Assert.Equal (2, TVShowsIdentifier.IsTVShow ("Copper.Street.105", out details, out rest));
			Assert.Equal ("1 05", details.SeasonNo + " " + details.EpisodeNo);
			Assert.Equal (0, TVShowsIdentifier.IsTVShow ("Midnight.Cartographer.2011.720p.BluRay.x264", out details, out rest));

			VideoDetails film = VideoSearch.Instance.GetVideoDetailsFromFilename ("/films/Midnight.Cartographer.2011.720p.cd2.avi");
			Assert.True (film.IsMovie);
			Assert.Equal ("2011 2", film.PossibleDate + " " + film.CdPart);
		}

		[Fact]
		public void TheYearIsTakenWithinItsRangeAndTheTitleCutAtTheReleaseTags ()
		{
			Assert.Equal (1998, MediaIdentifier.FindYearInFilename ("Red.Orchard.1998.DVDRip"));
			Assert.Equal (0, MediaIdentifier.FindYearInFilename ("Iron.Meadow.1080p.x264"));
			// Only the first year-like number counts, and 2049 is past the range.
			Assert.Equal (0, MediaIdentifier.FindYearInFilename ("Space.2049.Odyssey.2004"));

			Assert.Equal ("The Silent Harbor", MediaIdentifier.CleanFilenamePart ("The.Silent.Harbor.2004.DVDRip.XviD", true));
			Assert.Equal ("Iron Meadow", MediaIdentifier.CleanFilenamePart ("Iron.Meadow.1080p.x264", true));
		}

		static CResult Candidate (string search, int year, params string[] names)
		{
			CResult candidate = new CResult { all_names = names, year = year };
			candidate.SelectBestAka (search, false);
			return candidate;
		}

		[Fact]
		public void TheBestMatchIsTheNearestNameThenTheNearestYear ()
		{
			CResult orchard = Candidate ("red orchard", 1998, "El huerto rojo", "Red Orchard");
			Assert.Equal ("Red Orchard", orchard.result);
			Assert.Equal (1000, orchard.score);
			// Another number at the end is another film of a series: half the score.
			CResult sequel = Candidate ("red orchard", 2003, "Red Orchard 2");
			Assert.InRange (sequel.score, 0, 899);
			CResult near = Candidate ("red orchard", 2004, "Red Orchid");
			Assert.InRange (near.score, 900, 999);

			Assert.Same (orchard, CResult.GetBestResult (orchard, sequel, 2003));
			Assert.Same (near, CResult.GetBestResult (orchard, near, 2004));
			Assert.Same (orchard, CResult.GetBestResult (orchard, near, 0));
			near.tags = 1;
			Assert.Same (near, CResult.GetBestResult (orchard, near, 1998));
		}

		[Fact]
		public void TheSearchedPathIsTheFileNameWithItsTwoFolders ()
		{
			Assert.Equal (Path.Combine ("Copies", "Old", "Iron.Meadow"),
				VideoSearch.Instance.GetValidPath ("/home/bob/Midnight Cartographer/Copies/Old/Iron.Meadow.avi"));
		}

		[Fact]
		public void ADownloadCutShortIsNotKeptAndIsFetchedAgain ()
		{
			// 100 bytes announced: 50 sent the first time, then all of them.
			using (UpdateSystemTests.FileServer server = new UpdateSystemTests.FileServer (100, 50, 100)) {
				string file = Path.Combine (Run.TempDir (), "thetvdb", "80001.zip");
				Assert.Throws<IOException> (() => NetworkUtilities.getUriToFile (server.Url + "/80001.zip", file));
				Assert.False (File.Exists (file));
				Assert.True (NetworkUtilities.getUriToFile (server.Url + "/80001.zip", file));
				Assert.Equal (100, new FileInfo (file).Length);
			}
		}
	}
}
