/*
 * Draws a button as a filled triangle pointing left or right, with a vertical gradient fill that
 * switches to hover colors and a one-pixel border. Size sets the triangle's height and Padding
 * surrounds it. Changing Size requests a new layout, while changing a color only requests a
 * repaint.
 */
using Gtk;
using Cairo;

using Hyena.Gui;

namespace ObvaTo.Widgets
{
    public class CairoArrowButton : CairoButton
    {
        private CairoArrowButtonDirection direction;
        private int size = 20;
        
        private Cairo.Color fill_start_color = new Cairo.Color (1, 1, 1);
        private Cairo.Color fill_stop_color = CairoExtensions.RgbToColor(0xF0FF00);
        private Cairo.Color border_color = CairoExtensions.RgbToColor (0x6A600B);
        
        private Cairo.Color hover_start_color = new Cairo.Color (1, 1, 1);
        private Cairo.Color hover_stop_color = CairoExtensions.RgbToColor(0xFFFB84);
        
        public CairoArrowButton (CairoArrowButtonDirection direction)
        {
            this.direction = direction;
        }
        
        public int Size { 
            get { return size; }
            set { 
                size = value;
                QueueResize ();
            }
        }
        
        public Cairo.Color FillStartColor {
            get { return fill_start_color; }
            set { fill_start_color = value; QueueDraw (); }
        }
        
        public Cairo.Color FillStopColor {
            get { return fill_stop_color; }
            set { fill_stop_color = value; QueueDraw (); }
        }
        
        public Cairo.Color BorderColor {
            get { return border_color; }
            set { border_color = value; QueueDraw (); }
        }
        
        public Cairo.Color HoverStartColor {
            get { return hover_start_color; }
            set { hover_start_color = value; QueueDraw (); }
        }
        
        public Cairo.Color HoverStopColor {
            get { return hover_stop_color; }
            set { hover_stop_color = value; QueueDraw (); } 
        }        
        
        /// <summary>
        /// The triangle is half as wide as it is tall: with Size 20 and Padding 4 the request is 18
        /// by 28. Size / 2 is integer division, so Size 21 gives a width of 10 plus padding.
        /// </summary>
        protected override void OnSizeRequested (ref Requisition requisition)
        {
            requisition.Width = Size / 2 + Padding * 2;
            requisition.Height = Size + Padding * 2;
        }
        
        /// <summary>
        /// Traces three corners and closes the path. For Right it starts at the top-left, goes to
        /// the tip at mid-height Size / 2 to the right, then to the bottom-left; Left mirrors this,
        /// starting at the top-right.
        /// </summary>
        protected override void DrawButton (Context cr)
        {
            double x, y;
            
            if (direction == CairoArrowButtonDirection.Right) {
                x = Allocation.X + Padding;
            } else {
                x = Allocation.X + Padding + Size / 2;
            }
            
            y = Allocation.Y + Padding;

            cr.LineWidth = 1;
            cr.MoveTo (x, y);
            
            if (direction == CairoArrowButtonDirection.Right) {
                x += Size / 2;
            } else {
                x -= Size / 2;
            }
            
            y += Size / 2;
            cr.LineTo (x, y);
            
            if (direction == CairoArrowButtonDirection.Right) {
                x -= Size / 2;
            } else {
                x += Size / 2;
            }
            
            y += Size / 2;
            cr.LineTo (x, y);
            cr.ClosePath ();
            
            // x and y were moved while tracing, so they go back to the top corner to anchor the
            // gradient, which runs from the top to the bottom of the triangle.
            if (direction == CairoArrowButtonDirection.Right) {
                x = Allocation.X + Padding;
            } else {
                x = Allocation.X + Padding + Size / 2;
            }
            
            y = Allocation.Y + Padding;
            
            Cairo.LinearGradient gradient = new Cairo.LinearGradient (x, y, x, y + Size);
            if (hover) {
                gradient.AddColorStop (0, HoverStartColor);
                gradient.AddColorStop (1, HoverStopColor);
            } else {
                gradient.AddColorStop (0, FillStartColor);
                gradient.AddColorStop (1, FillStopColor);
            }
            
            cr.Pattern = gradient;
            // FillPreserve keeps the path so the border stroke below follows the same triangle.
            cr.FillPreserve ();
            // The pattern is released once the fill has used it; the stroke uses a plain color.
            gradient.Destroy ();
            
            cr.Color = BorderColor;
            cr.Stroke ();
        }
    }
}
