/*
 * Depending on its flags, this updater extracts a cabinet archive into the executable's own folder
 * and logs every extracted relative path to uninstall.config, writes a version string into four
 * files under share, or deletes each logged file and then the folders left empty. Flags run left
 * to right, so "-u -i x" removes the old set before installing. Install writes the log, and
 * uninstall reads it back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

namespace Installer
{
	class Updater
	{
		const int WHITE = 15;
		const int RED = 12;

		[DllImport("kernel32")]
		static extern bool SetConsoleTextAttribute(IntPtr h_ConsoleOutput, short u16_Attributes);

		[DllImport("kernel32")]
		static extern IntPtr GetStdHandle(int u32_Device);

		[DllImport("Kernel32.dll", EntryPoint = "GetModuleFileNameA", CharSet = CharSet.Ansi)]
		static extern uint GetModuleFileName(IntPtr hModule, StringBuilder lpFilename, uint nSize);

		/// <summary>
		/// Open only while InstallCabFile runs, because the extraction callback writes to it.
		/// </summary>
		static StreamWriter extracted_files;

		[STAThread]
		static void Main(string[] args)
		{
			if (args.Length < 1)
				return; //cant do anything in this case

			// Paths resolve against the running module's folder, not the current directory.
			StringBuilder build = new StringBuilder(500);
			GetModuleFileName(IntPtr.Zero, build, 500);
			string working_dir = Path.GetDirectoryName(build.ToString());

			for (int i=0; i<args.Length; i++) {
				if (args[i] == "-u")
					Uninstall(working_dir);
				else if (args[i] == "-i") {
					if (i+1 < args.Length)
						InstallCabFile(args[i+1], working_dir);
				}
				else if (args[i] == "-v") {
					if (i+1 < args.Length)
						CreateVersionFiles(args[i+1], working_dir);
				}
			}
		}

		/// <summary>
		/// Longer paths sort first, so "a\b" (3 chars) comes before "a" (1 char) and child folders
		/// are removed before their parents. Ordinal comparison keeps distinct paths of equal
		/// length as separate keys.
		/// </summary>
		public class DescendingComparer : IComparer<string> {
			public int Compare(string x, string y) {
				int result = y.Length - x.Length;
				if (result != 0)
					return result;
				return string.CompareOrdinal(x, y);
			}
		}

		static void InstallCabFile(string filename, string directory)
		{
			string cabfile = Path.Combine(directory, filename);

			extracted_files = new StreamWriter(Path.Combine(directory, "uninstall.config"));
			CabLib.Extract extract = new CabLib.Extract();
			// Each file's relative path is logged before it is copied.
			extract.evBeforeCopyFile += new CabLib.Extract.delBeforeCopyFile(OnBeforeCopyFile);
			extract.ExtractFile(cabfile, directory);
			extracted_files.Close();
		}

		static bool OnBeforeCopyFile(CabLib.Extract.kCabinetFileInfo info)
		{
			extracted_files.WriteLine(info.s_RelPath);
			return true;
		}

		static void CreateVersionFiles(string version, string directory)
		{
			// A failure on one file is swallowed, so the remaining files are still written.
			directory = Path.Combine(directory, "share");

			string[] files = { "brarodexcore_patch.version", "brarodexcore.version", "immersed_patch.version", "immersed.version"};
			foreach (string filename in files) {
				try {
					StreamWriter sw = new StreamWriter(Path.Combine(directory, filename));
					if (sw != null) {
						sw.Write(version);
						sw.Close();
					}
				}
				catch (Exception) {
				}
			}
		}

		static void Uninstall(string directory)
		{
			SortedDictionary<string, bool> folders = new SortedDictionary<string, bool>(new DescendingComparer());
			StreamReader s = new StreamReader(Path.Combine(directory, "uninstall.config"));
			while (!s.EndOfStream) {
				string filename = s.ReadLine();
				TryToDelete(Path.Combine(directory, filename));
				// This walks up the parents, so "a\b\c.dll" adds "a\b" and then "a".
				// GetDirectoryName("a") returns "", which ends the loop.
				string f = Path.GetDirectoryName(filename);
				while (f.Length > 0) {
					if (!folders.ContainsKey(f))
						folders.Add(f, true);
					f = Path.GetDirectoryName(f);
				}
			}

			// Non-recursive Directory.Delete fails on folders that still hold files, so those
			// folders are kept.
			foreach (KeyValuePair<string, bool> entry in folders) {
				TryToDeleteDir(Path.Combine(directory, entry.Key));
			}
			
			// The reader is closed before its own file is deleted.
			s.Close();
			TryToDelete(Path.Combine(directory, "uninstall.config"));
		}

		static bool TryToDelete(string f)
		{
			try  {
				File.Delete(f);
				return true;
			}catch(IOException){
				return false;
			}catch(UnauthorizedAccessException){
				return false;
			}
		}
		
		static bool TryToDeleteDir(string f)
		{
			try  {
				Directory.Delete(f);
				return true;
			}catch(IOException){
				return false;
			}catch(UnauthorizedAccessException){
				return false;
			}
		}
	}
}
