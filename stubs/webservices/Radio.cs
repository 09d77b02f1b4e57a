// Part of the web services stand-in (see Server.cs): the stations of data/radio.xml as the Xiph.org
// directory (dir.xiph.org/yp.xml), the SHOUTcast directory (www.shoutcast.com/sbin/newxml.phtml)
// with its tune-in playlists (yp.shoutcast.com/sbin/tunein-station.pls), and the stations' streams.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace WebServices
{
	public static class Radio
	{
		static List<XElement> stations;
		static List<string> genres;

		public static void Load ()
		{
			XElement radio = Program.LoadData ("radio.xml");
			stations = radio.Elements ("station").ToList ();
			genres = radio.Elements ("genre").Select (g => Program.Attr (g, "name")).ToList ();
		}

		static string A (XElement station, string name)
		{
			return Program.Attr (station, name);
		}

		static string ListenUrl (XElement station)
		{
			return "http://stream.radio.example/stream/" + A (station, "id");
		}

		static XElement Find (string id)
		{
			return stations.FirstOrDefault (s => A (s, "id") == id);
		}

		// GET /yp.xml: every station, as <directory><entry>server_name, listen_url, server_type,
		// bitrate, channels, samplerate, genre, current_song</entry>...</directory>.
		public static Reply XiphDirectory (Request request)
		{
			return Reply.Xml (new XElement ("directory", stations.Select (s => new XElement ("entry",
				new XElement ("server_name", A (s, "name")),
				new XElement ("listen_url", ListenUrl (s)),
				new XElement ("server_type", A (s, "mt")),
				new XElement ("bitrate", A (s, "br")),
				new XElement ("channels", 2),
				new XElement ("samplerate", 44100),
				new XElement ("genre", A (s, "genre")),
				new XElement ("current_song", A (s, "now"))))));
		}

		// GET /sbin/newxml.phtml: the genre list, <genrelist><genre name="..."/>...</genrelist>.
		// GET /sbin/newxml.phtml?genre=G: the stations one of whose genre words is G (any case), as
		// <stationlist><tunein base="/sbin/tunein-station.pls"/><station name mt id br genre ct lc/></stationlist>.
		public static Reply ShoutcastDirectory (Request request)
		{
			string genre = request.Arg ("genre");
			if (genre == null)
				return Reply.Xml (new XElement ("genrelist", genres.Select (g => new XElement ("genre", new XAttribute ("name", g)))));
			return Reply.Xml (new XElement ("stationlist",
				new XElement ("tunein", new XAttribute ("base", "/sbin/tunein-station.pls")),
				stations.Where (s => Program.Words (A (s, "genre")).Contains (genre.Trim ().ToLowerInvariant ()))
					.Select (s => new XElement ("station",
						new XAttribute ("name", A (s, "name")), new XAttribute ("mt", A (s, "mt")),
						new XAttribute ("id", A (s, "id")), new XAttribute ("br", A (s, "br")),
						new XAttribute ("genre", A (s, "genre")), new XAttribute ("ct", A (s, "now")),
						new XAttribute ("lc", A (s, "listeners"))))));
		}

		// GET /sbin/tunein-station.pls?id=ID: the station's playlist (PLS) naming its stream.
		public static Reply TuneIn (Request request)
		{
			XElement station = Find (request.Arg ("id") ?? "");
			if (station == null)
				return Reply.NotFound ("station " + request.Arg ("id"));
			return Reply.Text ("audio/x-scpls", String.Format (
				"[playlist]\nnumberofentries=1\nFile1={0}\nTitle1={1}\nLength1=-1\nversion=2\n",
				ListenUrl (station), A (station, "name")));
		}

		// GET /stream/ID (any host): the station's stream, a few seconds of silent MP3.
		public static Reply Stream (Request request)
		{
			XElement station = Find (request.Path.Substring ("/stream/".Length).Trim ('/'));
			if (station == null)
				return null;
			Reply reply = Reply.Bytes ("audio/mpeg", Media.SilentMp3 (5));
			reply.Headers["icy-name"] = A (station, "name");
			reply.Headers["icy-br"] = A (station, "br");
			return reply;
		}
	}
}
