using System;
using Gtk;
using Cairo;

namespace ObvaTo.Widgets
{
    /// <summary>
    /// A button that draws itself with Cairo over its allocation (DrawButton); hover holds while the
    /// pointer is over it.
    /// </summary>
    public abstract class CairoButton : Button
    {
        protected bool hover = false;
        private int padding = 2;

        public int Padding {
            get { return padding; }
            set { padding = value; QueueResize (); }
        }

        protected abstract void DrawButton (Context cr);

        protected override bool OnExposeEvent (Gdk.EventExpose evnt)
        {
            Context cr = Gdk.CairoHelper.Create (evnt.Window);
            try {
                DrawButton (cr);
            } finally {
                ((IDisposable) cr).Dispose ();
            }
            return true;
        }

        protected override bool OnEnterNotifyEvent (Gdk.EventCrossing evnt)
        {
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
