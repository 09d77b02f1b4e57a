/*
 * A Gtk button base that leaves painting to a subclass's DrawButton on every expose, and redraws
 * whenever the pointer enters or leaves so the drawing can follow hover.
 */
using System;
using Gtk;
using Cairo;

using Hyena.Gui;

namespace ObvaTo.Widgets
{
    /// <summary>
    /// A button that draws itself with Cairo on its parent's window, inside its allocation, and
    /// keeps whether the pointer is over it.
    /// </summary>
    public abstract class CairoButton : Button
    {
        private int padding = 2;
        protected bool hover;

        public CairoButton ()
        {
            Relief = ReliefStyle.None;
            FocusOnClick = false;
        }

        public int Padding {
            get { return padding; }
            set { padding = value; QueueResize (); }
        }

        protected abstract void DrawButton (Context cr);

        protected override bool OnExposeEvent (Gdk.EventExpose evnt)
        {
            Context cr = Gdk.CairoHelper.Create (evnt.Window);
            DrawButton (cr);
            CairoExtensions.DisposeContext (cr);
            // Returning true without calling the base handler keeps GTK from painting its own
            // button over the Cairo drawing.
            return true;
        }

        protected override bool OnEnterNotifyEvent (Gdk.EventCrossing evnt)
        {
            // Set before QueueDraw so the queued expose already sees the new hover state.
            hover = true;
            QueueDraw ();
            return base.OnEnterNotifyEvent (evnt);
        }

        protected override bool OnLeaveNotifyEvent (Gdk.EventCrossing evnt)
        {
            hover = false;
            QueueDraw ();
            return base.OnLeaveNotifyEvent (evnt);
        }
    }
}
