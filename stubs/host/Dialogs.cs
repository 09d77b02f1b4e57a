// Stand-in for the host framework's dialog base (Banshee.Gui.Dialogs.BansheeDialog): a plain GTK#
// dialog over the primary window.
using Gtk;

using Banshee.ServiceStack;

namespace Banshee.Gui.Dialogs
{
	public class BansheeDialog : Dialog
	{
		public BansheeDialog () : this (null)
		{
		}

		public BansheeDialog (string title) : base ()
		{
			Title = title ?? "";
			BorderWidth = 5;
			GtkElementsService elements = ServiceManager.Get<GtkElementsService> ();
			if (elements != null && elements.PrimaryWindow != null)
				TransientFor = elements.PrimaryWindow;
		}

		public new ResponseType Run ()
		{
			return (ResponseType) base.Run ();
		}

		public void AddStockButton (string stock, ResponseType response)
		{
			AddStockButton (stock, response, false);
		}

		public void AddStockButton (string stock, ResponseType response, bool is_default)
		{
			Button button = (Button) AddButton (stock, response);
			if (is_default) {
				DefaultResponse = response;
				button.CanDefault = true;
				button.GrabDefault ();
			}
		}
	}
}
