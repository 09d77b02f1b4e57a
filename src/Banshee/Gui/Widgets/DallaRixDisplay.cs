using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Timers;
using System.Windows.Forms;
using Gdk;
using DallarixComLib;
using Gtk;
using Hyena;

namespace Banshee.Gui.Widgets {
    /// <summary>
    /// Hosts the banner browser inside a GTK widget sized 300 by 250, matching the requested banner
    /// format.
    /// </summary>
    public class DallaRixDisplay : DrawingArea
	{
		// http://msdn.microsoft.com/workshop/browser/hosting/overview/featurecontrols.asp
        private const int FEATURE_DISABLE_NAVIGATION_SOUNDS=21;
        private const int SET_FEATURE_ON_PROCESS = 2;
		
		// http://msdn.microsoft.com/workshop/browser/mshtml/reference/constants/featurecontrol.asp

        private SimpleForm form;
        private uint win_handle;
        private Gdk.Window overlay_window;

        public bool dallarix_ready;
        public bool first_time_displayed;
		
		private bool looking_for_new_banner;
		private System.Timers.Timer timer;

        private DallarixClass dallarix;
        private uint dallarixCurrentBannerId;

        [DllImport("urlmon.dll")]
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        static extern int CoInternetSetFeatureEnabled(
            int FeatureEntry,
            [MarshalAs(UnmanagedType.U4)] int dwFlags,
            bool fEnable);

        [DllImport("libgdk-win32-2.0-0.dll")]
        static extern void gdk_window_ensure_native(IntPtr window);

        public DallaRixDisplay() : base()
        {
            try
            {
                dallarix = new DallarixClass();
                if (dallarix != null)
                {
                    dallarix.Initialize();

                    dallarix_ready = true;
					DisableWebBrowserSounds();
                }
            }
            catch (Exception e)
            {
                Log.ErrorFormat("DALLARIX ERROR: \n{0}\n{1}", e.Message, e.StackTrace);
                dallarix_ready = false;
            }
            looking_for_new_banner = false;
			
            // Start a timer - they have requested 30 seconds as a minimum  
            timer = new System.Timers.Timer();   
            timer.Enabled = true;   
            timer.Interval = 30000;   // 30 seconds
            timer.Elapsed += new ElapsedEventHandler(OnTimerTick); 

            // Set the preferred height.
            HeightRequest = 250;
			WidthRequest = 300;
			
			// Set Common properties
			CanFocus = true;
			Visible = true;
        }
        private static void DisableWebBrowserSounds()
        {
            // Turns off the navigation click sound for the whole process, since a banner reload
            // every 30 seconds would otherwise click each time.
            CoInternetSetFeatureEnabled(FEATURE_DISABLE_NAVIGATION_SOUNDS, SET_FEATURE_ON_PROCESS, true);
        }

        protected override void OnRealized()
        {
            base.OnRealized();
            
            CreateWinStuff();

            // Wraps the native handle of the hidden form's window as a Gdk window and reparents it
            // into this widget. From then on the form's browser draws inside the GTK layout at
            // offset 0,0. GDK 2.18 and later gives a widget no native window of its own unless asked,
            // and a native window reparented into one lands in the toplevel's.
            gdk_window_ensure_native(this.GdkWindow.Handle);
            overlay_window = Gdk.Window.ForeignNew(win_handle);
            overlay_window.Reparent(this.GdkWindow, 0, 0);
			
			RefreshBanner();
			
            // Clicking a banner link opens a new browser window. That new-window request is routed
            // here so the click can be recorded and the link shown outside the embedded browser.
            form.web_browser.NewWindow += new CancelEventHandler(Document_Click);

        }

        private void CreateWinStuff()
        {
            form = new SimpleForm();
            form.Visible = true;
            form.web_browser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(web_browser_DocumentCompleted);

            form.CreateControl();
            form.Show();
            win_handle = (uint)form.Handle.ToInt64();
        }

        public override void Dispose()
        {
			// Stop the timer
			timer.Stop();
			timer.Elapsed -= new ElapsedEventHandler(OnTimerTick);
			timer = null;
        }

        private void web_browser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            HtmlDocument doc = form.web_browser.Document;

            // Local resource pages use the "res" scheme, such as the browser's own error pages.
            // These are kept hidden and unstyled; only real banner pages are shown.
            if ((doc != null) && (!doc.Url.Scheme.Equals("res")))
            {
                form.web_browser.Visible = true;
                form.web_browser.BringToFront();
                doc.Body.Style = "margin: 0; border: 0;";
            }
            // Cleared even when the page is not shown, so a failed load does not block later
            // refreshes.
            looking_for_new_banner = false;
        }

        private void OnTimerTick(object sender, EventArgs e)
        {
			// The timer ticks on a pool thread; the widget and the browser are the main loop's.
			ThreadAssist.ProxyToMain(RefreshBanner);
        }


        private void Document_Click(object sender, CancelEventArgs args)
        {
            // Make sure user clicks are recorded
            if (dallarixCurrentBannerId != 0)
            {
                try
                {
                    dallarix.RecordClick(dallarixCurrentBannerId);
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                }
                // The id is cleared after one recorded click, so repeated clicks on the same
                // banner count once until the next offer sets a new id.
                dallarixCurrentBannerId = 0;
            }

            // spawn the web browser
            Uri link;
            // The link comes from the browser's status text, the hovered URL at click time. Only
            // absolute http or https links are started, so other schemes are never handed to the
            // shell.
            if (Uri.TryCreate(form.web_browser.StatusText.ToString(), UriKind.Absolute, out link)
                && (link.Scheme == Uri.UriSchemeHttp || link.Scheme == Uri.UriSchemeHttps))
            {
                Process.Start(link.AbsoluteUri);
            }

            // cancel opening popup in IE
            args.Cancel = true;
        }


        private void RefreshBanner()
        {
            // Sanity check
            if ((!dallarix_ready) || ((!((Gtk.Window)Toplevel).HasToplevelFocus) && (first_time_displayed)))
                return;

            first_time_displayed = true;

            if (!looking_for_new_banner)
            {
                looking_for_new_banner = true;
            }

            try
            {
                string dynamic_url = "";
                // The offer call fills in both the banner id used for click recording and the URL
                // to load.
                dallarix.GetOffer("banner_300_250", ref dallarixCurrentBannerId, ref dynamic_url);
                form.web_browser.Navigate(dynamic_url);

            }
            catch (System.Runtime.InteropServices.COMException)
            {
            }
        }
    }
}
