// Part of the web services stand-in (see Server.cs): the films of data/films.xml as the movie data
// service (api.moviedata.example), the identification service (api.mediadb.example), TheMovieDB's
// XML API (api.themoviedb.org, version 2.1) and the trailer pages (www.youtube.com).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace WebServices
{
	public static class Movies
	{
		static List<XElement> films;
		static List<XElement> known_identifications;

		public static void Load ()
		{
			films = Program.LoadData ("films.xml").Elements ("film").ToList ();
			known_identifications = Program.LoadData ("identifications.xml").Elements ("identification").ToList ();
		}

		static string Title (XElement film)
		{
			return (string) film.Element ("title");
		}

		// The film's title in a language, or null.
		static string Aka (XElement film, string lang)
		{
			return film.Elements ("aka").Where (a => Program.Attr (a, "lang") == lang).Select (a => a.Value).FirstOrDefault ();
		}

		static string Plot (XElement film, string lang)
		{
			return film.Elements ("plot").Where (p => Program.Attr (p, "lang") == lang).Select (p => p.Value).FirstOrDefault ();
		}

		static string[] Names (XElement film)
		{
			return new[] { Title (film) }.Concat (film.Elements ("aka").Select (a => a.Value)).ToArray ();
		}

		static XElement Find (string attribute, string value)
		{
			return films.FirstOrDefault (f => String.Equals (Program.Attr (f, attribute), value, StringComparison.OrdinalIgnoreCase));
		}

		// How close the query is to the film's nearest name, from 0 to 100.
		static int Similarity (XElement film, string query)
		{
			string wanted = String.Join (" ", Program.Words (query));
			return Names (film).Select (name => {
				string have = String.Join (" ", Program.Words (name));
				int longest = Math.Max (1, Math.Max (have.Length, wanted.Length));
				return 100 - 100 * Program.Levenshtein (have, wanted) / longest;
			}).Max ();
		}

		// The films whose names (or year) hold every word of the query, the closest first.
		static List<XElement> Search (string query)
		{
			return films.Where (f => Program.MatchesWords (query, Names (f).Concat (new[] { Program.Attr (f, "year") }).ToArray ()))
				.OrderByDescending (f => Similarity (f, query)).ToList ();
		}

		static string PosterUrl (string host, string id, string size, int width, int height)
		{
			return String.Format ("http://{0}/images/posters/{1}/{2}-{3}x{4}.png", host, id, size, width, height);
		}

		static string TrailerUrl (XElement film)
		{
			string video = Program.Attr (film, "trailer");
			return video == "" ? "" : "http://www.youtube.com/watch?v=" + video;
		}

		// GET /3.0/movies?q=WORDS&lang=LL&format=xml: the films found, as /movies/movie.
		// GET /3.0/movies/IMDB?format=xml: one film's details, as /movie; 404 for an unknown id.
		public static Reply MovieData (Request request)
		{
			if (request.Method != "GET")
				return Reply.Error (405, "GET only");
			if ((request.Arg ("format") ?? "xml") != "xml")
				return Reply.Error (400, "Only format=xml is served");

			string id = request.Path.Substring ("/3.0/movies".Length).Trim ('/');
			if (id == "") {
				string query = request.Arg ("q");
				if (query == null)
					return Reply.Error (400, "q is missing");
				string lang = request.Arg ("lang") ?? "en";
				return Reply.Xml (new XElement ("movies", Search (query).Select (f => new XElement ("movie",
					new XElement ("year", Program.Attr (f, "year")),
					new XElement ("original_title", Title (f)),
					new XElement ("aka_title", Aka (f, "en") ?? Names (f).Last ()),
					new XElement ("userlang_title", Aka (f, lang) ?? Title (f)),
					new XElement ("imdb", Program.Attr (f, "imdb")),
					new XElement ("levenshtein", Similarity (f, query)),
					new XElement ("tags", f.Elements ("tag").Select (t => new XElement ("tag", t.Value)))))));
			}

			XElement film = Find ("imdb", id);
			if (film == null)
				return Reply.NotFound (id);
			string imdb = Program.Attr (film, "imdb");
			return Reply.Xml (new XElement ("movie",
				new XElement ("title", Title (film)),
				new XElement ("release_date", Program.Attr (film, "released")),
				new XElement ("year", Program.Attr (film, "year")),
				new XElement ("runtime", Program.Attr (film, "runtime")),
				new XElement ("genres", film.Elements ("genre").Select (g => new XElement ("genre", g.Value))),
				new XElement ("posters",
					new XElement ("image", new XAttribute ("src", PosterUrl ("api.moviedata.example", imdb, "big", 500, 750))),
					new XElement ("image", new XAttribute ("src", PosterUrl ("api.moviedata.example", imdb, "small", 185, 278)))),
				new XElement ("akas", film.Elements ("aka").Select (a => new XElement ("aka", new XAttribute ("lang", Program.Attr (a, "lang")), a.Value))),
				new XElement ("plots", film.Elements ("plot").Select (p => new XElement ("plot", new XAttribute ("lang", Program.Attr (p, "lang")), p.Value))),
				new XElement ("actors", film.Elements ("actor").Select (a => new XElement ("actor", new XElement ("name", a.Value), new XElement ("imdb", Program.Attr (a, "imdb"))))),
				new XElement ("directors", film.Elements ("director").Select (d => new XElement ("director", new XElement ("name", d.Value), new XElement ("imdb", Program.Attr (d, "imdb")))))));
		}

		// POST /3.0/identification/ID (a form: path, filename, media, method, imdb, internal_id,
		// version, support, iid) stores what a media id was identified as. GET
		// /3.0/identification/ID?version=N answers <imdb media="M" internal_id="I">IMDB</imdb> from
		// the latest stored one (of that version), else from data/identifications.xml; 404 if none.
		public static Reply Identification (Request request)
		{
			string id = request.Path.Substring ("/3.0/identification/".Length).Trim ('/');
			if (id == "")
				return null;

			if (request.Method == "POST") {
				Dictionary<string, object> record = new Dictionary<string, object> ();
				record["id"] = id;
				record["received"] = DateTime.UtcNow.ToString ("o");
				foreach (KeyValuePair<string, string> field in Request.ParseForm (request.BodyText))
					record[field.Key] = field.Value;
				Store.Add ("identifications", record);
				Reply stored = IdentificationXml (Get (record, "media"), Get (record, "internal_id"), Get (record, "imdb"));
				stored.Status = 201;
				return stored;
			}
			if (request.Method != "GET")
				return Reply.Error (405, "GET or POST only");

			string version = request.Arg ("version");
			Dictionary<string, object> latest = Store.All ("identifications").LastOrDefault (r =>
				Get (r, "id") == id && (version == null || Get (r, "version") == version));
			if (latest != null)
				return IdentificationXml (Get (latest, "media"), Get (latest, "internal_id"), Get (latest, "imdb"));
			XElement known = known_identifications.FirstOrDefault (i =>
				Program.Attr (i, "id") == id && (version == null || Program.Attr (i, "version") == version));
			if (known != null)
				return IdentificationXml (Program.Attr (known, "media"), Program.Attr (known, "internal_id"), Program.Attr (known, "imdb"));
			return Reply.NotFound (id);
		}

		static string Get (Dictionary<string, object> record, string key)
		{
			object value;
			return record.TryGetValue (key, out value) && value != null ? value.ToString () : "";
		}

		static Reply IdentificationXml (string media, string internal_id, string imdb)
		{
			return Reply.Xml (new XElement ("imdb", new XAttribute ("media", media), new XAttribute ("internal_id", internal_id), imdb));
		}

		// TheMovieDB 2.1, XML only: /2.1/Movie.search/LANG/xml/KEY/TITLE (the films found),
		// /2.1/Movie.getInfo/LANG/xml/KEY/TMDBID and /2.1/Movie.imdbLookup/LANG/xml/KEY/IMDB (one
		// film with its cast, genres and trailer). Each answers an OpenSearchDescription whose
		// movies hold the films, or the single <movie>Nothing found.</movie>.
		public static Reply TheMovieDB (Request request)
		{
			string[] parts = request.Path.Split ('/');
			if (parts.Length < 7)
				return null;
			string method = parts[2], lang = parts[3], format = parts[4], key = parts[5];
			string argument = String.Join ("/", parts.Skip (6));
			// TheMovieDB 2.1 also answers in json and yaml, while this stub serves xml only and
			// gives 400 for any other format.
			if (format != "xml")
				return Reply.Error (400, "Only xml is served");
			// Any key that is not empty is accepted here, whereas TheMovieDB checks the API key
			// and refuses one it does not know.
			if (key == "")
				return Reply.Error (401, "An API key is needed");

			List<XElement> found;
			bool full = true;
			switch (method) {
			case "Movie.search":
				found = Search (argument);
				full = false;
				break;
			case "Movie.getInfo":
				found = new[] { Find ("tmdb", argument) }.Where (f => f != null).ToList ();
				break;
			case "Movie.imdbLookup":
				found = new[] { Find ("imdb", argument) }.Where (f => f != null).ToList ();
				break;
			default:
				return null;
			}

			XNamespace opensearch = "http://a9.com/-/spec/opensearch/1.1/";
			XElement movies = new XElement ("movies", found.Select (f => TheMovieDBFilm (f, lang, full)));
			if (found.Count == 0)
				movies.Add (new XElement ("movie", "Nothing found."));
			return Reply.Xml (new XElement ("OpenSearchDescription",
				new XAttribute (XNamespace.Xmlns + "opensearch", opensearch),
				new XElement (opensearch + "Query", new XAttribute ("searchTerms", argument)),
				new XElement (opensearch + "totalResults", found.Count),
				movies));
		}

		static XElement TheMovieDBFilm (XElement film, string lang, bool full)
		{
			string tmdb = Program.Attr (film, "tmdb");
			string name = Aka (film, lang) ?? Title (film);
			// Every film gets the fixed score 1.0 in this stub, whereas TheMovieDB's search gives
			// each result its own relevance score.
			XElement movie = new XElement ("movie",
				new XElement ("score", "1.0"),
				new XElement ("language", lang),
				new XElement ("original_name", Title (film)),
				new XElement ("name", name),
				new XElement ("alternative_name", Names (film).FirstOrDefault (n => n != name) ?? ""),
				new XElement ("type", "movie"),
				new XElement ("id", tmdb),
				new XElement ("imdb_id", Program.Attr (film, "imdb")),
				new XElement ("url", "http://www.themoviedb.org/movie/" + tmdb),
				new XElement ("overview", Plot (film, lang) ?? Plot (film, "en") ?? ""),
				new XElement ("rating", Program.Attr (film, "rating")),
				new XElement ("released", Program.Attr (film, "released")),
				new XElement ("images",
					TheMovieDBImage ("poster", PosterUrl ("images.themoviedb.org", tmdb, "original", 500, 750), "original", 500, 750),
					TheMovieDBImage ("poster", PosterUrl ("images.themoviedb.org", tmdb, "mid", 185, 278), "mid", 185, 278),
					TheMovieDBImage ("poster", PosterUrl ("images.themoviedb.org", tmdb, "thumb", 92, 138), "thumb", 92, 138),
					TheMovieDBImage ("backdrop", String.Format ("http://images.themoviedb.org/images/backdrops/{0}/original-640x360.png", tmdb), "original", 640, 360),
					TheMovieDBImage ("backdrop", String.Format ("http://images.themoviedb.org/images/backdrops/{0}/thumb-300x169.png", tmdb), "thumb", 300, 169)));
			if (!full)
				return movie;

			// The person ids in the cast are the film's IMDb name ids with their leading n and m
			// letters trimmed, not TheMovieDB's own person ids as the real service gives.
			movie.Add (new XElement ("runtime", Program.Attr (film, "runtime")),
				new XElement ("trailer", TrailerUrl (film)),
				new XElement ("categories", film.Elements ("genre").Select (g => new XElement ("category",
					new XAttribute ("type", "genre"),
					new XAttribute ("url", "http://www.themoviedb.org/genre/" + Uri.EscapeDataString (g.Value.ToLowerInvariant ())),
					new XAttribute ("name", g.Value)))),
				new XElement ("cast", film.Elements ("director").Concat (film.Elements ("actor")).Select (p => new XElement ("person",
					new XAttribute ("name", p.Value),
					new XAttribute ("character", Program.Attr (p, "character")),
					new XAttribute ("job", p.Name == "director" ? "Director" : "Actor"),
					new XAttribute ("id", Program.Attr (p, "imdb").TrimStart ('n', 'm')),
					new XAttribute ("department", p.Name == "director" ? "Directing" : "Actors")))));
			return movie;
		}

		static XElement TheMovieDBImage (string type, string url, string size, int width, int height)
		{
			return new XElement ("image", new XAttribute ("type", type), new XAttribute ("url", url),
				new XAttribute ("size", size), new XAttribute ("width", width), new XAttribute ("height", height));
		}

		static XElement FindTrailer (string video)
		{
			return String.IsNullOrEmpty (video) ? null : films.FirstOrDefault (f => Program.Attr (f, "trailer") == video);
		}

		// GET /watch?v=VIDEO: the trailer page of a film, whose script holds the fmt_url_map of its
		// streams (format 18 and 22).
		public static Reply TrailerPage (Request request)
		{
			string video = request.Arg ("v");
			XElement film = FindTrailer (video);
			if (film == null)
				return Reply.NotFound ("video " + video);
			// Every trailer page lists formats 18 and 22 here, whatever the film, and both point
			// at the same videoplayback address with only itag changed, whereas YouTube lists the
			// formats a video really has.
			string map = String.Join (",", new[] { 18, 22 }.Select (format =>
				String.Format ("{0}|http://www.youtube.com/videoplayback?v={1}&itag={0}", format, video)));
			string title = WebUtility.HtmlEncode (Title (film) + " - Trailer");
			return Reply.Text ("text/html", String.Format (
				"<html><head><title>{0}</title></head><body>\n<h1>{0}</h1>\n" +
				"<script>var swfConfig = \"fmt_url_map={2}&video_id={1}\";</script>\n</body></html>\n",
				title, video, Uri.EscapeDataString (map)));
		}
	}
}
