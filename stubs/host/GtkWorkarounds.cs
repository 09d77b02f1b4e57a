// Stand-in for the Hyena.Gui.GtkWorkarounds member that the project calls and Debian's Hyena 0.5
// lacks (SavePixbufToFile). Being in the program's own source, this class takes the place of
// Hyena.Gui's in the project's code (warning CS0436); the project calls no other member of it.
namespace Hyena.Gui
{
	public static class GtkWorkarounds
	{
		// Saves the image in a format of GdkPixbuf ("jpeg", "png"), making its folder first.
		public static void SavePixbufToFile (Gdk.Pixbuf pixbuf, string filename, string type)
		{
			System.IO.Directory.CreateDirectory (System.IO.Path.GetDirectoryName (filename));
			pixbuf.Save (filename, type);
		}
	}
}
