using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Hyena.Json;

namespace Brarodex.Tests
{
	// The web services stand-in (bin/webservices/WebServices.exe) started on a free port, its
	// output kept line by line ("GET host/path -> status" for each request). A program run reaches
	// it through http_proxy for plain http:// addresses (https:// ones too, once Certify made their
	// certificate) and, with Serve, through the account and statistics addresses of its configuration.
	public class WebServicesRun : ProcessOutput
	{
		public static readonly string Exe = Path.Combine (Run.Bin, "webservices", "WebServices.exe");

		public int Port { get; private set; }

		public string Url {
			get { return "http://127.0.0.1:" + Port + "/"; }
		}

		string certificates;

		// Makes, as the README does, a self-signed certificate for HOST (its own authority) in the
		// run's home, trusted by the run's Mono store, so that Start serves https://HOST too.
		public WebServicesRun Certify (ProgramRun run, string host)
		{
			certificates = Path.Combine (run.Home, "certificates");
			Directory.CreateDirectory (certificates);
			ProcessStartInfo start = new ProcessStartInfo ("sh", "-ec \"openssl req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem"
				+ " -days 1 -subj /CN=" + host + " -addext subjectAltName=DNS:" + host + "; openssl pkcs12 -export -in cert.pem -inkey key.pem"
				+ " -out " + host + ".p12 -passout pass: -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1; cert-sync --user cert.pem\"");
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			start.WorkingDirectory = certificates;
			foreach (KeyValuePair<string, string> pair in run.Environment)
				start.EnvironmentVariables[pair.Key] = pair.Value;
			using (Process process = Process.Start (start)) {
				process.StandardOutput.ReadToEnd ();
				process.WaitForExit ();
				if (process.ExitCode != 0)
					throw new Exception ("No certificate for " + host);
			}
			return this;
		}

		// Starts it; with a data folder, what is posted is kept there too.
		public WebServicesRun Start (string data_folder = null)
		{
			TcpListener probe = new TcpListener (IPAddress.Loopback, 0);
			probe.Start ();
			Port = ((IPEndPoint) probe.LocalEndpoint).Port;
			probe.Stop ();

			ProcessStartInfo start = new ProcessStartInfo ("mono", "\"" + Exe + "\" " + Port + (data_folder == null ? "" : " \"" + data_folder + "\""));
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			start.RedirectStandardError = true;
			if (certificates != null)
				start.EnvironmentVariables["WEBSERVICES_CERTS"] = certificates;
			Read (Process.Start (start));
			try {
				WaitFor ("^Listening on " + Port);
			} catch {
				Dispose ();
				throw;
			}
			return this;
		}

		// The program reaches plain http:// addresses through it.
		public void ProxyFor (ProgramRun run)
		{
			run.Environment["http_proxy"] = "http://127.0.0.1:" + Port;
			run.Environment["no_proxy"] = "127.0.0.1,localhost";
		}

		// Also the account's instance, activity and statistics addresses.
		public ProgramRun Serve (ProgramRun run)
		{
			ProxyFor (run);
			foreach (string what in new [] { "instance", "activity", "statistics" })
				run.SetConfig ("libraries.brarodex_account/" + what, Url + "account/1.0/" + what);
			return run;
		}

		// GET /_stored/KIND: what was posted of that kind (instances, activities, statistics,
		// identifications).
		public JsonArray Stored (string kind)
		{
			return (JsonArray) new Deserializer (StoredText (kind)).Deserialize ();
		}

		string StoredText (string kind)
		{
			HttpWebRequest request = (HttpWebRequest) WebRequest.Create (Url + "_stored/" + kind);
			request.Proxy = null;
			using (WebResponse response = request.GetResponse ())
				return new StreamReader (response.GetResponseStream ()).ReadToEnd ();
		}

		// What was posted of that kind, once it holds the text, waiting for it up to the timeout
		// (a program posts from its own threads).
		public string WaitForStored (string kind, string text, int seconds = 10)
		{
			DateTime until = DateTime.Now.AddSeconds (seconds);
			string stored;
			while (!(stored = StoredText (kind)).Contains (text)) {
				if (DateTime.Now > until)
					throw new TimeoutException ("No " + text + " in the stored " + kind + ": " + stored);
				Thread.Sleep (100);
			}
			return stored;
		}

		// The first output line that matches, waiting for it up to the timeout.
		public string WaitFor (string pattern, int seconds = 30)
		{
			int found;
			return FindLine (pattern, 0, seconds, true, out found);
		}
	}
}
