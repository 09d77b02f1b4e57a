/*
 * Shows a video's details over a backdrop image: the cover with a mirrored, faded reflection, a
 * left column with rating, extra info and a trailer button, a middle column with title and
 * synopsis, and a right column with genres and credits. Callers set properties and add covers or
 * backdrops as pixbufs or URIs. URIs are queued for one background thread, which loads them and
 * feeds the results back through the pixbuf overloads. Text setters discard cached Pango layouts,
 * and each expose rebuilds them before painting.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Threading;
using Gtk;
using Gdk;
using Cairo;
using Pango;
using Hyena;
using Hyena.Gui;
using Hyena.Widgets;
using Banshee.Base;
using Banshee.Gui;
using Banshee.Sources;
using Banshee.Gui.Widgets;
using Banshee.Collection;
using Banshee.Collection.Gui;
using Banshee.ServiceStack;
using Mono.Unix;
using ObvaTo;

namespace ObvaTo.Widgets
{			
	/// <summary>
	/// Implements IDisposable so Dispose can stop the backdrop timer and the loader thread before
	/// the base widget is disposed.
	/// </summary>
	public class VideoInfoDisplay : Fixed, IDisposable
	{
		/// <summary>
		/// Covers already scaled to cover_width by AddCover. Both the GUI thread and the loader
		/// thread add to it, so writers lock the list itself. current_cover indexes into it.
		/// </summary>
		private List<Pixbuf> covers = new List<Pixbuf>();
		/// <summary>
		/// URIs waiting for the loader thread. An entry stays here until its download ends. If
		/// ClearNoRedraw removes it meanwhile, MainLoop disposes the loaded pixbuf instead of
		/// adding it.
		/// </summary>
		private List<Uri> pending_covers = new List<Uri>();
		/// <summary>
		/// GLib source id of the backdrop cycling timer; zero means no timer is installed.
		/// </summary>
		private uint backdrop_timeout_id;
		private uint current_cover;
		/// <summary>
		/// Backdrops, at most 1000 pixels wide after AddBackdrop. Locked on the list itself, like
		/// covers, because the loader thread appends to it.
		/// </summary>
		private List<Pixbuf> backdrops = new List<Pixbuf>();
		private List<Uri> pending_backdrops = new List<Uri>();
		/// <summary>
		/// Index of the shown backdrop; OnBackdropTimer advances it and wraps to 0 past the end.
		/// </summary>
		private uint current_backdrop;
		/// <summary>
		/// The single loader thread running MainLoop. StartLoader creates it lazily; Dispose and
		/// OnUnrealized abort it and null it, so a later StartLoader builds a new one.
		/// </summary>
		private Thread image_loader;
		/// <summary>
		/// Monitor object paired with download: StartLoader sets download and pulses, and MainLoop
		/// waits on it while download is false.
		/// </summary>
		private object mutex = new object();
		/// <summary>
		/// Maps gradient offsets (0 at the reflection's top, 1 at its bottom) to the alpha of the
		/// background colour painted over the reflection. The reflection starts half covered and is
		/// fully covered at its bottom.
		/// </summary>
		private Dictionary<double, double> gradient_steps = new Dictionary<double, double> {
			{ 0.00, 0.50 },
			{ 0.25,	0.90 },
			{ 0.50,	0.98 },
			{ 1.00, 1.00 }
		};
		/// <summary>
		/// True while this class writes rating_entry.Value itself, so OnRatingChanged raises
		/// RatingChanged only for user edits.
		/// </summary>
		private bool changing_rating = false;
		private RatingEntry rating_entry;
		private CairoArrowButton prev_cover_button;
		private CairoArrowButton next_cover_button;
		private CairoLabelButton trailer_button;
		/// <summary>
		/// Layouts cached between exposes and built by CreatePangoLayouts; null means rebuild from
		/// the current fields. middle, left and right are reset by setters and ClearNoRedraw under
		/// lock (this); rating and change_cover are built once and kept.
		/// </summary>
		private Pango.Layout middle_layout;
		private Pango.Layout rating_layout;
		private Pango.Layout change_cover_layout;
		private Pango.Layout right_layout;
		private Pango.Layout left_layout;
		
		/// <summary>
		/// Defaults used until a cover exists. Once covers exist, OnSizeRequested and OnExposeEvent
		/// take the size from the first cover, and DrawCover takes it from the current one.
		/// </summary>
		private int cover_height = 300;
		private int cover_width = 200;
		/// <summary>
		/// Set in OnSizeAllocated: the width left after the cover and seven paddings is split two
		/// thirds to the middle column and one third to the right one.
		/// </summary>
		private int middle_column_width;
		private int right_column_width;
		
		/// <summary>
		/// Wake flag for MainLoop, read and written under mutex.
		/// </summary>
		private bool download = false;
		/// <summary>
		/// Keeps MainLoop looping; cleared before the thread is aborted so the loop ends after
		/// ResetAbort.
		/// </summary>
		private bool running = false;
		
		public event EventHandler CoverChanged;
		public event EventHandler RatingChanged;
        public event TrailerClickedHandler TrailerClicked;
		
		private string video_id = null;
        private int? track_id = null; // if movie exists in the library then we've got the track id
		private TimeSpan? duration = null;
		private DateTime? release_date = null;
		private Dictionary<string, int> definition = null;
		
		/// <summary>
		/// When non-null, DrawLeftColumn places and shows trailer_button; TrailerClicked receives
		/// this URI.
		/// </summary>
		private Uri trailer = null;
		
        private string[] genres = null;
        private string director = null;
        private string[] actors = null;
		
		private Cairo.Color background_color;
		private Cairo.Color text_color;
		private Cairo.Color text_light_color;
		
		private VideoInfoType video_type;
		private int rating;
		private string title;
		private string synopsis;
		
		/// <summary>
		/// Seconds between backdrop switches; EnableBackdropCycling multiplies it by 1000 because
		/// GLib.Timeout.Add takes milliseconds.
		/// </summary>
		private uint backdrop_refresh_interval = 10;
        /// <summary>
        /// Half the gap in pixels between the cover's bottom and the top of its reflection.
        /// </summary>
        private int cover_altitude = 1;
        /// <summary>
        /// Unit spacing in pixels; every column offset and size request is a multiple of it.
        /// </summary>
        private int padding = 10;
		
		public VideoInfoDisplay ()
		{
			// With NoWindow the widget has no GdkWindow of its own. OnRealized borrows the
			// parent's, so all drawing is offset by Allocation.X and Allocation.Y.
			WidgetFlags |= WidgetFlags.NoWindow;
		    CanFocus = true;
			
			rating_entry = new RatingEntry ();
            rating_entry.HasFrame = false;
            // rating is still 0 here, so the entry starts empty.
            rating_entry.Value = rating;
			rating_entry.AlwaysShowEmptyStars = true;
			rating_entry.Visible = true;
            rating_entry.Changed += OnRatingChanged;
			
			prev_cover_button = new CairoArrowButton (CairoArrowButtonDirection.Left);
            next_cover_button = new CairoArrowButton (CairoArrowButtonDirection.Right);
			prev_cover_button.Clicked += OnPreviousCoverClicked;
            // NoShowAll keeps a ShowAll on a parent from revealing the arrows; DrawLeftColumn
            // alone decides when they show.
            prev_cover_button.NoShowAll = true;
            prev_cover_button.Visible = false;
            next_cover_button.Clicked += OnNextCoverClicked;
            next_cover_button.NoShowAll = true;
            next_cover_button.Visible = false;
			
            // Shown only once a trailer URI is set; ClearNoRedraw hides it again.
            trailer_button = new CairoLabelButton (Catalog.GetString("Watch Trailer"));
            trailer_button.Clicked += OnViewTrailerClicked;
            trailer_button.NoShowAll = true;
            trailer_button.Visible = false;
            
			// Every child starts at 0,0; DrawLeftColumn moves each one to its place through
			// AfterPaint after the first expose.
			Put (rating_entry, 0, 0);
            Put (prev_cover_button, 0, 0);
            Put (next_cover_button, 0, 0);
            Put (trailer_button, 0, 0);
		}
		
		#region IDisposable Implementation
		
		public override void Dispose ()
		{
			// Order matters: running is cleared before Abort. MainLoop catches the abort and calls
			// ResetAbort, then leaves because running is false.
			DisableBackdropCycling ();
			running = false;
			download = false;
			
			if (image_loader != null) {
				if (image_loader.IsAlive) {
					image_loader.Abort ();
				}
				image_loader = null;
			}
			base.Dispose ();
		}
		
		#endregion
        
        public Pixbuf CurrentCover {
            get {
                // current_cover is unsigned, hence the cast. Returns null when no cover is loaded
                // or the index is past the end, as after ClearNoRedraw empties the list.
                return (int)current_cover < covers.Count ? covers [(int)current_cover] : null; 
            }
        }
        
        public string VideoID {
            get { return video_id; }
            set { video_id = value; }
        }
        
        /// <summary>
        /// If the video exist, this is the id in the database
        /// </summary>
        public int? TrackID {
            get { return track_id; }
            set { track_id = value; }
        }
        
        public int CoverWidth {
            get { return cover_width; }
            // Only affects sizing until a cover is added; OnSizeRequested and OnExposeEvent
            // overwrite cover_width from the first cover whenever covers exist.
            set { 
                cover_width = value;
                QueueResize ();
            }
        }
        
        public TimeSpan? Duration {
            get { return duration; }
            set { 
                duration = value;
               // The font description is disposed along with the layout. No redraw is queued here,
               // so the new value shows on the next expose, when CreatePangoLayouts rebuilds
               // left_layout.
               lock (this) { // must invalidate layout
                    if (left_layout != null) {
                        left_layout.FontDescription.Dispose ();
                        left_layout.Dispose ();
                        left_layout = null;
                    }
                }
            }
        }
        
        public DateTime? ReleaseDate {
            get { return release_date; }
            set { 
                release_date = value;
                lock (this) { // must invalidate layout
                    if (left_layout != null) {
                        left_layout.FontDescription.Dispose ();
                        left_layout.Dispose ();
                        left_layout = null;
                    }
                }
            }
        }
        
        public Dictionary<string, int> Definition {
            get { return definition; }
            set { 
                definition = value;
                lock (this) { // must invalidate layout
                    if (left_layout != null) {
                        left_layout.FontDescription.Dispose ();
                        left_layout.Dispose ();
                        left_layout = null;
                    }
                }
            }
        }
        
		public Uri Trailer {
			get { return trailer; }
			set { trailer = value; }
		}
		
		public string[] Genres {
			get { return genres; }
            // Genres, Director and Actors all feed right_layout; changing any one rebuilds the
            // whole right column on the next expose.
            set { 
                genres = value;
                lock (this) { // must invalidate layout
                    if (right_layout != null) {
                        right_layout.FontDescription.Dispose ();
                        right_layout.Dispose ();
                        right_layout = null;
                    }
                }
            }
		}

		public string Director {
			get { return director; }
            set { 
                director = value;
                lock (this) { // must invalidate layout
                    if (right_layout != null) {
                        right_layout.FontDescription.Dispose ();
                        right_layout.Dispose ();
                        right_layout = null;
                    }
                }
            }
		}

		public string[] Actors {
			get { return actors; }
            set { 
                actors = value;
                lock (this) { // must invalidate layout
                    if (right_layout != null) {
                        right_layout.FontDescription.Dispose ();
                        right_layout.Dispose ();
                        right_layout = null;
                    }
                }
            }
		}
		
		protected virtual Cairo.Color BackgroundColor {
			get { return background_color; }
		}

		protected virtual Cairo.Color TextColor {
			get { return text_color; }
		}

		protected virtual Cairo.Color TextLightColor {
			get { return text_light_color; }
		}
		
		private uint BackdropRefreshInterval {
			get { return backdrop_refresh_interval; }
			// Installs a new timer at once, replacing any existing one, even while the widget is
			// hidden or unrealized.
			set { 
				backdrop_refresh_interval = value; 
				if (backdrop_timeout_id > 0) {
					GLib.Source.Remove (backdrop_timeout_id);
				}
				backdrop_timeout_id = GLib.Timeout.Add (backdrop_refresh_interval, OnBackdropTimer);
			}
		}
		
		public VideoInfoType VideoType {
			get { return video_type; }
			set { video_type = value; }
		}
		
		public int Rating {
			// Reads the value back from rating_entry, so user edits made through the stars are
			// returned.
			get { 
				if (rating_entry != null) {
					rating = rating_entry.Value;
				}
				return rating; 
			}
			set { 
				rating = value; 
				if (rating_entry != null) {
					// Brackets the write with changing_rating so the entry's Changed handler does
					// not raise RatingChanged for this programmatic update.
					changing_rating = true;
					rating_entry.Value = rating;
					changing_rating = false;
				}
			}
		}
		
		public int CoverAltitude {
			get { return cover_altitude; }
			set { cover_altitude = value; }
		}
		
        public int Padding {
            get { return padding; }
            set { padding = value; }
        }
		
        public string Title {
            get { return title; }
            // Rebuilds middle_layout on the next expose, as Synopsis does; OnSizeRequested then
            // sees the new text height.
            set {
                title = value;
                lock (this) { // must invalidate layout
                    if (middle_layout != null) {
                        middle_layout.FontDescription.Dispose ();
                        middle_layout.Dispose ();
                        middle_layout = null;
                    }
                }
			}
		}
		
        public string Synopsis {
            get { return synopsis; }
            set {
                synopsis = value;
                lock (this) { // must invalidate layout
                    if (middle_layout != null) {
                        middle_layout.FontDescription.Dispose ();
                        middle_layout.Dispose ();
                        middle_layout = null;
                    }
                }
            }
        }
        
        /// <summary>
        /// Scales to cover_width and keeps the aspect ratio with integer maths. For example,
        /// 400x600 with cover_width 200 gives 600*200/400 = 300, so 200x300. The passed pixbuf is
        /// neither stored nor disposed here. MainLoop calls this from the loader thread, so the
        /// list is locked and the redraw is proxied to the main thread.
        /// </summary>
        public void AddCover (Pixbuf pixbuf) {
            if (pixbuf != null) {
                int height = (pixbuf.Height * cover_width) / pixbuf.Width;
                Pixbuf sized_pixbuf = pixbuf.ScaleSimple (cover_width, height, Gdk.InterpType.Bilinear);
                lock (covers) {
                    covers.Add (sized_pixbuf);
                }
                ThreadAssist.ProxyToMain (delegate {
                    QueueDraw ();
                });            
            }
        }
        
        /// <summary>
        /// A URI already pending is ignored. One that has finished loading is no longer pending, so
        /// adding it again downloads it again. Each accepted URI wakes the loader.
        /// </summary>
        public void AddCover (Uri uri) {
            bool add_uri = false;
            lock (pending_covers) {
	            if (!pending_covers.Contains (uri)) {
	            	pending_covers.Add (uri);
	            	add_uri = true;
	            }
            }
            if (add_uri) {
                Log.DebugFormat ("add cover uri {0} for async loading", uri.AbsoluteUri);
                StartLoader ();
            }
        }
		
        /// <summary>
        /// Only images 1000 pixels wide or more are rescaled, to width 1000 with the same aspect.
        /// For example, 2000x1125 becomes 1000x562 (1125*1000/2000, truncated). Smaller ones are
        /// stored as given. Locking and redraw work as in AddCover.
        /// </summary>
        public void AddBackdrop (Pixbuf pixbuf) {
            if (pixbuf != null) {
                Pixbuf sized_pixbuf = pixbuf;
                
                // scale down too big pixbufs
                if (pixbuf.Width >= 1000) {
                    // I tried to calculate the "optimal" size for the current screen but
                    // the given values caused offsets.
                    int width = 1000;
                    int height = (pixbuf.Height * width) / pixbuf.Width;
                    Log.DebugFormat ("scaling down backdrop pixbuf from {0}x{1} to {2}x{3}", pixbuf.Width, pixbuf.Height, width, height);
                    sized_pixbuf = pixbuf.ScaleSimple (width, height, Gdk.InterpType.Bilinear);
                }
                lock (backdrops) {
                    backdrops.Add (sized_pixbuf);
                }
                ThreadAssist.ProxyToMain (delegate {
                    QueueDraw ();
                });
            }
        }
        
        /// <summary>
        /// Same queueing rules as AddCover(Uri): duplicates of a pending URI are dropped, and each
        /// new one wakes the loader.
        /// </summary>
        public void AddBackdrop (Uri uri) {
            bool add_uri = false;
            lock (pending_backdrops) {
	            if (!pending_backdrops.Contains (uri)) {
	            	pending_backdrops.Add (uri);
	            	add_uri = true;
	            }
            }
            if (add_uri) {
                Log.DebugFormat ("add backdrop uri {0} for async loading", uri.AbsoluteUri);
                StartLoader ();
            }
        }

        /// <summary>
        /// The pending lists are cleared first, so a download in progress finds its URI gone and
        /// disposes the result instead of mixing old images into the new state. The cover size
        /// returns to 200x300. rating_layout and change_cover_layout survive because their text
        /// does not depend on the video.
        /// </summary>
        public void ClearNoRedraw ()
        {
            lock (pending_covers) {
                pending_covers.Clear ();
            }
            lock (pending_backdrops) {
                pending_backdrops.Clear ();
            }
            lock (covers) {
                covers.Clear ();
                current_cover = 0;
                cover_width = 200;
                cover_height = 300;
            }
            lock (backdrops) {
                backdrops.Clear ();
                current_backdrop = 0;
            }
            // Same lock as the setters and CreatePangoLayouts, so an expose never builds a layout
            // from half-cleared fields.
            lock (this) {
                title = null;
                synopsis = null;
                actors = null;
                genres = null;
                director = null;
                definition = null;
                release_date = null;
                duration = null;
                rating = 0;
                if (rating_entry != null) {
                    changing_rating = true;
                    rating_entry.Value = rating;
                    changing_rating = false;
                }
				trailer = null; 
                if (trailer_button != null) {
                    trailer_button.Hide ();
                }
                video_id = null;
                track_id = null;
                if (left_layout != null) {
                    left_layout.FontDescription.Dispose ();
                    left_layout.Dispose ();
                    left_layout = null;
                }
                if (middle_layout != null) {
                    middle_layout.FontDescription.Dispose ();
                    middle_layout.Dispose ();
                    middle_layout = null;
                }
                if (right_layout != null) {
                    right_layout.FontDescription.Dispose ();
                    right_layout.Dispose ();
                    right_layout = null;
                }
            }
        }
        
        /// <summary>
        /// Resets state and repaints; ClearNoRedraw skips the repaint when new values will follow
        /// at once.
        /// </summary>
        public void Clear () {
            ClearNoRedraw ();
            QueueDraw ();
        }
		
        /// <summary>
        /// GdkWindow must be set to the parent's before base realization, because NoWindow leaves
        /// the widget without its own window. Cycling starts here only when already visible;
        /// otherwise OnShown starts it.
        /// </summary>
        protected override void OnRealized () {
			GdkWindow = Parent.GdkWindow;
			base.OnRealized ();
			if (Visible) {
				EnableBackdropCycling ();
			}
        }
        
		protected override void OnStyleSet (Gtk.Style previous)
		{
			base.OnStyleSet (previous);
			
			// Recomputed on every style change. text_light_color blends text and background with
			// factor 0.2 and colours the value text in all markup.
			text_color = CairoExtensions.GdkColorToCairoColor (Style.Foreground (StateType.Normal));
            background_color = CairoExtensions.GdkColorToCairoColor (Style.Background (StateType.Normal));
			text_light_color = CairoExtensions.AlphaBlend (text_color, background_color, 0.2);
		}

        protected override void OnSizeAllocated (Gdk.Rectangle allocation)
        {
            base.OnSizeAllocated (allocation);
            
            // For example, width 1000, padding 10, cover 200: free_width = 1000 - 270 = 730,
            // middle = 1460/3 = 486, right = 244.
            int free_width = (allocation.Width - (padding * 7 + cover_width));
            middle_column_width = (free_width * 2) / 3;
            right_column_width = free_width - middle_column_width;
            
            // The trailer button is as wide as the cover, so it lines up with the left column.
            trailer_button.SetSizeRequest (cover_width, 30);
        }

		protected override void OnSizeRequested (ref Requisition requisition)
		{
			base.OnSizeRequested (ref requisition);
            // Reads the first cover without locking, so the size follows whatever cover loaded
            // first.
            if (covers.Count > 0) {
                cover_width = covers [0].Width;
                cover_height = covers [0].Height;
            }
            // Asks for four cover widths plus seven paddings, and one and a half cover heights
            // plus two paddings. A 200x300 cover with padding 10 gives 870x470. Layouts exist only
            // after an expose, so the first request uses the cover alone.
            requisition.Width = cover_width * 4 + Padding * 7;
            requisition.Height = cover_height + (cover_height / 2) + Padding * 2;
            
            int w, h;
            if (middle_layout != null) {
                middle_layout.GetPixelSize (out w, out h);
                h += Padding * 2;
                requisition.Height = Math.Max (requisition.Height, h);
            }
            if (right_layout != null) {
                right_layout.GetPixelSize (out w, out h);
                h += Padding * 2;
                requisition.Height = Math.Max (requisition.Height, h);
            }   
		}
        
		protected override bool OnExposeEvent (Gdk.EventExpose evnt)
		{
			// The context draws on the borrowed parent window, so every Draw method adds
			// Allocation.X and Allocation.Y itself.
			Cairo.Context cr = Gdk.CairoHelper.Create (evnt.Window);
			
            if (covers.Count > 0) {
                cover_width = covers [0].Width;
                cover_height = covers [0].Height;
            }
			// Layouts are built with this context before any drawing, so the Draw methods can use
			// every one except left, middle and right, which they null-check.
			CreatePangoLayouts (cr);
            
            cr.Antialias = Cairo.Antialias.None;
            // The backdrop is drawn first, so the cover and the text columns paint over it.
            if (backdrops.Count > 0) {
                DrawBackdrop (cr);
            }
            if (covers.Count > 0) {
                DrawCover (cr);
            }
			DrawLeftColumn (cr);
			DrawMiddleColumn (cr);
			DrawRightColumn (cr);
           
            CairoExtensions.DisposeContext (cr);
            
			return base.OnExposeEvent (evnt);
		}
        
        protected override void OnShown () {
            base.OnShown ();
            // The timer's redraws need a realized widget; when shown before realization,
            // OnRealized starts cycling instead.
            if (IsRealized) {
				EnableBackdropCycling ();
            }
        }
        
        protected override void OnHidden () {
            base.OnHidden ();
            DisableBackdropCycling ();
        }
        
        protected override void OnUnrealized () {
            base.OnUnrealized ();
            // Shuts down as Dispose does: running is cleared before the abort so the caught abort
            // ends MainLoop.
            DisableBackdropCycling();
			running = false;
			download = false;
			
			if (image_loader != null) {
				if (image_loader.IsAlive) {
					image_loader.Abort ();
				}
				image_loader = null;
			}
        }
		
		#region Helpers

 		/// <summary>
 		/// The timer callback returns true, so it repeats every interval until
 		/// DisableBackdropCycling or a new call removes it.
 		/// </summary>
 		void EnableBackdropCycling ()
 		{
 		    // stop the timer before create a new one
 		    if (backdrop_timeout_id > 0) {
 		        GLib.Source.Remove (backdrop_timeout_id);
 		    }
 		    // BackdropRefreshInterval is in seconds; 10 gives a 10000 ms timer.
 		    backdrop_timeout_id = GLib.Timeout.Add (BackdropRefreshInterval * 1000, OnBackdropTimer);
		}
		
		void DisableBackdropCycling ()
		{
		    if (backdrop_timeout_id > 0) {
		        GLib.Source.Remove (backdrop_timeout_id);
		    }
		    // Reset to zero so the next enable and the property setter know no timer is live.
		    backdrop_timeout_id = 0;
		}
        
        void OnRatingChanged (object sender, EventArgs args) {
            // Programmatic writes set changing_rating, so only user changes reach subscribers.
            if (changing_rating) {
                return;
            }
            EventHandler handler = RatingChanged;
            if (handler != null) {
                handler (this, new EventArgs ());
            }
        }
        
        void OnViewTrailerClicked (object sender, EventArgs args) {
            TrailerClickedHandler handler = TrailerClicked;
            if (handler != null) {
                // Passes the trailer URI rather than sender or EventArgs. The button is shown only
                // while trailer is non-null.
                handler (trailer);
            }
        }
        
		/// <summary>
		/// Queues a redraw, then raises CoverChanged so listeners can read CurrentCover.
		/// DrawLeftColumn shows this button only while current_cover &gt; 0.
		/// </summary>
		void OnPreviousCoverClicked (object sender, EventArgs args)
		{
			if (current_cover == 0) {
				current_cover = (uint)(covers.Count - 1);
			}
			current_cover--;
			QueueDraw ();
            EventHandler handler = CoverChanged;
            if (handler != null) {
                handler (this, new EventArgs ());
            }
		}

		/// <summary>
		/// Wraps past the end. With 3 covers, index 2 becomes 3, which is &gt;= 3 and resets to 0.
		/// </summary>
		void OnNextCoverClicked (object sender, EventArgs args)
		{
			current_cover++;
			if (current_cover >= covers.Count) {
				current_cover = 0;
			}
			QueueDraw ();
            EventHandler handler = CoverChanged;
            if (handler != null) {
                handler (this, new EventArgs ());
            }
		}
		
		/// <summary>
		/// Runs on the GLib main loop and locks backdrops because the loader thread may be adding
		/// one. Returning true keeps the timer alive even while there are no backdrops.
		/// </summary>
		bool OnBackdropTimer ()
		{
			lock (backdrops) {
	            if (backdrops.Count > 0) {
	                current_backdrop++;
	                if (current_backdrop >= backdrops.Count) {
	                    current_backdrop = 0;
	                }
	                Log.DebugFormat ("switching to backdrop {0}", current_backdrop);
	                QueueDraw ();
	            }
			}
			return true;
		}
		
		/// <summary>
		/// Fills the area right of the cover and two paddings, keeping the image's aspect ratio,
		/// and centres the crop. Example: area 700x450 (ratio 1.56), image 1000x500 (ratio 2).
		/// Width ratios differ the other way, so scale = 450/500 = 0.9, the scaled width is 900 and
		/// translate_x = (900 - 700)/-2 = -100, cutting 100 pixels from each side.
		/// </summary>
		private void DrawBackdrop (Cairo.Context cr)
		{
            Pixbuf current_backdrop_pixbuf = backdrops [(int) current_backdrop];
			double backdrop_width = current_backdrop_pixbuf.Width;
			double backdrop_height = current_backdrop_pixbuf.Height;

			double backdrop_x = Allocation.X + (cover_width > 0 ? (cover_width + Padding * 2) : 0);
			double backdrop_y = Allocation.Y;
			double backdrop_width_after_scale = Allocation.Width + Allocation.X - backdrop_x;
			double backdrop_height_after_scale  = Allocation.Height;
			double ratio_allocation = backdrop_width_after_scale / backdrop_height_after_scale;
			double ratio_pixbuf = backdrop_width / backdrop_height;
			double scale = 1.0;
			double translate_x=0;
			double translate_y=0;

			// The rounded path is built before the transform. ClipPreserve keeps it for the fill,
			// so the fill covers the unscaled area while only the pixbuf source is scaled and
			// shifted.
			cr.Save ();
            CairoExtensions.RoundedRectangle (cr, backdrop_x, backdrop_y, backdrop_width_after_scale, backdrop_height_after_scale, 10, CairoCorners.All);
			cr.ClipPreserve ();
			
			if (ratio_allocation >= ratio_pixbuf) {
				scale = backdrop_width_after_scale / backdrop_width;
				translate_y = ((backdrop_height*scale)-backdrop_height_after_scale)/-2;
				
			} else {
                scale = backdrop_height_after_scale / backdrop_height;
				translate_x = ((backdrop_width*scale)-backdrop_width_after_scale)/-2;
			}
			Cairo.Matrix matrix = new Cairo.Matrix (scale,0,0, scale, translate_x,translate_y);
			cr.Transform (matrix);
            // Dividing by scale cancels the matrix scaling, so the image's top-left lands at
            // backdrop_x plus translate_x on screen.
            Gdk.CairoHelper.SetSourcePixbuf (cr, current_backdrop_pixbuf, backdrop_x / scale, backdrop_y / scale);
			cr.Fill ();
			cr.Restore ();
			
			// The path is rebuilt after Restore because Fill consumed it. Black at 0.77 alpha then
			// darkens the backdrop under the text.
			CairoExtensions.RoundedRectangle (cr, backdrop_x, backdrop_y, backdrop_width_after_scale, backdrop_height_after_scale, 10, CairoCorners.All);

			Cairo.Color col = new Cairo.Color (0, 0, 0);
			col.A=0.77;
			cr.Color = col;
			cr.Fill ();
		}
		
		/// <summary>
		/// Clips to the allocation because it draws on the parent's window.
		/// </summary>
		private void DrawCover (Cairo.Context cr)
		{
			double x = Allocation.X + Padding;
			double y = Allocation.Y + Padding;
            
            Pixbuf current_cover_pixbuf = covers [(int) current_cover];
            // Takes its size from the current cover, which may differ from the first cover used
            // for sizing.
            cover_width = current_cover_pixbuf.Width;
            cover_height = current_cover_pixbuf.Height;

            cr.Rectangle(Allocation.X,Allocation.Y,Allocation.Width,Allocation.Height);
            cr.Clip();
			cr.Save ();
			//Drawing the cover
            CairoExtensions.RoundedRectangle(cr, x, y, (double) cover_width, (double) cover_height, 4, CairoCorners.All);
            Gdk.CairoHelper.SetSourcePixbuf (cr, current_cover_pixbuf, x, y);
            cr.Fill ();
			
			//Drawing the reflection
			y += cover_height + 2 * CoverAltitude;
			
			// Cairo's Translate applies before the existing flip, so user y maps to 2y + h - y.
			// The rectangle y..y+h lands on the same rows, turned upside down. Its bottom corners
			// in user space appear rounded at the top, next to the cover.
			Cairo.Matrix m = new Cairo.Matrix ();
		    m.InitScale (1, -1);
		    m.Translate (0, -(2 * y + cover_height));
		    cr.Transform (m);
            
            CairoExtensions.RoundedRectangle(cr, x, y, (double) cover_width, (double) cover_height, 4, CairoCorners.BottomLeft|CairoCorners.BottomRight);
            Gdk.CairoHelper.SetSourcePixbuf (cr, current_cover_pixbuf, x, y);
            cr.Fill ();
			cr.Restore ();
			
			//Drawing the gradient
			Cairo.Color gradient_color = BackgroundColor;
            // The gradient is built after Restore, in unflipped space, so offset 0 sits at the
            // reflection's top (alpha 0.5) and 1 at its bottom (alpha 1).
            LinearGradient gradient = new LinearGradient(x + cover_width/2, y, x + cover_width/2, y+cover_height);
            foreach (KeyValuePair<double, double> pair in gradient_steps) {
                gradient_color.A = pair.Value;
                gradient.AddColorStop (pair.Key, gradient_color);
            }
            CairoExtensions.RoundedRectangle(cr, x, y, (double) cover_width, (double) cover_height, 4, CairoCorners.TopLeft|CairoCorners.TopRight);
            cr.Pattern = gradient;
            cr.Fill ();
            gradient.Destroy ();
            
            cr.ResetClip ();
		}
		
		/// <summary>
		/// Stacks items upward from the bottom edge minus padding: cover arrows and hint text when
		/// there is more than one cover, then the rating, then extra info, then the trailer button.
		/// Each item subtracts its height and then a padding from y.
		/// </summary>
		private void DrawLeftColumn (Cairo.Context cr)
		{
			double x = Allocation.X + Padding;
			double y = Allocation.Y + Allocation.Height - Padding;
			
			cr.Color = TextColor;
			int w, h;

            // Drawing the changing cover nav buttons
            if (covers.Count > 1) {
    			int prev_next_size = next_cover_button.Requisition.Width;
				int prev_next_height = next_cover_button.Requisition.Height;
				int prev_next_y;
				int nx = (int) x;
				
    			double pango_x = x + prev_next_size + Padding;
                // The hint gets the cover width minus both arrows and two paddings, converted to
                // Pango units.
                change_cover_layout.Width = (int) ((cover_width - (prev_next_size * 2) - (Padding * 2)) * Pango.Scale.PangoScale);
                change_cover_layout.GetPixelSize (out w, out h);
                double pango_y;
                // Centres the shorter of hint text and arrows on the taller one. Example: text 20,
                // button 30 puts the button at y - 30 and the text at that plus (30 - 20)/2 = 5.
                if (prev_next_height <= h) {
                    // pango heigher than button
        			pango_y = y - h;
            		prev_next_y = (int) (pango_y + ((h - prev_next_height) / 2));
                    y -= h + Padding;
                }
                else {
                    // button heigher than pango
                    prev_next_y = (int) (y - prev_next_height);
        			pango_y = prev_next_y + ((prev_next_height - h) / 2);
                    y -= prev_next_height + Padding;
                }
				cr.MoveTo (pango_x, pango_y);
                PangoCairoHelper.ShowLayout (cr, change_cover_layout);
                
                // move the '<' to left edge
                nx -= Allocation.X;
                prev_next_y -= Allocation.Y;
                if (nx+Allocation.X != prev_cover_button.Allocation.X || prev_next_y+Allocation.Y != prev_cover_button.Allocation.Y) {
                    // Copied because nx is changed below and the callback runs after this method
                    // returns; capturing nx here would move the left arrow to the right edge.
                    int prev_x = nx;
    				AfterPaint (() => Move (prev_cover_button, prev_x, prev_next_y));
                }
                
                // move the '>' to right edge
    			nx += cover_width - prev_next_size;
                if (nx+Allocation.X != next_cover_button.Allocation.X || prev_next_y+Allocation.Y != next_cover_button.Allocation.Y) {
    				AfterPaint (() => Move (next_cover_button, nx, prev_next_y));
                }
                
                // has previous?
                if (current_cover > 0) {
    				AfterPaint (prev_cover_button.Show);
    			} else {
    				AfterPaint (prev_cover_button.Hide);
    			}
                // has next?
    			if (current_cover < covers.Count - 1) {
    				AfterPaint (next_cover_button.Show);
    			} else {
    				AfterPaint (next_cover_button.Hide);
    			}
    		}
    		else {
    			// we neither have next nor previous
    			AfterPaint (prev_cover_button.Hide);
    			AfterPaint (next_cover_button.Hide);
    		}
            
			// Rating
            if (rating_layout != null) {
    			rating_layout.GetPixelSize (out w, out h);
                y -= h;
    			cr.MoveTo (x, y);
    			
    			int rating_x = (int) (x - Allocation.X + w);
    			int rating_y = (int) (y - Allocation.Y + ((h-rating_entry.Requisition.Height)/2));
    			rating_layout.Width = Pango.Units.FromPixels(cover_width);
    			PangoCairoHelper.ShowLayout (cr, rating_layout);
    
    			if (rating_x+Allocation.X != rating_entry.Allocation.X || rating_y+Allocation.Y != rating_entry.Allocation.Y) {
    			    AfterPaint (() => Move (rating_entry, rating_x, rating_y));
    			}

    			if (!rating_entry.Visible) {
    			    AfterPaint (rating_entry.Show);
                }
                
                y -= Padding;
            }
            
			// Extra info
            if (left_layout != null) {
    			// The width is set before measuring because ellipsizing at the cover width changes
    			// the height reported for long lines.
    			left_layout.Width = Pango.Units.FromPixels(cover_width);
    			left_layout.GetPixelSize (out w, out h);
    			y -= h;
    			cr.MoveTo (x, y);
    			PangoCairoHelper.ShowLayout (cr, left_layout);
                
                y -= Padding;
            }
            
            // Drawing Trailer Button
            if (trailer != null) {
                int trailer_x = (int) (x - Allocation.X);
                // Uses the button's current allocated height to sit its bottom one padding above
                // the extra info, or above the rating when no info layout exists.
                int trailer_y = (int) (y - Allocation.Y - trailer_button.Allocation.Height);
                if (trailer_x+Allocation.X != trailer_button.Allocation.X || trailer_y+Allocation.Y != trailer_button.Allocation.Y) {
				    AfterPaint (() => Move (trailer_button, trailer_x, trailer_y));
                }
				if (!trailer_button.Visible) {
				    AfterPaint (trailer_button.Show);
				}
            }
		}

		// The children are moved, shown and hidden after the paint: done during it, GDK could be
		// left with a repaint that it never makes, and the window stopped repainting.
		void AfterPaint (System.Action place)
		{
			// Returning false removes the idle source, so each queued action runs once.
			GLib.Idle.Add (delegate { place (); return false; });
		}
		
		private void DrawMiddleColumn (Cairo.Context cr)
		{
			// Starts after the cover and three paddings, matching the split made in
			// OnSizeAllocated.
			double x = Allocation.X + Padding * 3 + cover_width;
			double y = Allocation.Y + Padding;
			
            if (middle_layout != null) {
                // Wraps at middle_column_width, which stays 0 until the first size allocation.
                middle_layout.Width = Pango.Units.FromPixels(middle_column_width);
                int w, h;
                middle_layout.GetPixelSize (out w, out h);
                int rect_x = (int) x;
                // A translucent black rounded box is sized to the measured text plus padding and
                // outlined with a thin text-coloured stroke. The text is then drawn one padding
                // inside it.
                int rect_y = (int) (y - Padding/2);
                int rect_width = w + 2 * Padding;
                int rect_height = h + Padding;
                
                CairoExtensions.RoundedRectangle (cr, rect_x, rect_y, rect_width, rect_height, 10, CairoCorners.All);
                Cairo.Color c = new Cairo.Color (0, 0, 0);
                c.A=0.39;
                cr.Color = c;
                cr.FillPreserve ();
                c = this.TextColor;
                c.A=1;
                cr.Color = c;
                cr.LineWidth = 0.2;
                cr.Stroke ();

                x += Padding;
                
                cr.MoveTo (x, y);
                cr.Color = TextColor;
                PangoCairoHelper.ShowLayout (cr, middle_layout);
            }
		}
		
		private void DrawRightColumn (Cairo.Context cr)
		{
		    // Starts after the cover, the middle column and six paddings. For example, padding 10,
		    // cover 200 and middle 486 put it 746 pixels from the allocation's left edge.
		    double x = Allocation.X + Padding * 6 + cover_width + middle_column_width;
            double y = Allocation.Y + Padding;
			
			if (right_layout != null) {
                cr.MoveTo (x, y);
				right_layout.Width = Pango.Units.FromPixels(right_column_width);
				PangoCairoHelper.ShowLayout (cr, right_layout);
			}
		}
        
        private void CreatePangoLayouts (Cairo.Context cr)
        {
            // Only null layouts are rebuilt, so a setter that nulled one layout does not rebuild
            // the others.
            lock (this) { // because of accessing the layouts
                // left column
                if (left_layout == null) {
                    left_layout = CairoExtensions.CreateLayout(this, cr);
                    left_layout.Ellipsize = Pango.EllipsizeMode.End;
                    left_layout.Alignment = Pango.Alignment.Left;
                    int size = left_layout.FontDescription.Size;
                    // Every layout enlarges the widget's font by Pango's XLarge factor; the span
                    // sizes in the markup then scale relative to that.
                    left_layout.FontDescription.Size = (int) (size * Pango.Scale.XLarge);

                    // extra info
                    string info = string.Empty;
                    if (duration.HasValue) {
                        // Hours come from TotalHours, so values over a day do not wrap. 1h45m5s
                        // gives "01:45:05", 26h gives "26:00:00".
                        string duration_value = String.Format ("{0:00}:{1:00}:{2:00}", (int) duration.Value.TotalHours, duration.Value.Minutes, duration.Value.Seconds);
                        // Each present item is put on its own line, with the newline placed before
                        // all but the first. With no values the layout is empty but still exists.
                        if (info.Length > 0) {
                            info += "\n";
                        }
                        info += String.Format ("<span size=\"small\" weight=\"bold\">{1} </span><span color=\"{0}\" size=\"small\">{2}</span>",
                            CairoExtensions.ColorGetHex (TextLightColor, false), Catalog.GetString ("Duration:"), GLib.Markup.EscapeText (duration_value));
                    }
                    if (release_date.HasValue) {
                        // The "d" format is the current culture's short date pattern.
                        string release_date_value = release_date.Value.ToString ("d");
                        if (info.Length > 0) {
                            info += "\n";
                        }
                        info += String.Format ("<span size=\"small\" weight=\"bold\">{1} </span><span color=\"{0}\" size=\"small\">{2}</span>",
                            CairoExtensions.ColorGetHex (TextLightColor, false), Catalog.GetString ("Date:"), GLib.Markup.EscapeText (release_date_value));
                    }
                    // Both keys are required. {width 1920, height 1080} gives "1920x1080"; a map
                    // missing either key shows nothing.
                    if (definition != null && definition.ContainsKey("width") && definition.ContainsKey("height")) {
                        string definition_value = String.Format ("{0}x{1}", definition["width"], definition["height"]);
                        if (info.Length > 0) {
                            info += "\n";
                        }
                        info += String.Format ("<span size=\"small\" weight=\"bold\">{1} </span><span color=\"{0}\" size=\"small\">{2}</span>",
                            CairoExtensions.ColorGetHex (TextLightColor, false), Catalog.GetString ("Definition:"), GLib.Markup.EscapeText (definition_value));
                    }
                    left_layout.SetMarkup (info);
                }

                // middle column
                if (middle_layout == null) {
                    middle_layout = CairoExtensions.CreateLayout (this, cr);
                    middle_layout.Ellipsize = Pango.EllipsizeMode.None;
                    middle_layout.Wrap = Pango.WrapMode.Word;
                    middle_layout.Alignment = Pango.Alignment.Left;
                    int size = middle_layout.FontDescription.Size;
                    middle_layout.FontDescription.Size = (int) (size * Pango.Scale.XLarge);
                    middle_layout.Width = Pango.Units.FromPixels(cover_width*2);

                    // title/synopsis
                    string content = String.Format ("<span size=\"x-large\" weight=\"bold\">{1}</span>\n \n<span size=\"large\" weight=\"bold\">{2}</span>\n \n<span color=\"{0}\" size=\"small\">{3}</span>\n \n", 
                                                    CairoExtensions.ColorGetHex (TextLightColor, false), GLib.Markup.EscapeText(title), Catalog.GetString ("Synopsis"), GLib.Markup.EscapeText (synopsis));
                    middle_layout.SetMarkup (content);
                }

                // right column
                if (right_layout == null) {
                    right_layout = CairoExtensions.CreateLayout (this, cr);
                    right_layout.Ellipsize = Pango.EllipsizeMode.End;
                    right_layout.Alignment = Pango.Alignment.Left;
                    int size = right_layout.FontDescription.Size;
                    right_layout.FontDescription.Size = (int) (size * Pango.Scale.XLarge);
                    
                    // Credits/genres/actors/directors
                    string credits = string.Empty;
                    // Genres are joined one per line under a heading; null or empty arrays skip
                    // the block.
                    if (genres != null && genres.Length >= 1) {
                        string value = String.Join("\n", genres);
                        credits += String.Format ("<span size=\"large\" weight=\"bold\">{1}</span>\n \n<span color=\"{0}\" size=\"small\">{2}</span>\n \n", 
                                                CairoExtensions.ColorGetHex (TextLightColor, false), Catalog.GetString ("Genres"), GLib.Markup.EscapeText (value));
                    }
                    // The Credits heading appears when there is a director or at least one actor;
                    // each present part then adds its own label and value.
                    if ((actors != null && actors.Length >= 1) || !String.IsNullOrEmpty (director)) {
                        credits += String.Format ("<span size=\"large\" weight=\"bold\">{0}</span>\n \n", Catalog.GetString ("Credits"));
                        if (!String.IsNullOrEmpty (director)) {
                            credits += String.Format ("<span size=\"small\" weight=\"bold\">{1}</span>\n \n<span color=\"{0}\" size=\"small\">{2}</span>\n \n", 
                                                    CairoExtensions.ColorGetHex (TextLightColor, false), Catalog.GetString ("Director"), GLib.Markup.EscapeText (director));
                        }
                        if (actors != null && actors.Length >= 1) {
                            string value = String.Join("\n", actors);
                            credits += String.Format ("<span size=\"small\" weight=\"bold\">{1}</span>\n \n<span color=\"{0}\" size=\"small\">{2}</span>\n \n", 
                                                    CairoExtensions.ColorGetHex (TextLightColor, false), Catalog.GetString ("Actors"), GLib.Markup.EscapeText (value));
                        }
                    }
                    right_layout.SetMarkup (credits);
                }

                // rating
                if (rating_layout == null) {
                    rating_layout = CairoExtensions.CreateLayout (this, cr);
                    rating_layout.Ellipsize = Pango.EllipsizeMode.End;
                    rating_layout.Alignment = Pango.Alignment.Left;
                    int size = rating_layout.FontDescription.Size;
                    rating_layout.FontDescription.Size = (int) (size * Pango.Scale.XLarge);
                    
                    // set to layout
                    string markup = String.Format ("<span size=\"large\" weight=\"bold\">{0}</span>", Catalog.GetString("Rating"));
                    rating_layout.SetMarkup (markup);
                }

                // change cover
                if (change_cover_layout == null) {
                    change_cover_layout = CairoExtensions.CreateLayout (this, cr);
                    change_cover_layout.Ellipsize = Pango.EllipsizeMode.None;
                    change_cover_layout.Alignment = Pango.Alignment.Center;
                    change_cover_layout.Wrap = Pango.WrapMode.Word;
                    int size = change_cover_layout.FontDescription.Size;
                    change_cover_layout.FontDescription.Size = (int) (size * Pango.Scale.XLarge);

                    // set to layout
                    string markup = String.Format ("<span size=\"x-small\" weight=\"normal\" style=\"italic\">{0}</span>", Catalog.GetString("Choose New Cover Art..."));
                    change_cover_layout.SetMarkup (markup);
                }
            }
        }
        
        // thread functions
        
        private Pixbuf LoadPixbuf (Uri uri) {
            Log.DebugFormat ("start loading pixbuf from uri {0}", uri.AbsoluteUri);
            Pixbuf loaded_pix;
            WebRequest request = WebRequest.Create (uri.AbsoluteUri);
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.CacheIfAvailable);
            request.Timeout = 10000;
            try {
                using (WebResponse response = request.GetResponse ()) {
                    Stream stream = response.GetResponseStream ();
                    loaded_pix = new Pixbuf (stream);
                    Log.DebugFormat ("done loading pixbuf from uri {0}", uri.AbsoluteUri);
                }
            }
            catch (Exception e) {
                if (e is ThreadAbortException) {
                    throw e;
                }
                Log.Error (e.ToString ());
                return null;
            }
            return loaded_pix;
        }

        /// <summary>
        /// Waits on mutex until download is set, then clears it. Each pass loads at most one cover
        /// and one backdrop; when any was found, retry_loop skips the wait for the next pass. With
        /// two covers pending after one wake-up, passes 1 and 2 load them, and pass 3 finds none
        /// and waits again.
        /// </summary>
        private void MainLoop () {
            bool retry_loop = false;
            while (running) {
                try {
                    if (!retry_loop) {
                        lock(mutex) {
                            while (!download) {
                                System.Threading.Monitor.Wait(mutex);
                            }
                            download = false;
                        }            
                    }
                    retry_loop = false;

                    // load all covers
                    Uri uri = null;
                    Pixbuf pixbuf = null;
                    lock (pending_covers) {
                        if (pending_covers.Count > 0) {
                            // The URI is read but left in the list while loading, so AddCover(Uri)
                            // ignores duplicates during the download.
                            uri = pending_covers[0];
                            retry_loop = true;
                        }
                    }
                    if (uri != null) {
                        pixbuf = LoadPixbuf (uri);
                        lock (pending_covers) {
                            // Only a URI still pending is accepted. ClearNoRedraw may have emptied
                            // the list while the download ran.
                            if (pending_covers.Contains (uri)) {
                                pending_covers.Remove (uri);
                                if (pixbuf != null) {
                                    // Goes through the public pixbuf overload, which scales, locks
                                    // covers and proxies the redraw to the main thread.
                                    AddCover (pixbuf);
                                }
                                Log.DebugFormat ("removed cover uri {0} from pending list", uri.AbsoluteUri);
                            }
                            else {
                                // to prevent memory leak
                                if (pixbuf != null) {
                                    pixbuf.Dispose ();
                                }
                            }
                        }   
                        uri = null;
                    }

                    // load all backdrops
                    lock (pending_backdrops) {
                        if (pending_backdrops.Count > 0) {
                            uri = pending_backdrops[0];
                            retry_loop = true;
                        }
                    }
                    if (uri != null) {
                        pixbuf = LoadPixbuf (uri);
                        lock (pending_backdrops) {
                            if (pending_backdrops.Contains (uri)) {
                                pending_backdrops.Remove (uri);
                                if (pixbuf != null) {
                                    // Same acceptance rule as covers; AddBackdrop applies its size
                                    // cap and redraw.
                                    AddBackdrop (pixbuf);
                                }
                                Log.DebugFormat ("removed backdrop uri {0} from pending list", uri.AbsoluteUri);
                                }
                            else {
                                // to prevent memory leak
                                if (pixbuf != null) {
                                    pixbuf.Dispose ();
                                }
                            }
                            uri = null;
                        }   
                    }
                }
                catch (ThreadAbortException) {
                    // Cancels the abort, so the thread keeps running until the loop re-checks
                    // running. Dispose and OnUnrealized clear running first, so the thread then
                    // exits.
                    Thread.ResetAbort ();
                }
            }
        }

		/// <summary>
		/// Creates the thread once. running is set before Start so MainLoop does not exit at once.
		/// Setting download before Pulse means a pulse sent while the thread is busy is not lost:
		/// the wait loop sees the flag and skips waiting.
		/// </summary>
		private void StartLoader () {
			lock (this) {
				if (image_loader == null) {
					image_loader = new Thread (new ThreadStart (MainLoop));
					image_loader.Name = "Brarodex background image loader";
					image_loader.Priority = ThreadPriority.Normal;
		            running = true;
					image_loader.Start ();
				}
	            lock (mutex) {
	                download = true;
	                Monitor.Pulse (mutex);          
				}
			}
		}
		#endregion
	}
}
