/*
 * Shows a modal error dialog over the main window with a Close button, blocks until it is
 * dismissed, then destroys it.
 */
using Gtk;
using Hyena.Widgets;
using Banshee.ServiceStack;
using Banshee.Gui;

namespace Banshee.DVD
{
	public class ErrorDialog
	{
		public static void Show(string short_error, string long_error)
		{
			HigMessageDialog dialog = new HigMessageDialog(
					 ServiceManager.Get<GtkElementsService>().PrimaryWindow,
					 DialogFlags.Modal,
					 MessageType.Error,
					 ButtonsType.Close,
					 short_error,
					 long_error);
			dialog.DefaultResponse = Gtk.ResponseType.Close;
			dialog.Run();
			dialog.Destroy();
		}
	}
}
