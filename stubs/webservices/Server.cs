// Stand-in for the web services that the program calls: the movie data and identification
// services, the film and TV catalogues (TheMovieDB, TheTVDB), trailer pages and poster images, the
// account sign-in, the statistics service (instances, activities, statistics), the places and
// weather services, the radio station directories and the update server. One local web server
// answers them all from the small data set in data/ beside the program, and keeps what is posted.
//
//   mono WebServices.exe [PORT [DATA_FOLDER]]
//
// It listens on PORT (8080 by default) and prints "Listening on PORT" when ready.
// Plain http:// addresses reach it through the http_proxy setting: the request then keeps its
// original Host and path, and the server answers each host only with that host's service. An
// https:// address comes through the proxy as "CONNECT HOST:443": for a host it serves whose
// certificate HOST.p12 (no password) is in the folder $WEBSERVICES_CERTS, it answers as a proxy
// does and is that host's TLS server inside the tunnel. A
// request to any other host (127.0.0.1:PORT, for the addresses set in configuration) is answered
// by path alone. What is posted is kept in memory and, with a DATA_FOLDER, in one file per kind
// there (KIND.json, one JSON object a line, read back at start); GET /_stored/KIND answers it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml.Linq;

namespace WebServices
{
	public class Request
	{
		public string Method;
		public string Host;
		public string Path;
		public Dictionary<string, string> Query;
		public byte[] Body;
		public string ClientIp;
		public string User;
		public string Password;

		public string BodyText {
			get { return Encoding.UTF8.GetString (Body); }
		}

		public string Arg (string name)
		{
			string value;
			return Query.TryGetValue (name, out value) ? value : null;
		}

		// "a=1&b=x+y" as a dictionary, the values unescaped.
		public static Dictionary<string, string> ParseForm (string text)
		{
			Dictionary<string, string> result = new Dictionary<string, string> ();
			foreach (string pair in (text ?? "").Split ('&')) {
				if (pair.Length == 0)
					continue;
				int eq = pair.IndexOf ('=');
				string key = eq < 0 ? pair : pair.Substring (0, eq);
				string value = eq < 0 ? "" : pair.Substring (eq + 1);
				result[Unescape (key)] = Unescape (value);
			}
			return result;
		}

		public static string Unescape (string text)
		{
			return Uri.UnescapeDataString (text.Replace ('+', ' '));
		}
	}

	public class Reply
	{
		public int Status = 200;
		public string ContentType;
		public byte[] Body;
		public Dictionary<string, string> Headers = new Dictionary<string, string> ();

		public static Reply Bytes (string type, byte[] body)
		{
			return new Reply { ContentType = type, Body = body };
		}

		public static Reply Text (string type, string body)
		{
			return Bytes (type + "; charset=utf-8", new UTF8Encoding (false).GetBytes (body));
		}

		public static Reply Xml (XElement root)
		{
			return Text ("text/xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + root.ToString ());
		}

		public static Reply Json (object value)
		{
			return Text ("application/json", Store.Serializer.Serialize (value));
		}

		public static Reply Error (int status, string message)
		{
			Reply reply = Text ("text/plain", message + "\n");
			reply.Status = status;
			return reply;
		}

		public static Reply NotFound (string what)
		{
			return Error (404, "Not found: " + what);
		}
	}

	public static class Program
	{
		public delegate Reply Handler (Request request);

		class Route
		{
			public string Host;
			public string Prefix;
			public Handler Handler;
			public Route (string host, string prefix, Handler handler)
			{
				Host = host;
				Prefix = prefix;
				Handler = handler;
			}
		}

