// Stand-in for the host framework's Hyena.Widgets.AnimatedImage: the project sets its
// UpdateFrequency, Loop and LoopInterval, which Debian's Hyena 0.5 lacks. Being in the program's
// own source, this class takes the place of Hyena.Gui's in the project's code (warning CS0436).
using System.Collections.Generic;

namespace Hyena.Widgets
{
	// Shows the frames cut from Pixbuf (FrameWidth x FrameHeight each, left to right, then top to
	// bottom), resting on the first. While Active, it shows the next frame every UpdateFrequency ms
	// until it is back at the first; with Loop, the frames run again LoopInterval ms later.
	public class AnimatedImage : Gtk.Image
	{
		private List<Gdk.Pixbuf> frames = new List<Gdk.Pixbuf> ();
		private int frame;
		private uint timer;
		private bool active;

		public new Gdk.Pixbuf Pixbuf { get; set; }
		public int FrameWidth { get; set; }
		public int FrameHeight { get; set; }
		public int UpdateFrequency { get; set; }
		public bool Loop { get; set; }
		public int LoopInterval { get; set; }

		public bool Active {
			get { return active; }
			set { active = value; Restart (); }
		}

		public void Load ()
		{
			frames.Clear ();
			for (int y = 0; y + FrameHeight <= Pixbuf.Height; y += FrameHeight)
				for (int x = 0; x + FrameWidth <= Pixbuf.Width; x += FrameWidth)
					frames.Add (new Gdk.Pixbuf (Pixbuf, x, y, FrameWidth, FrameHeight));
			Restart ();
		}

		private void Restart ()
		{
			if (timer != 0)
				GLib.Source.Remove (timer);
			timer = 0;
			if (frames.Count == 0)
				return;
			frame = 0;
			base.Pixbuf = frames [0];
			if (active && frames.Count > 1)
				Run ();
		}

		private bool Run ()
		{
			timer = GLib.Timeout.Add ((uint) UpdateFrequency, Next);
			return false;
		}

		private bool Next ()
		{
			frame = (frame + 1) % frames.Count;
			base.Pixbuf = frames [frame];
			if (frame > 0)
				return true;
			timer = Loop ? GLib.Timeout.Add ((uint) LoopInterval, Run) : 0;
			return false;
		}
	}
}
