/*
 * Runs a private copy of the Updater to test its version, install and uninstall options. Each test
 * installs it into a fresh temporary folder, lays out the files it needs, and checks the exit code
 * and the files left behind.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Brarodex.Tests
{
	public class UpdaterTests
	{
		// A copy of the Updater with its config and native stand-in in a folder of its own.
		static string Install ()
		{
			string dir = Run.TempDir ();
			foreach (string file in new string[] { "Updater.exe", "Updater.exe.config", "libwin32.so" })
				File.Copy (Path.Combine (Run.Bin, "Updater", file), Path.Combine (dir, file));
			return dir;
		}

		// The Updater is started from another folder: its own folder is the base of all paths.
		static int Updater (string dir, string args)
		{
			return Run.Program (Path.Combine (dir, "Updater.exe"), args, Path.GetTempPath ());
		}

		[Fact]
		public void VersionOptionWritesTheFourVersionFiles ()
		{
			string dir = Install ();
			Directory.CreateDirectory (Path.Combine (dir, "share"));

			Assert.Equal (0, Updater (dir, "-v 2.1.7"));

			foreach (string name in new string[] { "brarodexcore.version", "brarodexcore_patch.version", "immersed.version", "immersed_patch.version" })
				Assert.Equal ("2.1.7", File.ReadAllText (Path.Combine (dir, "share", name)));
		}

		[Fact]
		public void InstallExtractsTheCabinetAndUninstallRemovesIt ()
		{
			string dir = Install ();
			string source = Run.TempDir ();
			Directory.CreateDirectory (Path.Combine (source, "plugins", "video"));
			File.WriteAllText (Path.Combine (source, "readme.txt"), "top");
			File.WriteAllText (Path.Combine (source, "plugins", "video", "id.dll"), "deep");
			// gcab packs the two files, one of them in nested folders, into patch.cab in the
			// Updater's folder.
			ProcessStartInfo gcab = new ProcessStartInfo ("gcab", "-c \"" + Path.Combine (dir, "patch.cab") + "\" readme.txt plugins/video/id.dll");
			gcab.WorkingDirectory = source;
			gcab.UseShellExecute = false;
			using (Process process = Process.Start (gcab))
				process.WaitForExit ();
			File.WriteAllText (Path.Combine (dir, "kept.txt"), "not in the cabinet");

			Assert.Equal (0, Updater (dir, "-i patch.cab"));

			Assert.Equal ("deep", File.ReadAllText (Path.Combine (dir, "plugins", "video", "id.dll")));
			string[] listed = File.ReadAllLines (Path.Combine (dir, "uninstall.config"));
			// uninstall.config lists the extracted files in cabinet order, with the platform's
			// path separators.
			Assert.Equal (new string[] { "readme.txt", Path.Combine ("plugins", "video", "id.dll") }, listed);

			Assert.Equal (0, Updater (dir, "-u"));

			Assert.False (File.Exists (Path.Combine (dir, "readme.txt")));
			// The plugins folder, emptied by the uninstall, goes as well, while a file that is not
			// in the list stays.
			Assert.False (Directory.Exists (Path.Combine (dir, "plugins")));
			Assert.False (File.Exists (Path.Combine (dir, "uninstall.config")));
			Assert.True (File.Exists (Path.Combine (dir, "kept.txt")));
		}

		[Fact]
		public void UninstallGoesOnPastAFileItIsDeniedAccessTo ()
		{
			string dir = Install ();
			Directory.CreateDirectory (Path.Combine (dir, "locked.dll")); // a folder: deleting it as a file is denied
			File.WriteAllText (Path.Combine (dir, "readme.txt"), "top");
			File.WriteAllLines (Path.Combine (dir, "uninstall.config"), new string[] { "locked.dll", "readme.txt" });

			// Even though locked.dll cannot be deleted, the exit code is 0 and the rest of the
			// list is handled.
			Assert.Equal (0, Updater (dir, "-u"));

			Assert.False (File.Exists (Path.Combine (dir, "readme.txt")));
			Assert.False (File.Exists (Path.Combine (dir, "uninstall.config")));
		}

		[Fact]
		public void UninstallWithoutTheListFails ()
		{
			// With no uninstall.config present, -u must end with a nonzero exit code.
			Assert.NotEqual (0, Updater (Install (), "-u"));
		}
	}
}
