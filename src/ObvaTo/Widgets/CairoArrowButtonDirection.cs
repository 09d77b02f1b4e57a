/*
 * Gives the two horizontal directions an arrow can take: left and right.
 */
using Gtk;
using Cairo;
using Mono.Unix;
using Brarodex;
using Hyena.Gui;

namespace ObvaTo.Widgets
{
	public enum CairoArrowButtonDirection
	{
		Left,
		Right
	}
}