		// The hosts that the program's code names, with the paths each one serves. A null host
		// serves its paths on every host (images, whose addresses come from the data).
		static readonly Route[] routes = {
			new Route ("api.moviedata.example", "/3.0/movies", Movies.MovieData),
			new Route ("api.mediadb.example", "/3.0/identification/", Movies.Identification),
			new Route ("api.themoviedb.org", "/2.1/", Movies.TheMovieDB),
			new Route ("www.thetvdb.com", "/api/", Series.TheTVDB),
			new Route ("www.youtube.com", "/watch", Movies.TrailerPage),
			new Route ("www2.accounts.example", "/account/1.0/", Account.Handle),
			new Route ("weather.yahooapis.com", "/forecastrss", Places.ForecastRss),
			new Route ("where.yahooapis.com", "/v1/", Places.Geography),
			new Route ("weather-service.example", "/weather/forecast", Places.ForecastJson),
			new Route ("dir.xiph.org", "/yp.xml", Radio.XiphDirectory),
			new Route ("downloads.example", "/media/download/versions/", Updates.Handle),
			new Route (null, "/images/", Media.Image),
			new Route (null, "/banners/", Media.Image),
			new Route (null, "/_stored/", Store.Read),
		};

		public static string DataDir;

		public static int Main (string[] args)
		{
			int port = 8080;
			if (args.Length > 0 && !int.TryParse (args[0], out port)) {
				Console.Error.WriteLine ("Usage: WebServices.exe [PORT [DATA_FOLDER]]");
				return 2;
			}
			DataDir = Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "data");
			Store.Open (args.Length > 1 ? args[1] : null);
			Movies.Load ();
			Series.Load ();
			Places.Load ();
			Radio.Load ();
			Account.Load ();

			// The HttpListener takes a second, free port; each connection to PORT goes on to it (Front).
			TcpListener probe = new TcpListener (IPAddress.Loopback, 0);
			probe.Start ();
			int inner_port = ((IPEndPoint) probe.LocalEndpoint).Port;
			probe.Stop ();
			HttpListener listener = new HttpListener ();
			listener.Prefixes.Add ("http://*:" + inner_port + "/");
			listener.Start ();
			TcpListener front = new TcpListener (IPAddress.Any, port);
			front.Start ();
			Console.WriteLine ("Listening on {0}", port);
			Console.Out.Flush ();
			new Thread (delegate () {
				while (true) {
					TcpClient client = front.AcceptTcpClient ();
					new Thread (delegate () { Front (client, inner_port); }).Start ();
				}
			}).Start ();

			while (true) {
				HttpListenerContext context = listener.GetContext ();
				ThreadPool.QueueUserWorkItem (delegate { Serve (context); });
			}
		}

		// A connection to PORT, relayed to the HttpListener: as it came, or, for a CONNECT to a host
		// with a certificate, what comes through the tunnel once the TLS handshake is done.
		static void Front (TcpClient client, int inner_port)
		{
			try {
				using (client)
				using (TcpClient inner = new TcpClient ("127.0.0.1", inner_port)) {
					Stream stream = client.GetStream ();
					byte[] head = ReadHead (stream);
					X509Certificate2 certificate = TunnelCertificate (Encoding.ASCII.GetString (head));
					if (certificate != null) {
						byte[] established = Encoding.ASCII.GetBytes ("HTTP/1.1 200 Connection established\r\n\r\n");
						stream.Write (established, 0, established.Length);
						SslStream tls = new SslStream (stream);
						tls.AuthenticateAsServer (certificate);
						stream = tls;
						head = new byte[0];
					}
					NetworkStream listener = inner.GetStream ();
					listener.Write (head, 0, head.Length);
					new Thread (delegate () {
						try {
							stream.CopyTo (listener);
							inner.Client.Shutdown (SocketShutdown.Send);
						} catch (Exception) {
							// The other way round ended first and closed both.
						}
					}).Start ();
					listener.CopyTo (stream);
				}
			} catch (Exception e) {
				Console.Error.WriteLine ("Connection ended: {0}", e.Message);
			}
		}

		// The request line and headers, up to the empty line.
		static byte[] ReadHead (Stream stream)
		{
			MemoryStream head = new MemoryStream ();
			int b, matched = 0;
			while (matched < 4 && (b = stream.ReadByte ()) >= 0) {
				head.WriteByte ((byte) b);
				matched = b == "\r\n\r\n"[matched] ? matched + 1 : (b == '\r' ? 1 : 0);
			}
			return head.ToArray ();
		}

