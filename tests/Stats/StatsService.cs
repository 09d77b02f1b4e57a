using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Hyena.Json;

namespace Brarodex.Tests
{
	// The web services stand-in (bin/webservices/WebServices.exe) on a free port with a data folder
	// of its own; its output (one line a request) is kept. A program run is pointed at it by the
	// statistics addresses in its configuration and, for plain http:// addresses (the radio
	// directory), by http_proxy.
	public class StatsService : IDisposable
	{
		Process process;
		List<string> lines = new List<string> ();

		public StatsService ()
		{
			TcpListener probe = new TcpListener (IPAddress.Loopback, 0);
			probe.Start ();
			Port = ((IPEndPoint) probe.LocalEndpoint).Port;
			probe.Stop ();

			ProcessStartInfo start = new ProcessStartInfo ("mono", String.Format ("\"{0}\" {1} \"{2}\"",
				Path.Combine (Run.Bin, "webservices", "WebServices.exe"), Port, Run.TempDir ()));
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			start.RedirectStandardError = true;
			process = Process.Start (start);
			process.OutputDataReceived += OnLine;
			process.ErrorDataReceived += OnLine;
			process.BeginOutputReadLine ();
			process.BeginErrorReadLine ();
			lock (lines) {
				DateTime until = DateTime.Now.AddSeconds (30);
				while (!lines.Any (l => l.StartsWith ("Listening on")) && DateTime.Now < until)
					Monitor.Wait (lines, 1000);
			}
		}

		public int Port { get; private set; }

		void OnLine (object o, DataReceivedEventArgs args)
		{
			if (args.Data == null)
				return;
			lock (lines) {
				lines.Add (args.Data);
				Monitor.PulseAll (lines);
			}
		}

		public string Output {
			get { lock (lines) { return String.Join ("\n", lines); } }
		}

		// What was posted to it, as GET /_stored/KIND answers (instances, activities, statistics).
		public JsonArray Stored (string kind)
		{
			using (WebClient client = new WebClient ()) {
				client.Proxy = null;
				return (JsonArray) new Deserializer (client.DownloadString ("http://127.0.0.1:" + Port + "/_stored/" + kind)).Deserialize ();
			}
		}

		public ProgramRun Serve (ProgramRun run)
		{
			foreach (string what in new[] { "instance", "activity", "statistics" })
				SetConfig (run, "libraries.brarodex_account/" + what, "http://127.0.0.1:" + Port + "/account/1.0/" + what);
			run.Environment["http_proxy"] = "http://127.0.0.1:" + Port;
			run.Environment["no_proxy"] = "127.0.0.1,localhost";
			return run;
		}

		static string ConfigFile (ProgramRun run)
		{
			return Path.Combine (run.Home, "config", "brarodex", "config.xml");
		}

		public static void SetConfig (ProgramRun run, string key, string value)
		{
			string file = ConfigFile (run);
			Directory.CreateDirectory (Path.GetDirectoryName (file));
			XElement config = File.Exists (file) ? XElement.Load (file) : new XElement ("configuration");
			XElement entry = config.Elements ("entry").FirstOrDefault (e => (string) e.Attribute ("key") == key);
			if (entry == null)
				config.Add (entry = new XElement ("entry", new XAttribute ("key", key)));
			entry.Value = value;
			config.Save (file);
		}

		public static string GetConfig (ProgramRun run, string key)
		{
			XElement entry = XElement.Load (ConfigFile (run)).Elements ("entry").FirstOrDefault (e => (string) e.Attribute ("key") == key);
			return entry == null ? null : entry.Value;
		}

		public void Dispose ()
		{
			if (!process.HasExited) {
				process.Kill ();
				process.WaitForExit (10000);
			}
		}
	}
}
