// Stand-in for the host framework's screensaver control (Banshee.PlatformServices.ScreensaverManager):
// X's screensaver extension suspends the screensaver and display power saving of the program's
// display while inhibited.
using System;
using System.Runtime.InteropServices;

using Hyena;

namespace Banshee.PlatformServices
{
	public class ScreensaverManager : IDisposable
	{
		[DllImport ("libgdk-x11-2.0.so.0")]
		static extern IntPtr gdk_display_get_default ();

		[DllImport ("libgdk-x11-2.0.so.0")]
		static extern IntPtr gdk_x11_display_get_xdisplay (IntPtr display);

		[DllImport ("libXss.so.1")]
		static extern void XScreenSaverSuspend (IntPtr xdisplay, bool suspend);

		private bool inhibited;

		public void Inhibit ()
		{
			if (!inhibited)
				Suspend (inhibited = true);
		}

		public void UnInhibit ()
		{
			if (inhibited)
				Suspend (inhibited = false);
		}

		// The X calls run on the main loop, which owns the display.
		private static void Suspend (bool suspend)
		{
			Log.DebugFormat ("Screensaver {0}", suspend ? "inhibited" : "allowed");
			ThreadAssist.ProxyToMain (delegate {
				try {
					IntPtr display = gdk_display_get_default ();
					if (display != IntPtr.Zero)
						XScreenSaverSuspend (gdk_x11_display_get_xdisplay (display), suspend);
				} catch (Exception e) {
					Log.DebugFormat ("No screensaver control: {0}", e.Message);
				}
			});
		}

		public void Dispose ()
		{
			UnInhibit ();
		}
	}
}
