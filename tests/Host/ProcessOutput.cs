using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;

namespace Brarodex.Tests
{
	// A started process whose standard output and error are kept, line by line, to wait on; it is
	// killed when disposed.
	public abstract class ProcessOutput : IDisposable
	{
		protected Process process;
		List<string> lines = new List<string> ();

		protected void Read (Process started)
		{
			process = started;
			process.OutputDataReceived += OnLine;
			process.ErrorDataReceived += OnLine;
			process.BeginOutputReadLine ();
			process.BeginErrorReadLine ();
		}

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

		// The first output line from FROM on that matches, and its index, waiting for it up to the
		// timeout; with UNTIL_EXIT, no longer than the process runs.
		protected string FindLine (string pattern, int from, int seconds, bool until_exit, out int index)
		{
			DateTime until = DateTime.Now.AddSeconds (seconds);
			Regex regex = new Regex (pattern);
			lock (lines) {
				while (true) {
					index = lines.FindIndex (from, l => regex.IsMatch (l));
					if (index >= 0)
						return lines[index];
					TimeSpan left = until - DateTime.Now;
					if (left <= TimeSpan.Zero || (until_exit && process.HasExited))
						throw new TimeoutException ("No line matching " + pattern + " in:\n" + String.Join ("\n", lines));
					Monitor.Wait (lines, until_exit ? TimeSpan.FromMilliseconds (Math.Min (left.TotalMilliseconds, 500)) : left);
				}
			}
		}

		public void Dispose ()
		{
			if (process != null && !process.HasExited) {
				process.Kill ();
				process.WaitForExit (10000);
			}
		}
	}
}
