using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Brarodex.Tests.DVD
{
	// The web services stand-in (bin/webservices/WebServices.exe) on a free port, with a data
	// folder of its own for what is posted; the program reaches it through http_proxy.
	public class DvdWebServices : IDisposable
	{
		Process process;
		System.Text.StringBuilder output = new System.Text.StringBuilder ();

		public DvdWebServices ()
		{
			TcpListener probe = new TcpListener (IPAddress.Loopback, 0);
			probe.Start ();
			Port = ((IPEndPoint) probe.LocalEndpoint).Port;
			probe.Stop ();

			ProcessStartInfo start = new ProcessStartInfo ("mono", String.Format ("\"{0}\" {1} \"{2}\"",
				Path.Combine (Run.Bin, "webservices", "WebServices.exe"), Port, Run.TempDir ()));
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			process = Process.Start (start);
			ManualResetEvent listening = new ManualResetEvent (false);
			process.OutputDataReceived += (o, e) => {
				if (e.Data == null)
					return;
				lock (output)
					output.AppendLine (e.Data);
				if (e.Data.StartsWith ("Listening on"))
					listening.Set ();
			};
			process.BeginOutputReadLine ();
			if (!listening.WaitOne (30000))
				throw new TimeoutException ("The web services did not start");
		}

		public int Port { get; private set; }

		// What it printed: a line per request ("GET host/path -> status").
		public string Output {
			get { lock (output) return output.ToString (); }
		}

		public string Proxy {
			get { return "http://127.0.0.1:" + Port; }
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
