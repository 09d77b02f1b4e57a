// Stand-in for the host framework's GUI services (Banshee.Gui): the primary window's holder and
// the icon loader, written from the project's callers.
using System;
using System.IO;

using Banshee.ServiceStack;

namespace Banshee.Gui
{
	public class GtkElementsService : IService
	{
		public Gtk.Window PrimaryWindow { get; set; }

		string IService.ServiceName {
			get { return "GtkElementsService"; }
		}
	}

	public static class IconThemeUtils
	{
		// The theme's icon, else the program's own icons/NAME.png, else an empty image.
		public static Gdk.Pixbuf LoadIcon (string name, int size)
		{
			try {
				if (Gtk.IconTheme.Default.HasIcon (name))
					return Gtk.IconTheme.Default.LoadIcon (name, size, 0);
			} catch (Exception) {
			}
			string file = Path.Combine (Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "icons"), name + ".png");
			if (File.Exists (file))
				return new Gdk.Pixbuf (file, size, size);
			Gdk.Pixbuf blank = new Gdk.Pixbuf (Gdk.Colorspace.Rgb, true, 8, size, size);
			blank.Fill (0);
			return blank;
		}

		public static Gdk.Pixbuf LoadIcon (int size, params string [] names)
		{
			return LoadIcon (names.Length > 0 ? names[0] : "", size);
		}
	}
}
