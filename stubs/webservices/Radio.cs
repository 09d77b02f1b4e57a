// Part of the web services stand-in (see Server.cs): the stations of data/radio.xml as the Xiph.org
// directory (dir.xiph.org/yp.xml).
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace WebServices
{
	public static class Radio
	{
		static List<XElement> stations;

		public static void Load ()
		{
			stations = Program.LoadData ("radio.xml").Elements ("station").ToList ();
		}

		static string A (XElement station, string name)
		{
			return Program.Attr (station, name);
		}

		static string ListenUrl (XElement station)
		{
			return "http://stream.radio.example/stream/" + A (station, "id");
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
	}
}
