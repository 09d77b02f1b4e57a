using System;
using System.Linq;
using System.Net;
using Banshee.BrarodexContent;
using Xunit;

namespace Brarodex.Tests
{
	// The web content extractor's rules, through the program's own records: the places search
	// and the weather feed, answered by the web services stand-in (reached through the proxy).
	public class ExtractorTests : IDisposable
	{
		readonly WebServicesRun services = new WebServicesRun ().Start ();
		readonly IWebProxy proxy = WebRequest.DefaultWebProxy;

		public ExtractorTests ()
		{
			WebRequest.DefaultWebProxy = new WebProxy (services.Url);
		}

		public void Dispose ()
		{
			WebRequest.DefaultWebProxy = proxy;
			services.Dispose ();
		}

		// The defaults fill the address where the caller gives no value; each place is read
		// relative to its node; no node gives an empty array.
		[Fact]
		public void APlaceSearchTakesTheDefaultsAndReadsEachPlace ()
		{
			GeographySearch search = new GeographySearch ();
			search.Extract (search.Arg ("query", "Madrid"));
			services.WaitFor (@"^GET where\.yahooapis\.com/v1/places\.q\('Madrid'\);start=0;count=10 ");
			Place madrid = search.places.Single ();
			Assert.Equal ("766273", madrid.id);
			Assert.Equal ("Spain", madrid.country);
			Assert.Equal ("Madrid, Madrid", madrid.full_region);

			GeographySearch none = new GeographySearch ();
			none.Extract (none.Arg ("query", "Atlantis"));
			Assert.Empty (none.places);
		}

		// Attributes and namespaced elements are read into the record's types, one forecast a node.
		[Fact]
		public void TheWeatherFeedFillsItsRecords ()
		{
			Banshee.Brarodex.Providers.Yahoo.Weather weather = new Banshee.Brarodex.Providers.Yahoo.Weather ();
			weather.Extract (weather.Arg ("location", "766273"));

			Assert.Equal (24, weather.current.temperature);
			Assert.Equal ("Sunny", weather.current.condition);
			Assert.Equal (11.0, weather.wind.speed);
			Assert.Equal (40.4203, weather.location.latitude, 4);
			Assert.Equal (new[] { 28, 27, 22, 25, 29 }, weather.forecasts.Select (f => f.temperature_maximum));
			Assert.Equal ("Thunderstorms", weather.forecasts[2].condition);
		}
	}
}
