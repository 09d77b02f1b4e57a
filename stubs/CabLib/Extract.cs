// Stand-in for the CabLib library (no registry serves it): the members that the Updater and
// 003's DownloadedFile call. The cabinet's header is read here; the extraction is handed on to
// Debian's cabextract.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace CabLib
{
	public class Extract
	{
		public struct kHeaderInfo
		{
			public ushort u16_Files;
			public ushort u16_Folders;
			public int s32_CabinetSize;
		}

		public struct kCabinetFileInfo
		{
			public string s_File;
			public string s_RelPath;
			public int s32_Size;
		}

		public delegate bool delBeforeCopyFile (kCabinetFileInfo k_Info);

		public event delBeforeCopyFile evBeforeCopyFile;

		public bool IsFileCabinet (string s_File, out kHeaderInfo k_Info)
		{
			k_Info = new kHeaderInfo ();
			using (BinaryReader reader = new BinaryReader (File.OpenRead (s_File))) {
				if (reader.BaseStream.Length < 36 || Encoding.ASCII.GetString (reader.ReadBytes (4)) != "MSCF")
					return false;
				reader.BaseStream.Position = 8;
				k_Info.s32_CabinetSize = reader.ReadInt32 ();
				reader.BaseStream.Position = 26;
				k_Info.u16_Folders = reader.ReadUInt16 ();
				k_Info.u16_Files = reader.ReadUInt16 ();
			}
			return true;
		}

		// The file entries (CFFILE) of the cabinet: name and size.
		static List<kCabinetFileInfo> ReadFiles (string s_File)
		{
			List<kCabinetFileInfo> files = new List<kCabinetFileInfo> ();
			using (BinaryReader reader = new BinaryReader (File.OpenRead (s_File))) {
				reader.BaseStream.Position = 16;
				uint files_offset = reader.ReadUInt32 ();
				reader.BaseStream.Position = 28;
				int count = reader.ReadUInt16 ();
				reader.BaseStream.Position = files_offset;
				for (int i = 0; i < count; i++) {
					int size = reader.ReadInt32 ();
					reader.ReadBytes (12);
					List<byte> name = new List<byte> ();
					for (byte b = reader.ReadByte (); b != 0; b = reader.ReadByte ())
						name.Add (b);
					kCabinetFileInfo info = new kCabinetFileInfo ();
					info.s_RelPath = Encoding.UTF8.GetString (name.ToArray ()).Replace ('\\', Path.DirectorySeparatorChar);
					info.s_File = Path.GetFileName (info.s_RelPath);
					info.s32_Size = size;
					files.Add (info);
				}
			}
			return files;
		}

		// Extracts every file that evBeforeCopyFile lets through into s_Folder, keeping its
		// relative path.
		public void ExtractFile (string s_File, string s_Folder)
		{
			kHeaderInfo header;
			if (!IsFileCabinet (s_File, out header))
				throw new Exception ("Not a cabinet file: " + s_File);

			string temp = Path.Combine (Path.GetTempPath (), "cablib-" + Guid.NewGuid ().ToString ("N"));
			Directory.CreateDirectory (temp);
			try {
				ProcessStartInfo start = new ProcessStartInfo ("cabextract", "-q -d \"" + temp + "\" \"" + Path.GetFullPath (s_File) + "\"");
				start.UseShellExecute = false;
				start.RedirectStandardOutput = true;
				start.RedirectStandardError = true;
				using (Process process = Process.Start (start)) {
					string error = process.StandardError.ReadToEnd ();
					process.StandardOutput.ReadToEnd ();
					process.WaitForExit ();
					if (process.ExitCode != 0)
						throw new Exception ("cabextract failed: " + error);
				}
				foreach (kCabinetFileInfo info in ReadFiles (s_File)) {
					if (evBeforeCopyFile != null && !evBeforeCopyFile (info))
						continue;
					string target = Path.Combine (s_Folder, info.s_RelPath);
					string target_dir = Path.GetDirectoryName (target);
					if (target_dir.Length > 0)
						Directory.CreateDirectory (target_dir);
					File.Copy (Path.Combine (temp, info.s_RelPath), target, true);
				}
			} finally {
				Directory.Delete (temp, true);
			}
		}
	}
}
