using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Brarodex.Tests.Extraction
{
	// A web server on 127.0.0.1 at a free port, serving fixed pages by path and query; other
	// paths get 404. It remembers the last path asked for.
	public class LocalWebServer : IDisposable
	{
		readonly HttpListener listener = new HttpListener ();
		readonly Thread thread;

		public readonly Dictionary<string, string> Pages = new Dictionary<string, string> ();
		public readonly int Port;
		public volatile string LastRequest;

		public LocalWebServer ()
		{
			TcpListener probe = new TcpListener (IPAddress.Loopback, 0);
			probe.Start ();
			Port = ((IPEndPoint) probe.LocalEndpoint).Port;
			probe.Stop ();

			listener.Prefixes.Add ("http://127.0.0.1:" + Port + "/");
			listener.Start ();
			thread = new Thread (Serve);
			thread.IsBackground = true;
			thread.Start ();
		}

		void Serve ()
		{
			while (true) {
				HttpListenerContext context;
				try {
					context = listener.GetContext ();
				} catch (Exception) {
					return;
				}
				string path = context.Request.Url.PathAndQuery;
				LastRequest = path;
				string page;
				lock (Pages) {
					Pages.TryGetValue (path, out page);
				}
				if (page == null) {
					context.Response.StatusCode = 404;
				} else {
					byte[] body = Encoding.UTF8.GetBytes (page);
					context.Response.ContentType = page.StartsWith ("<html") ? "text/html; charset=utf-8" : "text/xml";
					context.Response.OutputStream.Write (body, 0, body.Length);
				}
				context.Response.Close ();
			}
		}

		public void Dispose ()
		{
			listener.Close ();
			thread.Join (5000);
		}
	}
}
