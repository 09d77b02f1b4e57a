using System;
using System.Diagnostics;
using System.Threading;

namespace Brarodex.Tests
{
	// A user at the X display, through xdotool: finds a program's window by its title, gives it
	// the focus (there is no window manager under Xvfb) and types into it.
	public static class Desktop
	{
		static string Xdotool (string args)
		{
			ProcessStartInfo start = new ProcessStartInfo ("xdotool", args);
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			start.RedirectStandardError = true;
			using (Process process = Process.Start (start)) {
				string output = process.StandardOutput.ReadToEnd ();
				if (!process.WaitForExit (10000)) {
					process.Kill ();
					throw new TimeoutException ("xdotool " + args);
				}
				return output.Trim ();
			}
		}

		// The shown window of the process with that title, or null.
		public static string FindWindow (int pid, string title)
		{
			string found = Xdotool (String.Format ("search --all --onlyvisible --pid {0} --name \"^{1}$\"", pid, title));
			return found.Length == 0 ? null : found.Split ('\n')[0];
		}

		public static string WaitForWindow (int pid, string title, int seconds = 40)
		{
			for (DateTime until = DateTime.Now.AddSeconds (seconds); DateTime.Now < until; Thread.Sleep (300)) {
				string window = FindWindow (pid, title);
				if (window != null)
					return window;
			}
			throw new TimeoutException ("No window " + title);
		}

		// Focuses the window, then presses the keys (xdotool key names) in turn.
		public static void Keys (string window, params string [] keys)
		{
			Xdotool ("windowfocus --sync " + window);
			Xdotool ("key --delay 100 " + String.Join (" ", keys));
		}

		public static void Type (string window, string text)
		{
			Xdotool ("windowfocus --sync " + window);
			Xdotool ("type --delay 100 \"" + text + "\"");
		}
	}
}
