// Stand-in for the host framework's cover helpers (Banshee.Base.CoverArtUtilities, and
// GtkWorkarounds.SavePixbufToFile, which Hyena.Gui 0.5 lacks): a cover is saved as a file in the
// cover art cache, and sized copies of it go beside it (CoverArtSpec.GetPathForSize).
using System;
using System.IO;

namespace Banshee.Base
{
	public static class CoverArtUtilities
	{
		// The sizes the program reads covers at.
		private static readonly int [] sizes = { 512 };

		// Copies of the cover at PATH, scaled to fit each size, in the size folders beside it.
		public static void CreateImageSizes (string path)
		{
			string aaid = Path.GetFileNameWithoutExtension (path);
			using (Gdk.Pixbuf original = new Gdk.Pixbuf (path)) {
				foreach (int size in sizes) {
					double scale = Math.Min (1.0, Math.Min ((double) size / original.Width, (double) size / original.Height));
					using (Gdk.Pixbuf scaled = original.ScaleSimple (Math.Max (1, (int) (original.Width * scale)),
							Math.Max (1, (int) (original.Height * scale)), Gdk.InterpType.Bilinear)) {
						Hyena.Gui.GtkWorkarounds.SavePixbufToFile (scaled, CoverArtSpec.GetPathForSize (aaid, size), "jpeg");
					}
				}
			}
		}
	}
}

namespace Hyena.Gui
{
	public static class GtkWorkarounds
	{
		// Saves the image as TYPE ("jpeg", "png"), making its folder first.
		public static void SavePixbufToFile (Gdk.Pixbuf pixbuf, string path, string type)
		{
			Directory.CreateDirectory (Path.GetDirectoryName (path));
			pixbuf.Save (path, type);
		}
	}
}
