using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace Brarodex.Tests
{
	// Brarodex.exe started under Mono as a user starts it, with a home, config, cache and window
	// folder of its own; its output is kept, line by line, for the test to wait on.
	public class ProgramRun : ProcessOutput
	{
		public static readonly string Exe = Path.Combine (Run.Bin, "Brarodex", "Brarodex.exe");
		// The copy of Mono's launcher beside the program, as the README starts it.
		public static readonly string Driver = Path.Combine (Run.Bin, "Brarodex", "DriveMainWindow.exe");
		public static readonly string Launcher = Path.Combine (Run.Bin, "Brarodex", "mono");

		[DllImport ("user32.dll", CharSet = CharSet.Ansi)]
		static extern IntPtr FindWindowExA (IntPtr parent, IntPtr child_after, string class_name, string window_name);

		[DllImport ("user32.dll")]
		static extern bool PostMessageA (IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

		public ProgramRun (string home = null)
		{
			Home = home ?? Run.TempDir ();
			Environment = new Dictionary<string, string> {
				{ "HOME", Home },
				{ "XDG_CONFIG_HOME", Path.Combine (Home, "config") },
				{ "XDG_CACHE_HOME", Path.Combine (Home, "cache") },
				{ "XDG_DATA_HOME", Path.Combine (Home, "data") },
				{ "WIN32_STUB_DIR", Path.Combine (Home, "windows") }
			};
			Directory.CreateDirectory (Environment["WIN32_STUB_DIR"]);
		}

		public string Home { get; private set; }
		public Dictionary<string, string> Environment { get; private set; }

		// The process of the program started last, to find its windows by.
		public int Pid {
			get { return process.Id; }
		}

		public string DatabaseFile {
			get { return Path.Combine (Home, "config", "brarodex", "brarodex.db"); }
		}

		string ConfigFile {
			get { return Path.Combine (Home, "config", "brarodex", "config.xml"); }
		}

		// A setting of the program's configuration file ("namespace/key"), written while it doesn't run.
		public void SetConfig (string key, string value)
		{
			Directory.CreateDirectory (Path.GetDirectoryName (ConfigFile));
			XElement config = File.Exists (ConfigFile) ? XElement.Load (ConfigFile) : new XElement ("configuration");
			XElement entry = config.Elements ("entry").FirstOrDefault (e => (string) e.Attribute ("key") == key);
			if (entry == null)
				config.Add (entry = new XElement ("entry", new XAttribute ("key", key)));
			entry.Value = value;
			config.Save (ConfigFile);
		}

		public string GetConfig (string key)
		{
			XElement entry = XElement.Load (ConfigFile).Elements ("entry").FirstOrDefault (e => (string) e.Attribute ("key") == key);
			return entry == null ? null : entry.Value;
		}

		// Started through the launcher beside the program (as the README starts it), the program
		// finds the front end beside itself and starts it; with plain mono it doesn't.
		public bool UseLauncher { get; set; }

		public ProgramRun Start (params string [] args)
		{
			return StartProgram (Exe, args);
		}

		public ProgramRun StartProgram (string exe, params string [] args)
		{
			ProcessStartInfo start = new ProcessStartInfo (UseLauncher ? Launcher : "mono", "\"" + exe + "\" " + String.Join (" ", Array.ConvertAll (args, a => "\"" + a + "\"")));
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			start.RedirectStandardError = true;
			start.RedirectStandardInput = true;
			start.EnvironmentVariables.Remove ("http_proxy");
			start.WorkingDirectory = Home;
			foreach (KeyValuePair<string, string> pair in Environment)
				start.EnvironmentVariables[pair.Key] = pair.Value;
			Read (Process.Start (start));
			return this;
		}

		// The front end stand-in beside the program, sending what the test writes to it.
		public ProgramRun StartFrontEnd ()
		{
			return StartProgram (Path.Combine (Run.Bin, "Brarodex", "brarodex_win32_release.exe"), "--wait", "5");
		}

		public void Send (string line)
		{
			process.StandardInput.WriteLine (line);
			process.StandardInput.Flush ();
		}

		int cursor;

		// The next output line that matches, after the last one found, waiting for it up to the
		// timeout.
		public string WaitFor (string pattern, int seconds = 30)
		{
			int found;
			string line = FindLine (pattern, cursor, seconds, false, out found);
			cursor = found + 1;
			return line;
		}

		// The test driver's answer to COMMAND once it matches, asking again while it doesn't.
		public string Ask (string command, string pattern)
		{
			string answer = null;
			for (DateTime until = DateTime.Now.AddSeconds (30); DateTime.Now < until; Thread.Sleep (200)) {
				Send (command);
				answer = WaitFor ("driver: " + command + ": ");
				if (Regex.IsMatch (answer, pattern))
					return answer;
			}
			throw new TimeoutException (command + " never matched " + pattern + ":\n" + Output);
		}

		// Runs a native window call in this program's window folder.
		T InWindowFolder<T> (Func<T> call)
		{
			string old = System.Environment.GetEnvironmentVariable ("WIN32_STUB_DIR");
			System.Environment.SetEnvironmentVariable ("WIN32_STUB_DIR", Environment["WIN32_STUB_DIR"]);
			try {
				return call ();
			} finally {
				System.Environment.SetEnvironmentVariable ("WIN32_STUB_DIR", old);
			}
		}

		// A window of the running program, found by class and title through the window stand-in.
		public IntPtr FindWindow (string class_name, string title, int seconds = 30)
		{
			for (DateTime until = DateTime.Now.AddSeconds (seconds); DateTime.Now < until; Thread.Sleep (200)) {
				IntPtr found = InWindowFolder (() => FindWindowExA (IntPtr.Zero, IntPtr.Zero, class_name, title));
				if (found != IntPtr.Zero)
					return found;
			}
			return IntPtr.Zero;
		}

		public void PostMessage (IntPtr hwnd, uint msg)
		{
			InWindowFolder (() => PostMessageA (hwnd, msg, IntPtr.Zero, IntPtr.Zero));
		}

		// The exit code, once the program ends by itself within the timeout.
		public int WaitForExit (int seconds = 30)
		{
			if (!process.WaitForExit (seconds * 1000))
				throw new TimeoutException ("The program did not end:\n" + Output);
			process.WaitForExit ();
			return process.ExitCode;
		}
	}
}
