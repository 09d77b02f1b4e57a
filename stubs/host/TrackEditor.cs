// Stand-in for the host framework's track editor widgets (Banshee.Gui.TrackEditor): the text entry
// of its fields, a plain GTK entry.
namespace Banshee.Gui.TrackEditor
{
	public class TextEntry : Gtk.Entry
	{
	}
}
