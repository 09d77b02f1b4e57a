/*
 * Draws its button as a rounded rectangle filled with a vertical white-to-colour gradient and
 * outlined, with the text centred on top. The requested size is the text's pixel size plus
 * padding. The override reads CairoButton's hover flag, which picks the gradient's lower colour.
 */
using System;
using Gtk;
using Cairo;

using Hyena.Gui;

namespace ObvaTo.Widgets
{
    /// <summary>
    /// A rounded button with a centred text, in the colours of CairoArrowButton.
    /// </summary>
    public class CairoLabelButton : CairoButton
    {
        private string text;

        public CairoLabelButton (string text)
        {
            this.text = text;
        }

        protected override void OnSizeRequested (ref Requisition requisition)
        {
            int w, h;
            using (Pango.Layout layout = CreatePangoLayout (text)) {
                layout.GetPixelSize (out w, out h);
            }
            // Horizontal padding is twice the vertical: text of 60×14 with Padding 2 asks for
            // 68×18.
            requisition.Width = w + Padding * 4;
            requisition.Height = h + Padding * 2;
        }

        protected override void DrawButton (Context cr)
        {
            // The half-pixel offset puts the 1-pixel line on pixel centres, and the size shrinks
            // by one to keep the stroke inside the allocation.
            double x = Allocation.X + 0.5;
            double y = Allocation.Y + 0.5;
            double width = Allocation.Width - 1;
            double height = Allocation.Height - 1;

            cr.LineWidth = 1;
            CairoExtensions.RoundedRectangle (cr, x, y, width, height, 4, CairoCorners.All);
            LinearGradient gradient = new LinearGradient (x, y, x, y + height);
            gradient.AddColorStop (0, new Cairo.Color (1, 1, 1));
            gradient.AddColorStop (1, CairoExtensions.RgbToColor (hover ? 0xFFFB84u : 0xF0FF00u));
            cr.Pattern = gradient;
            // FillPreserve keeps the rounded path, so the same shape is stroked below.
            cr.FillPreserve ();
            gradient.Destroy ();
            cr.Color = CairoExtensions.RgbToColor (0x6A600Bu);
            cr.Stroke ();

            using (Pango.Layout layout = CairoExtensions.CreateLayout (this, cr)) {
                layout.SetText (text);
                int w, h;
                layout.GetPixelSize (out w, out h);
                // Integer division centres the text, and an odd pixel left over goes to the right
                // or bottom: a width of 69 for text 60 wide leaves 4 on the left and 5 on the
                // right.
                cr.MoveTo (Allocation.X + (Allocation.Width - w) / 2, Allocation.Y + (Allocation.Height - h) / 2);
                cr.Color = new Cairo.Color (0, 0, 0);
                PangoCairoHelper.ShowLayout (cr, layout);
            }
        }
    }
}
