// Part of the web services stand-in (see Server.cs): the places of data/places.xml as the places
// service (where.yahooapis.com: continents, children of a place, place search) and their weather
// as the weather feed (weather.yahooapis.com/forecastrss) and as the weather service's JSON
// (weather-service.example/weather/forecast/). Forecast days run from today.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace WebServices
{
	/// <summary>
	/// Only format=xml is answered here: the places service also served other formats such as
	/// format=json, which this stub turns away with 400.
	/// </summary>
	public static class Places
	{
		static List<XElement> places;
		static readonly XNamespace geo_schema = "http://where.yahooapis.com/v1/schema.rng";
		static readonly XNamespace yahoo = "http://www.yahooapis.com/v1/base.rng";
		static readonly XNamespace yweather = "http://xml.weather.yahoo.com/ns/rss/1.0";
		static readonly XNamespace geo = "http://www.w3.org/2003/01/geo/wgs84_pos#";

		public static void Load ()
		{
			places = Program.LoadData ("places.xml").Elements ("place").ToList ();
		}

		static XElement Find (string woeid)
		{
			return places.FirstOrDefault (p => Program.Attr (p, "woeid") == woeid);
		}

		static string A (XElement place, string name)
		{
			return Program.Attr (place, name);
		}

		// /v1/continents                                 the continents
		// /v1/place/WOEID/children;start=S;count=C       the places in a place (404 for an unknown one)
		// /v1/places.q('WORDS');start=S;count=C          the places whose names hold every word
		// Each answers <places> (in the service's namespace) with one <place> for each, from the
		// S-th on, C at most (10 by default); yahoo:total counts them all.
		public static Reply Geography (Request request)
		{
			if ((request.Arg ("format") ?? "xml") != "xml")
				return Reply.Error (400, "Only format=xml is served");
			string[] pieces = request.Path.Substring ("/v1/".Length).Split (';');
			Dictionary<string, string> matrix = pieces.Skip (1).Select (p => p.Split (new[] { '=' }, 2))
				.ToDictionary (p => p[0], p => p.Length > 1 ? p[1] : "");
			string resource = pieces[0];

			IEnumerable<XElement> found;
			Match query = Regex.Match (resource, @"^places\.q\('(.*)'\)$");
			Match children = Regex.Match (resource, @"^place/(\d+)/children$");
			if (resource == "continents") {
				found = places.Where (p => A (p, "type") == "Continent");
			} else if (children.Success) {
				if (Find (children.Groups[1].Value) == null)
					return Reply.NotFound ("place " + children.Groups[1].Value);
				found = places.Where (p => A (p, "parent") == children.Groups[1].Value);
			} else if (query.Success) {
				found = places.Where (p => Program.MatchesWords (query.Groups[1].Value,
					A (p, "name"), A (p, "country"), A (p, "admin1"), A (p, "admin2"), A (p, "admin3"), A (p, "locality1")));
			} else {
				return null;
			}

			int start = Math.Max (0, Number (matrix, "start", 0));
			int count = Number (matrix, "count", 10);
			if (count <= 0)
				count = 10;
			List<XElement> all = found.ToList ();
			List<XElement> page = all.Skip (start).Take (count).ToList ();
			return Reply.Xml (new XElement (geo_schema + "places",
				new XAttribute (XNamespace.Xmlns + "yahoo", yahoo),
				new XAttribute (yahoo + "start", start),
				new XAttribute (yahoo + "count", page.Count),
				new XAttribute (yahoo + "total", all.Count),
				page.Select (PlaceXml)));
		}

		static int Number (Dictionary<string, string> matrix, string key, int fallback)
		{
			string text;
			int value;
			return matrix.TryGetValue (key, out text) && int.TryParse (text, out value) ? value : fallback;
		}

		static XElement PlaceXml (XElement place)
		{
			double lat = double.Parse (A (place, "lat"), CultureInfo.InvariantCulture);
			double lon = double.Parse (A (place, "long"), CultureInfo.InvariantCulture);
			XNamespace ns = geo_schema;
			// The bounding box is always the centroid plus or minus 0.2 degrees of latitude and
			// 0.25 of longitude, and postal and locality2 are always empty, where the places
			// service gave each place its own extent, postcode and second locality.
			return new XElement (ns + "place",
				new XAttribute (yahoo + "uri", "http://where.yahooapis.com/v1/place/" + A (place, "woeid")),
				new XAttribute (XNamespace.Xml + "lang", "en-US"),
				new XElement (ns + "woeid", A (place, "woeid")),
				new XElement (ns + "placeTypeName", new XAttribute ("code", A (place, "code")), A (place, "type")),
				new XElement (ns + "name", A (place, "name")),
				Region (ns + "country", "Country", A (place, "country_code"), A (place, "country")),
				Region (ns + "admin1", A (place, "admin1_type"), A (place, "admin1_code"), A (place, "admin1")),
				Region (ns + "admin2", A (place, "admin2_type"), "", A (place, "admin2")),
				Region (ns + "admin3", "", "", A (place, "admin3")),
				Region (ns + "locality1", "Town", "", A (place, "locality1")),
				Region (ns + "locality2", "", "", ""),
				new XElement (ns + "postal"),
				Point (ns + "centroid", lat, lon),
				new XElement (ns + "boundingBox", Point (ns + "southWest", lat - 0.2, lon - 0.25), Point (ns + "northEast", lat + 0.2, lon + 0.25)));
		}

		// An empty element where the place has no such region, as the service sends it.
		static XElement Region (XName name, string type, string code, string text)
		{
			if (text == "")
				return new XElement (name);
			return new XElement (name, new XAttribute ("type", type), new XAttribute ("code", code), text);
		}

		static XElement Point (XName name, double lat, double lon)
		{
			return new XElement (name,
				new XElement (name.Namespace + "latitude", lat.ToString ("0.000000", CultureInfo.InvariantCulture)),
				new XElement (name.Namespace + "longitude", lon.ToString ("0.000000", CultureInfo.InvariantCulture)));
		}

		// The town with weather that a request names (?w=WOEID), or null.
		static XElement WeatherPlace (Request request, bool first_by_default)
		{
			string woeid = request.Arg ("w");
			XElement place = woeid == null && first_by_default
				? places.FirstOrDefault (p => p.Element ("weather") != null)
				: Find (woeid ?? "");
			return place == null || place.Element ("weather") == null ? null : place;
		}

		static string Temperature (string celsius, bool fahrenheit)
		{
			int value = int.Parse (celsius, CultureInfo.InvariantCulture);
			return (fahrenheit ? (int) Math.Round (value * 9.0 / 5.0 + 32) : value).ToString (CultureInfo.InvariantCulture);
		}

		static string Day (int offset)
		{
			return DateTime.Today.AddDays (offset).ToString ("ddd", CultureInfo.InvariantCulture);
		}

		static string Date (int offset)
		{
			return DateTime.Today.AddDays (offset).ToString ("d MMM yyyy", CultureInfo.InvariantCulture);
		}

		// GET /forecastrss?w=WOEID&u=c|f: the town's weather as an RSS feed with the yweather and
		// geo elements (u=f gives Fahrenheit); 404 for a place without weather.
		public static Reply ForecastRss (Request request)
		{
			XElement place = WeatherPlace (request, false);
			if (place == null)
				return Reply.NotFound ("weather for " + request.Arg ("w"));
			// The unit is Celsius unless u=f, where the weather feed defaulted to Fahrenheit; and
			// with u=f this stub still declares km, mb and km/h and passes wind speed, visibility
			// and pressure through unconverted, where the feed switched them to miles, inches and
			// mph.
			bool f = request.Arg ("u") == "f";
			XElement weather = place.Element ("weather");
			XElement condition = weather.Element ("condition");
			string name = A (place, "name") + ", " + A (place, "country_code");
			string now = DateTime.Now.ToString ("ddd, d MMM yyyy h:mm tt", CultureInfo.InvariantCulture);

			XElement item = new XElement ("item",
				new XElement ("title", "Conditions for " + name + " at " + DateTime.Now.ToString ("h:mm tt", CultureInfo.InvariantCulture)),
				new XElement (geo + "lat", A (place, "lat")),
				new XElement (geo + "long", A (place, "long")),
				new XElement ("link", "http://weather.yahooapis.com/forecastrss?w=" + A (place, "woeid")),
				new XElement ("pubDate", now),
				new XElement (yweather + "condition",
					new XAttribute ("text", A (condition, "text")),
					new XAttribute ("code", A (condition, "code")),
					new XAttribute ("temp", Temperature (A (condition, "temp"), f)),
					new XAttribute ("date", now)),
				new XElement ("description", A (condition, "text") + ", " + Temperature (A (condition, "temp"), f) + (f ? " F" : " C")));
			int day = 0;
			foreach (XElement forecast in weather.Elements ("forecast")) {
				item.Add (new XElement (yweather + "forecast",
					new XAttribute ("day", Day (day)),
					new XAttribute ("date", Date (day)),
					new XAttribute ("low", Temperature (A (forecast, "low"), f)),
					new XAttribute ("high", Temperature (A (forecast, "high"), f)),
					new XAttribute ("text", A (forecast, "text")),
					new XAttribute ("code", A (forecast, "code"))));
				day++;
			}

			return Reply.Xml (new XElement ("rss",
				new XAttribute ("version", "2.0"),
				new XAttribute (XNamespace.Xmlns + "yweather", yweather),
				new XAttribute (XNamespace.Xmlns + "geo", geo),
				new XElement ("channel",
					new XElement ("title", "Weather - " + name),
					new XElement ("link", "http://weather.yahooapis.com/forecastrss?w=" + A (place, "woeid")),
					new XElement ("description", "Weather for " + name),
					new XElement ("language", "en-us"),
					new XElement ("lastBuildDate", now),
					new XElement (yweather + "location", new XAttribute ("city", A (place, "name")),
						new XAttribute ("region", A (place, "admin1")), new XAttribute ("country", A (place, "country"))),
					new XElement (yweather + "units", new XAttribute ("temperature", f ? "F" : "C"),
						new XAttribute ("distance", "km"), new XAttribute ("pressure", "mb"), new XAttribute ("speed", "km/h")),
					new XElement (yweather + "wind", new XAttribute ("chill", Temperature (A (weather, "chill"), f)),
						new XAttribute ("direction", A (weather, "direction")), new XAttribute ("speed", A (weather, "speed"))),
					new XElement (yweather + "atmosphere", new XAttribute ("humidity", A (weather, "humidity")),
						new XAttribute ("visibility", A (weather, "visibility")), new XAttribute ("pressure", A (weather, "pressure")),
						new XAttribute ("rising", A (weather, "rising"))),
					new XElement (yweather + "astronomy", new XAttribute ("sunrise", A (weather, "sunrise")),
						new XAttribute ("sunset", A (weather, "sunset"))),
					item)));
		}

		// GET /weather/forecast/[?w=WOEID]: the same weather as JSON, in Celsius:
		// {"rss":{"channel":{"location":{...},"wind":{...},"atmosphere":{...},"astronomy":{...},
		// "item":{"condition":{...},"forecast":[{...}]}}}}. Without w, the first town with weather.
		public static Reply ForecastJson (Request request)
		{
			XElement place = WeatherPlace (request, true);
			if (place == null)
				return Reply.NotFound ("weather for " + request.Arg ("w"));
			XElement weather = place.Element ("weather");
			XElement condition = weather.Element ("condition");
			List<object> forecasts = weather.Elements ("forecast").Select ((forecast, day) => (object) new Dictionary<string, object> {
				{ "day", Day (day) }, { "date", Date (day) }, { "low", A (forecast, "low") }, { "high", A (forecast, "high") },
				{ "text", A (forecast, "text") }, { "code", A (forecast, "code") } }).ToList ();
			Dictionary<string, object> channel = new Dictionary<string, object> {
				{ "location", new Dictionary<string, object> { { "city", A (place, "name") }, { "region", A (place, "admin1") }, { "country", A (place, "country") } } },
				{ "wind", new Dictionary<string, object> { { "chill", A (weather, "chill") }, { "direction", A (weather, "direction") }, { "speed", A (weather, "speed") } } },
				{ "atmosphere", new Dictionary<string, object> { { "humidity", A (weather, "humidity") }, { "visibility", A (weather, "visibility") },
					{ "pressure", A (weather, "pressure") }, { "rising", A (weather, "rising") } } },
				{ "astronomy", new Dictionary<string, object> { { "sunrise", A (weather, "sunrise") }, { "sunset", A (weather, "sunset") } } },
				{ "item", new Dictionary<string, object> {
					{ "lat", A (place, "lat") }, { "long", A (place, "long") },
					{ "condition", new Dictionary<string, object> { { "text", A (condition, "text") }, { "code", A (condition, "code") },
						{ "temp", A (condition, "temp") }, { "date", DateTime.Now.ToString ("ddd, d MMM yyyy h:mm tt", CultureInfo.InvariantCulture) } } },
					{ "forecast", forecasts } } } };
			return Reply.Json (new Dictionary<string, object> { { "rss", new Dictionary<string, object> { { "channel", channel } } } });
		}
	}
}
