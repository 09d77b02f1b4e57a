// Stand-in for the host framework's web helpers (Banshee.Web): an HTTP request and the browser.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;

using Hyena;

namespace Banshee.Web
{
	public class HttpRequest
	{
		private Uri uri;

		public HttpRequest (string uri)
		{
			this.uri = new Uri (uri);
		}

		public HttpRequest (SafeUri uri) : this (uri.AbsoluteUri)
		{
		}

		public HttpWebResponse Response { get; private set; }

		// A GET; an HTTP error throws.
		public void GetResponse ()
		{
			HttpWebRequest request = (HttpWebRequest) WebRequest.Create (uri);
			request.UserAgent = "Brarodex";
			Response = (HttpWebResponse) request.GetResponse ();
		}

		public Stream GetResponseStream ()
		{
			return Response == null ? null : Response.GetResponseStream ();
		}
	}

	public static class Browser
	{
		// The desktop's browser, through xdg-open.
		public static bool Open (string url)
		{
			try {
				Process.Start (new ProcessStartInfo ("xdg-open", url) { UseShellExecute = false });
				return true;
			} catch (Exception e) {
				Log.Warning ("Could not open the browser", e.Message);
				return false;
			}
		}
	}
}
