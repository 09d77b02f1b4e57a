// Part of the web services stand-in (see Server.cs): the series of data/series.xml as TheTVDB's
// XML API (www.thetvdb.com): the mirror list, the series search, a series' records (alone, with
// its episodes, or zipped with its banners and actors), its banner list; the banner pictures
// themselves are made by Media.Image under /banners/.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace WebServices
{
	public static class Series
	{
		const string Site = "http://www.thetvdb.com";
		static List<XElement> series;

		public static void Load ()
		{
			series = Program.LoadData ("series.xml").Elements ("series").ToList ();
		}

		// /api/GetSeries.php?seriesname=WORDS       the series one of whose names holds every word
		// /api/KEY/mirrors.xml                      the one mirror: this site, for XML, banners and zips
		// /api/KEY/series/ID/LANG.xml               the series record
		// /api/KEY/series/ID/all/LANG.xml           the series record and its episodes
		// /api/KEY/series/ID/all/LANG.zip           that as LANG.xml, with banners.xml and actors.xml
		// /api/KEY/series/ID/banners.xml            the series' posters and season banners
		// /api/KEY/series/ID/actors.xml             the series' actors
		public static Reply TheTVDB (Request request)
		{
			if (request.Method != "GET")
				return Reply.Error (405, "GET only");
			if (request.Path == "/api/GetSeries.php") {
				string name = request.Arg ("seriesname");
				if (name == null)
					return Reply.Error (400, "seriesname is missing");
				return Reply.Xml (new XElement ("Data", series.Where (s => new[] { Program.Attr (s, "name") }.Concat (List (s, "aliases")).Any (n => Program.MatchesWords (name, n)))
					.Select (s => new XElement ("Series",
						new XElement ("seriesid", Program.Attr (s, "id")),
						new XElement ("language", Program.Attr (s, "language")),
						new XElement ("SeriesName", Program.Attr (s, "name")),
						new XElement ("AliasNames", Joined (List (s, "aliases"))),
						new XElement ("banner", "graphical/" + Program.Attr (s, "id") + "-g-758x140.png"),
						new XElement ("Overview", (string) s.Element ("overview")),
						new XElement ("FirstAired", Program.Attr (s, "first_aired")),
						new XElement ("IMDB_ID", Program.Attr (s, "imdb")),
						new XElement ("id", Program.Attr (s, "id"))))));
			}

			// The KEY segment is never read, so any key is answered, where the API refused
			// requests with an unknown key.
			string[] parts = request.Path.Split ('/');
			if (parts.Length == 4 && parts[3] == "mirrors.xml")
				return Reply.Xml (new XElement ("Mirrors", new XElement ("Mirror",
					new XElement ("id", 1), new XElement ("mirrorpath", Site), new XElement ("typemask", 7))));
			if (parts.Length < 6 || parts[3] != "series")
				return null;

			XElement show = series.FirstOrDefault (s => Program.Attr (s, "id") == parts[4]);
			if (show == null)
				return Reply.NotFound ("series " + parts[4]);
			string rest = String.Join ("/", parts.Skip (5));
			if (rest == "banners.xml")
				return Reply.Xml (Banners (show));
			if (rest == "actors.xml")
				return Reply.Xml (Actors (show));
			// The LANG of the path is ignored apart from naming the zip entry: the record always
			// comes in the series' own language, where the API answered in the language asked for.
			if (parts.Length == 6 && rest.EndsWith (".xml"))
				return Reply.Xml (new XElement ("Data", SeriesRecord (show)));
			if (parts.Length == 7 && parts[5] == "all" && rest.EndsWith (".xml"))
				return Reply.Xml (AllRecords (show));
			if (parts.Length == 7 && parts[5] == "all" && rest.EndsWith (".zip")) {
				string lang = Path.GetFileNameWithoutExtension (parts[6]);
				return Reply.Bytes ("application/zip", Zip (new Dictionary<string, XElement> {
					{ lang + ".xml", AllRecords (show) },
					{ "banners.xml", Banners (show) },
					{ "actors.xml", Actors (show) } }));
			}
			return null;
		}

		// A '|' list of the data: its items, and TheTVDB's form of it ("|a|b|").
		static string[] List (XElement show, string attribute)
		{
			return Program.Attr (show, attribute).Split (new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
		}

		static string Joined (string[] items)
		{
			return items.Length == 0 ? "" : "|" + String.Join ("|", items) + "|";
		}

		static XElement SeriesRecord (XElement show)
		{
			string id = Program.Attr (show, "id");
			return new XElement ("Series",
				new XElement ("id", id),
				new XElement ("Actors", Joined (List (show, "actors"))),
				new XElement ("FirstAired", Program.Attr (show, "first_aired")),
				new XElement ("Genre", Joined (List (show, "genres"))),
				new XElement ("IMDB_ID", Program.Attr (show, "imdb")),
				new XElement ("Language", Program.Attr (show, "language")),
				new XElement ("Network", Program.Attr (show, "network")),
				new XElement ("Overview", (string) show.Element ("overview")),
				new XElement ("Rating", Program.Attr (show, "rating")),
				new XElement ("Runtime", Program.Attr (show, "runtime")),
				new XElement ("SeriesName", Program.Attr (show, "name")),
				new XElement ("Status", Program.Attr (show, "status")),
				new XElement ("banner", "graphical/" + id + "-g-758x140.png"),
				new XElement ("fanart", "fanart/original/" + id + "-1-640x360.png"),
				new XElement ("poster", "posters/" + id + "-1-680x1000.png"));
		}

		static XElement AllRecords (XElement show)
		{
			string id = Program.Attr (show, "id");
			return new XElement ("Data", SeriesRecord (show),
				show.Elements ("season").SelectMany (season => season.Elements ("episode").Select (e => new XElement ("Episode",
					new XElement ("id", Program.Attr (e, "id")),
					new XElement ("EpisodeName", Program.Attr (e, "name")),
					new XElement ("EpisodeNumber", Program.Attr (e, "number")),
					new XElement ("FirstAired", Program.Attr (e, "aired")),
					new XElement ("GuestStars", ""),
					new XElement ("IMDB_ID", ""),
					new XElement ("Language", Program.Attr (show, "language")),
					new XElement ("Overview", e.Value),
					new XElement ("SeasonNumber", Program.Attr (season, "number")),
					new XElement ("airsafter_season", ""),
					new XElement ("airsbefore_episode", ""),
					new XElement ("airsbefore_season", ""),
					new XElement ("filename", "episodes/" + id + "/" + Program.Attr (e, "id") + "-400x225.png"),
					new XElement ("seasonid", Program.Attr (season, "id")),
					new XElement ("seriesid", id)))));
		}

		static XElement Banners (XElement show)
		{
			string id = Program.Attr (show, "id");
			string lang = Program.Attr (show, "language");
			XElement banners = new XElement ("Banners",
				Banner (id + "1", "posters/" + id + "-1-680x1000.png", "poster", "680x1000", lang, null),
				Banner (id + "2", "graphical/" + id + "-g-758x140.png", "series", "graphical", lang, null));
			foreach (XElement season in show.Elements ("season")) {
				string number = Program.Attr (season, "number");
				banners.Add (Banner (Program.Attr (season, "id"), "seasons/" + id + "-" + number + "-400x578.png", "season", "season", lang, number));
			}
			return banners;
		}

		static XElement Banner (string id, string path, string type, string type2, string lang, string season)
		{
			XElement banner = new XElement ("Banner",
				new XElement ("id", id),
				new XElement ("BannerPath", path),
				new XElement ("BannerType", type),
				new XElement ("BannerType2", type2),
				new XElement ("Language", lang));
			if (season != null)
				banner.Add (new XElement ("Season", season));
			return banner;
		}

		static XElement Actors (XElement show)
		{
			return new XElement ("Actors", List (show, "actors").Select ((name, i) => new XElement ("Actor",
				new XElement ("id", Program.Attr (show, "id") + i),
				new XElement ("Image", "actors/" + Program.Attr (show, "id") + "-" + i + "-300x450.png"),
				new XElement ("Name", name),
				new XElement ("Role", ""),
				new XElement ("SortOrder", i))));
		}

		static byte[] Zip (Dictionary<string, XElement> files)
		{
			MemoryStream zip = new MemoryStream ();
			using (ZipArchive archive = new ZipArchive (zip, ZipArchiveMode.Create, true)) {
				foreach (KeyValuePair<string, XElement> file in files) {
					using (StreamWriter writer = new StreamWriter (archive.CreateEntry (file.Key).Open (), new UTF8Encoding (false)))
						writer.Write ("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + file.Value);
				}
			}
			return zip.ToArray ();
		}
	}
}
