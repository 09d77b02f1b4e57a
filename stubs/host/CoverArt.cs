// Stand-in for the host framework's cover art cache (Banshee.Base.CoverArtSpec): one JPEG file per
// artist and album in the user's cache folder, with sized copies in subfolders.
using System;
using System.IO;
using System.Text.RegularExpressions;

using Hyena;

namespace Banshee.Base
{
	public static class CoverArtSpec
	{
		public static string RootPath {
			get { return Path.Combine (Paths.ApplicationCache, "album-art"); }
		}

		// "artist-album" in lower case with everything but letters and digits dropped; null when
		// both are empty.
		public static string CreateArtistAlbumId (string artist, string album)
		{
			if (String.IsNullOrEmpty (artist) && String.IsNullOrEmpty (album))
				return null;
			return String.Format ("{0}-{1}", Escape (artist), Escape (album));
		}

		private static string Escape (string part)
		{
			return part == null ? "" : Regex.Replace (part.ToLower (), @"[^\p{L}\p{N}]", "");
		}

		public static string GetPath (string aaid)
		{
			return GetPathForSize (aaid, 0);
		}

		public static string GetPathForSize (string aaid, int size)
		{
			string dir = size == 0 ? RootPath : Path.Combine (RootPath, size.ToString ());
			return Path.Combine (dir, aaid + ".jpg");
		}

		public static bool CoverExistsForSize (string aaid, int size)
		{
			return aaid != null && File.Exists (GetPathForSize (aaid, size));
		}

		public static bool DeleteAllCovers (string aaid)
		{
			if (aaid == null || !Directory.Exists (RootPath))
				return false;
			bool deleted = false;
			foreach (string file in Directory.GetFiles (RootPath, aaid + ".jpg", SearchOption.AllDirectories)) {
				File.Delete (file);
				deleted = true;
			}
			return deleted;
		}
	}
}
