/*
 * Runs the built executables under mono with a time limit.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Brarodex.Tests
{
	// Starts one of the built programs under Mono and waits for it.
	public static class Run
	{
		/// <summary>
		/// The folder above the tests' base directory, where the built programs sit in their own
		/// subfolders.
		/// </summary>
		public static readonly string Bin = Path.GetFullPath (Path.Combine (AppDomain.CurrentDomain.BaseDirectory, ".."));

		public static int Program (string exe, string args, string working_dir = null)
		{
			ProcessStartInfo start = new ProcessStartInfo ("mono", "\"" + exe + "\" " + args);
			start.UseShellExecute = false;
			start.WorkingDirectory = working_dir ?? Path.GetDirectoryName (exe);
			using (Process process = Process.Start (start)) {
				// After 60 seconds the process is killed, and a TimeoutException names the
				// executable.
				if (!process.WaitForExit (60000)) {
					process.Kill ();
					throw new TimeoutException (exe);
				}
				return process.ExitCode;
			}
		}

		public static string TempDir ()
		{
			string dir = Path.Combine (Path.GetTempPath (), "brarodex-test-" + Guid.NewGuid ().ToString ("N"));
			Directory.CreateDirectory (dir);
			return dir;
		}
	}
}
