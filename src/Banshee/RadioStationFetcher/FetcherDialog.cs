using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Xml;

using Hyena;

using Banshee.Collection;
using Banshee.Collection.Database;
using Banshee.InternetRadio;
using Banshee.ServiceStack;

namespace Banshee.RadioStationFetcher
{
	/// <summary>
	/// One internet radio directory: FillGenreList reads its genres into genre_list, and the
	/// subclass's IGenreSearchable reads the stations of a genre as unsaved tracks of the internet
	/// radio source. It opens no window.
	/// </summary>
	public abstract class FetcherDialog
	{
		/// <summary>
		/// The genres that FillGenreList read, in the order they are to be fetched.
		/// </summary>
		public List<string> genre_list = new List<string> ();

		private InternetRadioSource internet_radio_source;

		/// <summary>
		/// Replaces genre_list with the directory's genres. Throws when the directory can't be
		/// reached (WebException) or read (ParseException).
		/// </summary>
		public abstract void FillGenreList ();

		/// <summary>
		/// The internet radio extension's source, which owns the stations. Throws
		/// InternetRadioExtensionNotFoundException when that extension isn't loaded.
		/// </summary>
		public InternetRadioSource GetInternetRadioSource ()
		{
			lock (this) {
				if (internet_radio_source == null) {
					foreach (InternetRadioSource source in ServiceManager.SourceManager.FindSources<InternetRadioSource> ()) {
						internet_radio_source = source;
						break;
					}
				}
				if (internet_radio_source == null) {
					throw new InternetRadioExtensionNotFoundException ();
				}
				return internet_radio_source;
			}
		}

		/// <summary>
		/// A new live track of the internet radio source, not yet saved.
		/// </summary>
		protected DatabaseTrackInfo CreateStation (string name, string stream_uri, string genre, string mime_type, int bitrate)
		{
			DatabaseTrackInfo station = new DatabaseTrackInfo ();
			station.PrimarySourceId = GetInternetRadioSource ().DbId;
			station.IsLive = true;
			station.Uri = new SafeUri (stream_uri);
			station.TrackTitle = String.IsNullOrEmpty (name) ? stream_uri : name.Trim ();
			station.Genre = genre;
			station.MimeType = String.IsNullOrEmpty (mime_type) ? null : mime_type.Trim ();
			station.BitRate = bitrate;
			return station;
		}

		/// <summary>
		/// Reads an XML document over HTTP. Throws WebException when it can't be had and
		/// ParseException when it isn't XML.
		/// </summary>
		protected static XmlDocument LoadXml (string uri)
		{
			HttpWebRequest request = (HttpWebRequest) WebRequest.Create (uri);
			request.Method = "GET";
			request.Timeout = 60000;
			request.ReadWriteTimeout = 60000;

			try {
				using (HttpWebResponse response = (HttpWebResponse) request.GetResponse ())
				using (Stream stream = response.GetResponseStream ()) {
					XmlDocument document = new XmlDocument ();
					document.Load (stream);
					return document;
				}
			} catch (WebException e) {
				Log.WarningFormat ("Reading the station directory {0} failed: {1}", uri, e.Message);
				throw;
			} catch (XmlException e) {
				Log.WarningFormat ("The station directory {0} is not XML: {1}", uri, e.Message);
				throw new ParseException ();
			}
		}

		/// <summary>
		/// The text of a child element, trimmed; null when there is none.
		/// </summary>
		protected static string ChildText (XmlNode node, string name)
		{
			XmlNode child = node [name];
			return child == null ? null : child.InnerText.Trim ();
		}

		protected static int ParseInt (string text)
		{
			int value;
			return Int32.TryParse (text, out value) ? value : 0;
		}
	}
}
