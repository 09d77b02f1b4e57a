using Gtk;
using Cairo;

using Hyena.Gui;

namespace ObvaTo.Widgets
{
    /// <summary>
    /// A text drawn centred on a rounded bar, lighter while the pointer is over it.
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
            Pango.Layout layout = CreatePangoLayout (text);
            int width, height;
            layout.GetPixelSize (out width, out height);
            requisition.Width = width + Padding * 6;
            requisition.Height = height + Padding * 4;
        }

        protected override void DrawButton (Context cr)
        {
            double x = Allocation.X + 0.5, y = Allocation.Y + 0.5;
            double w = Allocation.Width - 1, h = Allocation.Height - 1;

            CairoExtensions.RoundedRectangle (cr, x, y, w, h, 4);
            cr.Color = hover ? CairoExtensions.RgbToColor (0xFFFB84) : CairoExtensions.RgbToColor (0xF0FF00);
            cr.FillPreserve ();
            cr.LineWidth = 1;
            cr.Color = CairoExtensions.RgbToColor (0x6A600B);
            cr.Stroke ();

            Pango.Layout layout = CreatePangoLayout (text);
            int width, height;
            layout.GetPixelSize (out width, out height);
            cr.MoveTo (Allocation.X + (Allocation.Width - width) / 2, Allocation.Y + (Allocation.Height - height) / 2);
            cr.Color = new Color (0, 0, 0);
            Pango.CairoHelper.ShowLayout (cr, layout);
        }
    }
}
