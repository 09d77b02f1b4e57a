/*
 * Shows padded text in an event box with its own window, painting a raised menubar-style box
 * behind the label before the label draws its text.
 */
using Gtk;

namespace Brarodex {
internal class DatabaseStatusWidget : EventBox {
	Label label = new Label () { Xpad = 5 };

	public string Text {
		get { return label.Text; }
		set { label.Text = value; }
	}

	public DatabaseStatusWidget ()
	{
		this.VisibleWindow = true;
		this.label.ExposeEvent += OnLabelExposeEvent;
		this.Add (label);
	}

	/// <summary>
	/// ConnectBefore runs this before the label's own expose drawing, so the box lands under the
	/// text rather than covering it.
	/// </summary>
	[GLib.ConnectBefore]
	private void OnLabelExposeEvent (object o, ExposeEventArgs args)
	{
		Widget w = (Widget) o;
		checked {
			Style.PaintBox (Style, w.GdkWindow, StateType.Normal,
				ShadowType.Out, args.Event.Area, w, "menubar",
				(int) BorderWidth, (int) BorderWidth,
				(int) (Allocation.Width - (BorderWidth * 2)),
				(int) (Allocation.Height - (BorderWidth * 2)));
		}
	}
}
}
