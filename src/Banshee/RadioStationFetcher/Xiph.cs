using System;
using System.Collections.Generic;
using System.Xml;

using Mono.Unix;

using Banshee.Collection.Database;

namespace Banshee.RadioStationFetcher
{
	/// <summary>
	/// The Xiph.org station directory: one XML listing (yp.xml) of every station, each an entry
	/// with server_name, listen_url, server_type, bitrate and a free-text genre whose words are its
	/// genres. A station is filed under its first genre only, so a fetch of every genre in
	/// genre_list returns each station once.
	/// </summary>
	public class Xiph : FetcherDialog, IGenreSearchable
	{
		private const string directory_uri = "http://dir.xiph.org/yp.xml";

		private static readonly char [] genre_separators = new char [] { ' ', '\t', '\r', '\n', ',', ';', '/', '|' };

		/// <summary>
		/// The stations read from the directory, by genre key (the genre lowercased).
		/// </summary>
		private Dictionary<string, List<XiphStation>> stations_by_genre;

		private class XiphStation
		{
			public string Name;
			public string ListenUrl;
			public string ServerType;
			public int Bitrate;
			public string Genre;
		}

		public Xiph ()
		{
		}

		public override void FillGenreList ()
		{
			ReadDirectory ();
		}

		/// <summary>
		/// The genre's stations, as new unsaved tracks; an empty list for a genre the directory
		/// doesn't have. The directory is read first if FillGenreList hasn't read it.
		/// </summary>
		public List<DatabaseTrackInfo> FetchStationsByGenre (string genre)
		{
			if (stations_by_genre == null) {
				ReadDirectory ();
			}

			List<DatabaseTrackInfo> result = new List<DatabaseTrackInfo> ();
			List<XiphStation> stations;
			if (genre == null || !stations_by_genre.TryGetValue (genre.ToLowerInvariant (), out stations)) {
				return result;
			}

			foreach (XiphStation station in stations) {
				result.Add (CreateStation (station.Name, station.ListenUrl, station.Genre, station.ServerType, station.Bitrate));
			}
			return result;
		}

		private void ReadDirectory ()
		{
			XmlDocument document = LoadXml (directory_uri);
			if (document.DocumentElement == null || document.DocumentElement.Name != "directory") {
				throw new ParseException ();
			}

			Dictionary<string, List<XiphStation>> by_genre = new Dictionary<string, List<XiphStation>> ();
			List<string> genres = new List<string> ();
			// A stream listed twice (a relay or a repeated entry) is kept once.
			Dictionary<string, bool> seen_urls = new Dictionary<string, bool> ();

			foreach (XmlNode entry in document.DocumentElement.SelectNodes ("entry")) {
				XiphStation station = new XiphStation ();
				station.Name = ChildText (entry, "server_name");
				station.ListenUrl = ChildText (entry, "listen_url");
				station.ServerType = ChildText (entry, "server_type");
				station.Bitrate = ParseInt (ChildText (entry, "bitrate"));

				if (String.IsNullOrEmpty (station.ListenUrl) || seen_urls.ContainsKey (station.ListenUrl)) {
					continue;
				}
				seen_urls[station.ListenUrl] = true;

				string genre_text = ChildText (entry, "genre");
				string [] words = String.IsNullOrEmpty (genre_text)
					? new string [0]
					: genre_text.Split (genre_separators, StringSplitOptions.RemoveEmptyEntries);
				// The first spelling seen names the genre: "rock" and "Rock" are one genre.
				string genre = words.Length > 0 ? words[0] : Catalog.GetString ("Unknown");
				string key = genre.ToLowerInvariant ();

				List<XiphStation> list;
				if (!by_genre.TryGetValue (key, out list)) {
					list = new List<XiphStation> ();
					by_genre[key] = list;
					genres.Add (genre);
				}
				station.Genre = list.Count > 0 ? list[0].Genre : genre;
				list.Add (station);
			}

			genres.Sort (StringComparer.OrdinalIgnoreCase);
			stations_by_genre = by_genre;
			genre_list = genres;
		}
	}
}
