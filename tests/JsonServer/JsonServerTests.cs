using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Hyena.Json;
using Xunit;

namespace Brarodex.Tests
{
	// The JSON window-message bridge between two processes: this test process holds the
	// program's rpc window (ObvaTo.JsonServer, its messages taken on this thread's GLib main
	// context) and the front end stand-in, a process of its own, talks to it.
	public class JsonServerTests
	{
		class Received
		{
			public JsonObject Json;
			public uint Data;
			public IntPtr Sender;
		}

		static readonly string FrontEnd = Path.Combine (Run.Bin, "Brarodex", "brarodex_win32_release.exe");

		// The windows are shared by the processes of a folder; a folder of the test's own keeps
		// other programs' windows out. Set before this process's first window, then inherited.
		static void UseOwnWindowFolder ()
		{
			if (String.IsNullOrEmpty (Environment.GetEnvironmentVariable ("WIN32_STUB_DIR")))
				Environment.SetEnvironmentVariable ("WIN32_STUB_DIR", Run.TempDir ());
		}

		[Fact]
		public void FrontEndSynchronizesSendsARequestAndPrintsTheReply ()
		{
			UseOwnWindowFolder ();
			new ObvaTo.JsonServer ();
			List<Received> received = new List<Received> ();
			ObvaTo.JsonServer.MessageReceivedHandler handler = delegate (JsonObject json_obj, uint dwData, IntPtr hwnd) {
				lock (received)
					received.Add (new Received { Json = json_obj, Data = dwData, Sender = hwnd });
				if ((string) json_obj ["service_name"] == "Echo") {
					JsonObject reply = new JsonObject ();
					reply.Add ("service_name", "Echoed");
					reply.Add ("args", json_obj ["args"]);
					ObvaTo.JsonServer.PostStringMessage (reply.ToString (), 3, hwnd);
				}
			};
			ObvaTo.JsonServer.MessageReceived += handler;

			List<string> lines = new List<string> ();
			ProcessStartInfo start = new ProcessStartInfo ("mono", "\"" + FrontEnd + "\" --wait 0.5");
			start.UseShellExecute = false;
			start.RedirectStandardInput = true;
			start.RedirectStandardOutput = true;
			start.StandardOutputEncoding = new UTF8Encoding (false);
			try {
				using (Process front_end = Process.Start (start)) {
					front_end.OutputDataReceived += delegate (object sender, DataReceivedEventArgs e) {
						if (e.Data != null)
							lock (lines)
								lines.Add (e.Data);
					};
					front_end.BeginOutputReadLine ();
					byte [] request = Encoding.UTF8.GetBytes ("{\"service_name\":\"Echo\",\"args\":\"h\u00e9llo w\u00f6rld\"}\n");
					front_end.StandardInput.BaseStream.Write (request, 0, request.Length);
					front_end.StandardInput.Close ();

					// This thread runs the main loop that the rpc window's messages come on.
					DateTime give_up = DateTime.Now.AddSeconds (60);
					while (!front_end.HasExited && DateTime.Now < give_up) {
						while (GLib.MainContext.Pending ())
							GLib.MainContext.Iteration (false);
						Thread.Sleep (10);
					}
					if (!front_end.HasExited) {
						front_end.Kill ();
						throw new TimeoutException (FrontEnd);
					}
					front_end.WaitForExit ();
					Assert.Equal (0, front_end.ExitCode);
				}
			} finally {
				ObvaTo.JsonServer.MessageReceived -= handler;
			}

			Assert.Equal (2, received.Count);
			Assert.Equal ("Synchronize", (string) received [0].Json ["service_name"]);
			Assert.Equal ("Echo", (string) received [1].Json ["service_name"]);
			Assert.Equal ("h\u00e9llo w\u00f6rld", (string) received [1].Json ["args"]);
			Assert.Equal (0u, received [1].Data);
			Assert.NotEqual (IntPtr.Zero, received [0].Sender);
			Assert.Equal (received [0].Sender, received [1].Sender);
			Assert.Equal (new string [] { "{\"service_name\":\"Echoed\",\"args\":\"h\u00e9llo w\u00f6rld\"}" }, lines.ToArray ());
			// The front end's window went with its process, as the program's sync check sees it.
			Assert.Equal (0, ObvaTo.JsonServer.GetWindowLong (received [0].Sender, -6));
		}
	}
}