		// The certificate of the served host that a "CONNECT HOST:443" asks for, or null.
		static X509Certificate2 TunnelCertificate (string head)
		{
			Match connect = Regex.Match (head, @"^CONNECT ([^\s:]+):443 ");
			string folder = Environment.GetEnvironmentVariable ("WEBSERVICES_CERTS");
			if (!connect.Success || folder == null)
				return null;
			string host = connect.Groups[1].Value.ToLowerInvariant ();
			string file = Path.Combine (folder, host + ".p12");
			return routes.Any (r => r.Host == host) && File.Exists (file) ? new X509Certificate2 (file, "") : null;
		}

		static void Serve (HttpListenerContext context)
		{
			Reply reply;
			Request request = null;
			try {
				request = Read (context.Request);
				reply = Dispatch (request);
			} catch (Exception e) {
				Console.Error.WriteLine (e);
				reply = Reply.Error (500, e.Message);
			}
			if (request != null)
				Console.WriteLine ("{0} {1}{2} -> {3}", request.Method, request.Host, request.Path, reply.Status);
			try {
				HttpListenerResponse response = context.Response;
				response.StatusCode = reply.Status;
				response.ContentType = reply.ContentType;
				foreach (KeyValuePair<string, string> header in reply.Headers)
					response.Headers[header.Key] = header.Value;
				response.ContentLength64 = reply.Body.Length;
				if (request == null || request.Method != "HEAD")
					response.OutputStream.Write (reply.Body, 0, reply.Body.Length);
				response.Close ();
			} catch (Exception e) {
				// The client may have gone (the identification post aborts right after sending).
				Console.Error.WriteLine ("Reply not sent: {0}", e.Message);
			}
		}

		static Request Read (HttpListenerRequest http)
		{
			Request request = new Request ();
			request.Method = http.HttpMethod.ToUpperInvariant ();
			request.Host = (http.Headers["Host"] ?? "").ToLowerInvariant ();
			int colon = request.Host.LastIndexOf (':');
			if (colon > 0 && request.Host.IndexOf (']') < colon)
				request.Host = request.Host.Substring (0, colon);

			// Through a proxy the request line holds the whole address.
			string raw = http.RawUrl;
			Match absolute = Regex.Match (raw, "^[a-zA-Z]+://[^/]*");
			if (absolute.Success)
				raw = raw.Substring (absolute.Length);
			int question = raw.IndexOf ('?');
			string path = question < 0 ? raw : raw.Substring (0, question);
			// "versions//file.xml" (a base address ending in a slash) is "versions/file.xml".
			path = Regex.Replace (path, "/{2,}", "/");
			request.Path = Uri.UnescapeDataString (path.Length == 0 ? "/" : path);
			request.Query = Request.ParseForm (question < 0 ? "" : raw.Substring (question + 1));

			using (MemoryStream body = new MemoryStream ()) {
				if (http.HasEntityBody)
					http.InputStream.CopyTo (body);
				request.Body = body.ToArray ();
			}
			// A client that has gone (the identification post aborts right after sending) has no
			// address any more.
			try {
				request.ClientIp = http.RemoteEndPoint == null ? "" : http.RemoteEndPoint.Address.ToString ();
			} catch (System.Net.Sockets.SocketException) {
				request.ClientIp = "";
			}

			string auth = http.Headers["Authorization"];
			if (auth != null && auth.StartsWith ("Basic ", StringComparison.OrdinalIgnoreCase)) {
				try {
					string pair = Encoding.UTF8.GetString (Convert.FromBase64String (auth.Substring (6).Trim ()));
					int split = pair.IndexOf (':');
					if (split >= 0) {
						request.User = pair.Substring (0, split);
						request.Password = pair.Substring (split + 1);
					}
				} catch (FormatException) {
				}
			}
			return request;
		}

