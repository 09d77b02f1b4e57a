using System;
using System.IO;
using System.Net;
using Banshee.Collection.Database;
using Banshee.Database;
using Banshee.ServiceStack;
using ObvaTo;
using Xunit;

namespace Brarodex.Tests
{
	// A disc or file id looked up in, and posted to, the identification service of the web
	// services stand-in, through ObvaTo's VideoSearch in this process.
	public class MediaIdTests : IDisposable
	{
		WebServicesRun services;
		IWebProxy proxy;

		public MediaIdTests ()
		{
			string home = Run.TempDir ();
			// The films found are the database's models: they need its connection. No settings
			// are read under this application name.
			Hyena.Paths.ApplicationName = "brarodex-tests";
			if (!ServiceManager.Contains ("DbConnection"))
				ServiceManager.RegisterService (new BansheeDbConnection (Path.Combine (home, "brarodex.db")));
			services = new WebServicesRun ().Start (Path.Combine (home, "stored"));
			proxy = WebRequest.DefaultWebProxy;
			WebRequest.DefaultWebProxy = new WebProxy (services.Url);
		}

		public void Dispose ()
		{
			WebRequest.DefaultWebProxy = proxy;
			services.Dispose ();
		}

		[Fact]
		public void AnIdIsLookedUpAndAnIdentificationPostedForIt ()
		{
			DatabaseFilmInfo film = VideoSearch.Instance.SearchById ("DVD-5A1C0D2E") as DatabaseFilmInfo;
			Assert.Equal ("The Silent Harbor", film.Title);
			Assert.Equal ("90001", film.TheMovieDbId);
			Assert.StartsWith ("A lighthouse keeper", film.Synopsis);
			Assert.Equal (2, film.genres.Count);
			Assert.Null (VideoSearch.Instance.SearchById ("DVD-00000000"));

			VideoSearch.Instance.PostMediaIdIdentification ("DVD-0BADF00D", "SILENT_HARBOR", film,
				VideoSearch.IdentificationMethod.Manual, VideoSearch.MediaSupport.DVD);
			string stored = services.WaitForStored ("identifications", "\"id\":\"DVD-0BADF00D\"");
			Assert.Contains ("\"path\":\"SILENT_HARBOR\",\"filename\":\"SILENT_HARBOR\",\"media\":\"0\",\"method\":\"1\"," +
				"\"imdb\":\"tt9000001\",\"internal_id\":\"90001\",\"version\":\"1\",\"support\":\"1\"", stored);
			Assert.Equal ("The Silent Harbor", (VideoSearch.Instance.SearchById ("DVD-0BADF00D") as DatabaseFilmInfo).Title);
		}
	}
}
