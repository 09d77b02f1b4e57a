/*
 * Builds a flat button that does not take focus on click, holding a 24-pixel icon followed by an
 * optional label in a horizontal box.
 */
using Gtk;

using Banshee.Gui;

namespace Brarodex {
internal class MiniButton : Button {
	private Label Lbl;
	private HBox HboxMini;
	private Image Img;
	
	public string Text {
		// With no label, Text reads null and assignments are ignored.
		get { return Lbl == null ? null : Lbl.Text; }
		set {
			if (Lbl != null)
				Lbl.Text = value;
		}
	}

	public MiniButton (Label label)
	{
		this.FocusOnClick = false;
		this.Relief = ReliefStyle.None;
		
		HboxMini = new HBox ();
		Img = new Image (IconThemeUtils.LoadIcon ("mini-mode-switch", 24));
		
		HboxMini.PackStart (Img);
		
		if (label != null) {
			Lbl = label;
			HboxMini.PackStart (label);
		}
	
		this.Add (HboxMini);
	}
	public MiniButton (string text) : this (new Label (text))
	{
	}
	
	/// <summary>
	/// The cast picks the Label overload over the string one, giving an icon-only button.
	/// </summary>
	public MiniButton () : this (null as Label)
	{
	}
}
}