		static Reply Dispatch (Request request)
		{
			bool known_host = routes.Any (r => r.Host == request.Host);
			foreach (Route route in routes) {
				if (route.Host != null && known_host && route.Host != request.Host)
					continue;
				if (request.Path.StartsWith (route.Prefix, StringComparison.Ordinal))
					return route.Handler (request) ?? Reply.NotFound (request.Path);
			}
			return Reply.NotFound (request.Host + request.Path);
		}

		// The data file NAME of data/.
		public static XElement LoadData (string name)
		{
			return XElement.Load (Path.Combine (DataDir, name));
		}

		// The lowercase words of a text: runs of letters and digits.
		public static string[] Words (string text)
		{
			return Regex.Matches ((text ?? "").ToLowerInvariant (), @"[\p{L}\p{N}]+")
				.Cast<Match> ().Select (m => m.Value).ToArray ();
		}

		// True when every word of the query is one of the words of the texts (and the query has one).
		public static bool MatchesWords (string query, params string[] texts)
		{
			string[] wanted = Words (query);
			HashSet<string> have = new HashSet<string> (texts.SelectMany (Words));
			return wanted.Length > 0 && wanted.All (have.Contains);
		}

		public static string Attr (XElement element, string name)
		{
			XAttribute attribute = element.Attribute (name);
			return attribute == null ? "" : attribute.Value;
		}

		public static int IntAttr (XElement element, string name)
		{
			int value;
			int.TryParse (Attr (element, name), out value);
			return value;
		}

		// The edit distance between two texts.
		public static int Levenshtein (string a, string b)
		{
			int[] previous = Enumerable.Range (0, b.Length + 1).ToArray ();
			for (int i = 1; i <= a.Length; i++) {
				int[] current = new int[b.Length + 1];
				current[0] = i;
				for (int j = 1; j <= b.Length; j++)
					current[j] = Math.Min (Math.Min (current[j - 1] + 1, previous[j] + 1),
						previous[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
				previous = current;
			}
			return previous[b.Length];
		}
	}

	// What was posted: records by kind, kept in memory and in DATA_FOLDER/KIND.json.
	public static class Store
	{
		public static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
		static readonly Dictionary<string, List<Dictionary<string, object>>> records = new Dictionary<string, List<Dictionary<string, object>>> ();
		static string folder;
		public static readonly string[] Kinds = { "instances", "activities", "statistics", "identifications" };

		public static void Open (string data_folder)
		{
			foreach (string kind in Kinds)
				records[kind] = new List<Dictionary<string, object>> ();
			if (data_folder == null)
				return;
			folder = Path.GetFullPath (data_folder);
			Directory.CreateDirectory (folder);
			foreach (string kind in Kinds) {
				string file = Path.Combine (folder, kind + ".json");
				if (!File.Exists (file))
					continue;
				foreach (string line in File.ReadAllLines (file)) {
					if (line.Trim ().Length > 0)
						records[kind].Add ((Dictionary<string, object>) Serializer.DeserializeObject (line));
				}
			}
		}

		public static void Add (string kind, Dictionary<string, object> record)
		{
			lock (records) {
				records[kind].Add (record);
				if (folder != null)
					File.AppendAllText (Path.Combine (folder, kind + ".json"), Serializer.Serialize (record) + "\n");
			}
		}

		// A copy of the records of a kind, oldest first.
		public static List<Dictionary<string, object>> All (string kind)
		{
			lock (records)
				return new List<Dictionary<string, object>> (records[kind]);
		}

		// GET /_stored/KIND: the records of a kind as a JSON array; /_stored/ lists the kinds.
		public static Reply Read (Request request)
		{
			string kind = request.Path.Substring ("/_stored/".Length).Trim ('/');
			if (kind == "")
				return Reply.Json (Kinds);
			if (!records.ContainsKey (kind))
				return Reply.NotFound (kind);
			return Reply.Json (All (kind));
		}
	}
}
