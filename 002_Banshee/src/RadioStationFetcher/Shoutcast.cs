using System;
using System.Collections.Generic;
using System.Xml;

using Banshee.Collection.Database;

namespace Banshee.RadioStationFetcher
{
	/// <summary>
	/// The SHOUTcast station directory's XML listings: the genre list, and one station list per
	/// genre whose stations are tuned in through a playlist address made from the list's tunein
	/// base and the station id.
	/// </summary>
	public class Shoutcast : FetcherDialog, IGenreSearchable
	{
		private const string directory_uri = "http://www.shoutcast.com/sbin/newxml.phtml";
		private const string tunein_host = "http://yp.shoutcast.com";

		public Shoutcast ()
		{
		}

		public override void FillGenreList ()
		{
			XmlDocument document = LoadXml (directory_uri);
			if (document.DocumentElement == null || document.DocumentElement.Name != "genrelist") {
				throw new ParseException ();
			}

			List<string> genres = new List<string> ();
			foreach (XmlElement genre in document.DocumentElement.SelectNodes ("genre")) {
				string name = genre.GetAttribute ("name").Trim ();
				if (name.Length > 0 && !genres.Contains (name)) {
					genres.Add (name);
				}
			}
			genre_list = genres;
		}

		/// <summary>
		/// The genre's stations, as new unsaved tracks whose address is the station's tune-in
		/// playlist.
		/// </summary>
		public List<DatabaseTrackInfo> FetchStationsByGenre (string genre)
		{
			List<DatabaseTrackInfo> result = new List<DatabaseTrackInfo> ();
			if (String.IsNullOrEmpty (genre)) {
				return result;
			}

			XmlDocument document = LoadXml (directory_uri + "?genre=" + Uri.EscapeDataString (genre));
			if (document.DocumentElement == null || document.DocumentElement.Name != "stationlist") {
				throw new ParseException ();
			}

			XmlElement tunein = document.DocumentElement["tunein"];
			string tunein_base = tunein == null ? "" : tunein.GetAttribute ("base");
			if (String.IsNullOrEmpty (tunein_base)) {
				tunein_base = "/sbin/tunein-station.pls";
			}

			foreach (XmlElement station in document.DocumentElement.SelectNodes ("station")) {
				string id = station.GetAttribute ("id").Trim ();
				if (id.Length == 0) {
					continue;
				}
				string uri = String.Format ("{0}{1}?id={2}", tunein_host, tunein_base, Uri.EscapeDataString (id));
				DatabaseTrackInfo track = CreateStation (station.GetAttribute ("name"), uri, genre,
					station.GetAttribute ("mt"), ParseInt (station.GetAttribute ("br")));
				if (track != null) {
					result.Add (track);
				}
			}
			return result;
		}
	}
}
