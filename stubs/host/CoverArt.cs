// Stand-in for the host framework's cover art cache (Banshee.Base.CoverArtSpec, CoverArtUtilities):
// one JPEG file per artist and album in the user's cache folder, with sized copies in subfolders.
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

	public static class CoverArtUtilities
	{
		// The sizes that the program reads back with CoverArtSpec.GetPathForSize.
		private static readonly int [] sizes = { 512 };

		// Beside a cover saved at CoverArtSpec.GetPath, its copies scaled to fit each size.
		public static void CreateImageSizes (string path)
		{
			using (Gdk.Pixbuf cover = new Gdk.Pixbuf (path)) {
				foreach (int size in sizes) {
					double scale = Math.Min ((double) size / cover.Width, (double) size / cover.Height);
					string sized_path = Path.Combine (Path.Combine (Path.GetDirectoryName (path), size.ToString ()), Path.GetFileName (path));
					Directory.CreateDirectory (Path.GetDirectoryName (sized_path));
					using (Gdk.Pixbuf sized = cover.ScaleSimple (Math.Max (1, (int) (cover.Width * scale)), Math.Max (1, (int) (cover.Height * scale)), Gdk.InterpType.Bilinear))
						sized.Save (sized_path, "jpeg");
				}
			}
		}
	}
}
