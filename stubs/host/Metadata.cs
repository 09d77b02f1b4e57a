// Stand-in for the host framework's metadata jobs (Banshee.Metadata) and file helpers
// (Banshee.IO): a job that fetches over HTTP and saves a file atomically.
using System;
using System.IO;
using System.Net;

using Hyena;

namespace Banshee.Metadata
{
	public abstract class MetadataServiceJob
	{
		public virtual void Run ()
		{
		}

		protected HttpWebResponse GetHttpStream (Uri uri)
		{
			HttpWebRequest request = (HttpWebRequest) WebRequest.Create (uri);
			request.UserAgent = "Brarodex";
			request.Timeout = 20000;
			HttpWebResponse response = (HttpWebResponse) request.GetResponse ();
			if (response.StatusCode != HttpStatusCode.OK) {
				response.Close ();
				return null;
			}
			return response;
		}

		// Writes the data to a temporary file beside the target, then moves it in place.
		protected void SaveAtomically (string path, Stream data)
		{
			string dir = Path.GetDirectoryName (path);
			if (dir.Length > 0)
				System.IO.Directory.CreateDirectory (dir);
			string temp = path + ".part";
			using (FileStream output = System.IO.File.Create (temp))
				data.CopyTo (output);
			if (System.IO.File.Exists (path))
				System.IO.File.Delete (path);
			System.IO.File.Move (temp, path);
		}
	}
}

namespace Banshee.IO
{
	public static class File
	{
		public static bool Exists (SafeUri uri)
		{
			return System.IO.File.Exists (uri.LocalPath);
		}

		public static long GetSize (SafeUri uri)
		{
			return new FileInfo (uri.LocalPath).Length;
		}

		// Renames the file, replacing a file of the new name.
		public static void Move (SafeUri from, SafeUri to)
		{
			if (System.IO.File.Exists (to.LocalPath))
				System.IO.File.Delete (to.LocalPath);
			System.IO.File.Move (from.LocalPath, to.LocalPath);
		}

		public static void Delete (SafeUri uri)
		{
			System.IO.File.Delete (uri.LocalPath);
		}

		public static Stream OpenWrite (SafeUri uri, bool overwrite)
		{
			return overwrite ? System.IO.File.Create (uri.LocalPath) : System.IO.File.Open (uri.LocalPath, FileMode.CreateNew);
		}
	}

	public static class Directory
	{
		public static bool Exists (string path)
		{
			return System.IO.Directory.Exists (path);
		}

		public static void Create (string path)
		{
			System.IO.Directory.CreateDirectory (path);
		}
	}
}
