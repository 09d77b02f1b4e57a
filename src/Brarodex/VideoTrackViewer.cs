/*
 * Shows the details of one video track in a scrolled info widget, and fills them in from a single
 * background thread. Setting TrackId stores the id, clears the widget, starts the thread on first
 * use and wakes it through a monitor on a private lock object. The thread looks up the track, its
 * identified film or TV season, its tag data and a trailer stream. It stores each result under a
 * lock on the viewer only if the id is still the same, then queues Update on the main thread with
 * a flag naming the part that changed. Update copies those stored fields into the widget, and
 * rating and cover edits made in the widget are written back to the current track.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Banshee.Configuration;
using Banshee.Gui;
using Banshee.Base;
using Banshee.Web;
using Banshee.MediaEngine;
using Banshee.Sources;
using Banshee.ServiceStack;
using Banshee.Collection;
using Banshee.Collection.Database;
using Banshee.Database;
using Banshee.Preferences;
using Banshee.PlaybackController;
using Banshee.Query;
using Banshee.Sources.Gui;
using Banshee.Streaming;
using Hyena.Query;
using Hyena;
using Hyena.Gui;
using Gtk;
using Mono.Unix;
using ObvaTo;
using ObvaTo.Widgets;
using System.Threading;

namespace Brarodex
{
    public class VideoTrackViewer : Gtk.ScrolledWindow, IDisposable
    {
        /// <summary>
        /// Holds everything shown to the user; its rating, cover and trailer events are handled
        /// below.
        /// </summary>
        VideoInfoDisplay display;
        
        /* background analyzer thread */
        Thread thread;
        
        /* cachables */
        System.Object video_info;
        /// <summary>
        /// Track row for the current id, set by the background thread and cleared when the id
        /// changes; rating and cover edits are written only while it is non-null.
        /// </summary>
        DatabaseTrackInfo track_info;
        /// <summary>
        /// Tag data read from the track's file, read by Update under the same lock on the viewer.
        /// </summary>
        TagLib.File file;
        /// <summary>
        /// Playable trailer stream address, found only for films.
        /// </summary>
        System.Uri trailer_uri;
        
        /* concurrency control */
       	bool analyze, running;
        /// <summary>
        /// Guards only the analyze flag and its Wait/Pulse signalling; the data fields above are
        /// guarded by locking the viewer itself.
        /// </summary>
        readonly object mutex = new object();
        /// <summary>
        /// Stays -1 until TrackId is first set; the thread skips any request made while the id is
        /// negative.
        /// </summary>
        int track_id = -1;
        
        /// <summary>
        /// Events are hooked before the widget is packed, and the viewport lets the widget scroll
        /// inside this window.
        /// </summary>
        public VideoTrackViewer() : base()
        {
        	display = new ObvaTo.Widgets.VideoInfoDisplay();
        	display.RatingChanged += OnRatingChanged;
        	display.CoverChanged += OnCoverChanged;
        	display.TrailerClicked += OnTrailerClicked;
        	
        	Gtk.Viewport viewport = new Gtk.Viewport();
            viewport.ShadowType = Gtk.ShadowType.None;
        	viewport.Add(display);
        	Add(viewport);
        }
		
	    /// <summary>
	    /// Clears both flags, then aborts and joins a live thread. The abort is caught in Analyze,
	    /// where ResetAbort ends it, and the loop exits because running is now false; only then are
	    /// the cached data and the widget dropped.
	    /// </summary>
	    public override void Dispose()
	    {
	        running = analyze = false;
	        
	        if (thread != null)
	        {
	            if (thread.IsAlive)
 	            {
 	                thread.Abort();
 	                thread.Join();
 	            }
	            
	            thread = null;
	        }
	        
	        track_info = null;
	        video_info = null;
	        trailer_uri = null;
	        file = null;
	        
	        display.ClearNoRedraw();
	        display.Dispose();
	        display = null;
	    }
		
		/// <summary>
		/// Plays the trailer through the player engine as an ad hoc track, titled from the widget
		/// with the director as artist and both stream flags set; the parameter hides the field of
		/// the same name.
		/// </summary>
		private void OnTrailerClicked(Uri trailer_uri) {
		    TrackInfo t_info = new TrackInfo();
            t_info.Uri = new SafeUri(trailer_uri);
            t_info.TrackTitle = display.Title;
            t_info.ArtistName = display.Director;
            t_info.MediaAttributes |= TrackMediaAttributes.AudioStream;
            t_info.MediaAttributes |= TrackMediaAttributes.VideoStream;
            ServiceManager.PlayerEngine.OpenPlay(t_info);
		}
		
		/// <summary>
		/// Saves only the rating field of the current track; nothing is written while no track is
		/// loaded, as just after the id changes.
		/// </summary>
		private void OnRatingChanged(object sender, EventArgs args) {
		    lock(this) {
    			if(track_info != null) {
    				track_info.Rating = display.Rating;
    				track_info.Save(true, BansheeQuery.RatingField);
    			}
		    }
		}
		
		private void OnCoverChanged(object sender, EventArgs args) {
		    lock(this) {
                if(track_info != null && display.CurrentCover != null) {
                    // The cover id comes from album artist and album title, with an empty album
                    // artist passed as null; Update reads the 512 size from the same id.
                    string id = CoverArtSpec.CreateArtistAlbumId(track_info.AlbumArtist == "" ? null : track_info.AlbumArtist, track_info.AlbumTitle);
                    SafeUri u = new SafeUri(CoverArtSpec.GetPath(id));
                    
                    // Writes the widget's current cover as JPEG at the id's path, then hands that
                    // path to CreateImageSizes.
                    GtkWorkarounds.SavePixbufToFile(display.CurrentCover, u.AbsolutePath, "jpeg");
                    CoverArtUtilities.CreateImageSizes(u.AbsolutePath);
                }
            }
		}
		
		#region Display Data
		
		/// <summary>
		/// Runs on the main thread, queued by Analyze. Each flag bit selects one section, so
		/// TrackInfo|TagLib (0x3) runs the first two. Only the VideoInfo section queues a resize;
		/// the others queue a redraw.
		/// </summary>
		private void Update(VideoTrackDataChanges changes) {

            bool invalidate_size = false;
            bool invalidate_graphics = false;
		    
		    if((changes & VideoTrackDataChanges.TrackInfo) != 0) {
		        lock(this) {
		            if(track_info != null) {
        		        string id = CoverArtSpec.CreateArtistAlbumId(track_info.AlbumArtist == "" ? null : track_info.AlbumArtist, track_info.AlbumTitle);
        		        // Loads the 512 size of the cached album cover, if that file exists, using
        		        // the same id that OnCoverChanged saves under.
        		        Uri u = new Uri("file://"+CoverArtSpec.GetPathForSize(id, 512));
        		        
        		        display.TrackID = track_info.TrackId;
		                display.Title = track_info.TrackTitle;
		                display.Rating = track_info.Rating;
        		        
			            if(u != null && System.IO.File.Exists(u.LocalPath)) {
			                display.AddCover(u);
			            }
		                invalidate_graphics = true;
		            }
		        }
		    }
		    
		    if((changes & VideoTrackDataChanges.TagLib) != 0) {
		        lock(this) {
		            if(file != null) {
					    
					    // Definition is set only when both dimensions are non-zero: 1280 by 720
					    // gives width 1280 and height 720, while a zero dimension keeps the
					    // previous value.
					    if(file.Properties.VideoWidth != 0 && file.Properties.VideoHeight != 0)
					    {
                            Dictionary<string, int> def = new Dictionary<string, int>();
                            def.Add("width", file.Properties.VideoWidth);
                            def.Add("height", file.Properties.VideoHeight);
                            display.Definition = def;
                        }
					    
                        // A later VideoInfo update for a film can replace this with the parsed
                        // runtime.
                        display.Duration = file.Properties.Duration;
                        
                        invalidate_graphics = true;
                    }
                }
            }
            
            if((changes & VideoTrackDataChanges.Trailer) != 0) {
		        lock(this) {
                    if(trailer_uri != null) {
                        display.Trailer = trailer_uri;
                        invalidate_graphics = true;
                    }
                }
            }
		    
		    if((changes & VideoTrackDataChanges.VideoInfo) != 0) {
		        lock(this) {
		            if(video_info != null) {
		                
		                if(video_info is DatabaseFilmInfo) {
		                    DatabaseFilmInfo film_info = video_info as DatabaseFilmInfo;
		                    double runtime = 0;
		                    
		                    display.Title = film_info.Title;
                            display.Synopsis = film_info.Synopsis;
			                // The database rating is shown only while the user's own rating is 0.
			                if(track_info != null && track_info.Rating == 0) {
				                display.Rating = film_info.Rating;
				            }
				            
				            display.VideoID = film_info.ImdbId;
			                DateTime release_date;
				            // An unparseable date or runtime leaves the earlier value in place.
				            if(DateTime.TryParse(film_info.ReleaseDate, out release_date)) {
				                display.ReleaseDate = release_date;
                            }
                            // Runtime is read as minutes, so "110" gives a duration of 1:50:00.
                            if(Double.TryParse(film_info.Runtime, out runtime)) {
						        display.Duration = TimeSpan.FromMinutes(runtime);
						    }
						    
						    if(film_info.persons != null)
						    {
						        List<string> actorlist = new List<string>();
						        // Roles are matched exactly and case-sensitively; if several
						        // directors are listed, the last one is shown.
						        foreach( DatabasePersonInfo person in film_info.persons ){
						            if( person.Role.Equals("Actor") ){
						                actorlist.Add(person.Name);
						            } else if( person.Role.Equals("Director") ){
						                display.Director = person.Name;
						            }
						        }
						        // An empty actor or genre list leaves the widget's earlier value
						        // untouched.
						        if(actorlist.Count > 0)
						            display.Actors = actorlist.ToArray();
						    }
						    
						    if(film_info.genres != null)
						    {
						        List<string> genrelist = new List<string>();
						        foreach( DatabaseGenreInfo genre in film_info.genres){
						            genrelist.Add(genre.Name);
						        }
                                if(genrelist.Count >0)
						            display.Genres = genrelist.ToArray();
                            }
                            // A Posters list takes precedence over the single Poster, and the same
                            // holds for backdrops below.
                            if (film_info.Posters!=null){
                                foreach (string poster in film_info.Posters) {
			                        display.AddCover(new Uri(poster));
			                    }
                            } else if(film_info.Poster!=null) {
                                display.AddCover(new Uri(film_info.Poster.AbsoluteUri));
                            }
                            if (film_info.Backdrops!=null){
			                    foreach (string backdrop in film_info.Backdrops) {
				                    display.AddBackdrop(new Uri(backdrop));
			                    }
			                } else if(film_info.Backdrop!=null) {
                                display.AddBackdrop(new Uri(film_info.Backdrop.AbsoluteUri));
                            }
		                } else if (video_info is DatabaseTVSeasonInfo) {
		                    DatabaseTVSeasonInfo serie_info = video_info as DatabaseTVSeasonInfo;
		                    
		                    display.Title = serie_info.serie.Name;
			                display.Synopsis = serie_info.serie.Synopsis;
			                display.VideoID = serie_info.TheTVDBID.ToString();
			                
			                double rating = 0;
			                // The season rating is parsed as a double and truncated to int, so
			                // "7.8" shows as 7, again only while the user's rating is 0.
			                if(Double.TryParse(serie_info.serie.Rating, out rating)) {
			                    if(track_info != null && track_info.Rating == 0)
				                    display.Rating = (int) rating;
				            }
			                
			                DateTime release_date;
				            if(DateTime.TryParse(serie_info.serie.ReleaseDate, out release_date)) {
				                display.ReleaseDate = release_date;
			                }
			                if(serie_info.serie.persons != null)
			                {
			                    List<string> actorlist = new List<string>();
						        foreach( DatabasePersonInfo person in serie_info.serie.persons ){
						            if( person.Role.Equals("Actor") ){
						                actorlist.Add(person.Name);
						            } else if( person.Role.Equals("Director") ){
						                display.Director = person.Name;
						            }
						        }
						        if(actorlist.Count > 0)
						            display.Actors = actorlist.ToArray();
		                    }
			                if(serie_info.serie.genres != null)
			                {
						        List<string> genrelist = new List<string>();
						        foreach( DatabaseGenreInfo genre in serie_info.serie.genres){
						            genrelist.Add(genre.Name);
						        }
                                if(genrelist.Count >0)
						            display.Genres = genrelist.ToArray();
                            }

		                    // A null or empty poster string adds no cover.
		                    if(!String.IsNullOrEmpty(serie_info.Poster)) {
	                          display.AddCover(new Uri(serie_info.Poster));
		                    }
                        }
		                // Set for any non-null video_info, including types that match neither
		                // branch.
		                invalidate_size = true;
		            }
		        }
		    }
		    
		    if(invalidate_size) { QueueResize(); }
		    if(invalidate_graphics) { QueueDraw(); }
		}
		
		
		#endregion
		
		#region Analyze content background Thread
		
		/// <summary>
		/// Loops until running is cleared, sleeping until a request arrives. Clearing analyze while
		/// holding the lock means several TrackId changes made while a pass is busy collapse into
		/// one rerun. Each stage checks the id before storing its result. On a mismatch, continue
		/// returns to the wait, and because the setter raised analyze it restarts at once with the
		/// new id. The four delegates are created once and reused on every pass.
		/// </summary>
		private void Analyze() {
		    InvokeHandler update_track_info = null;
		    InvokeHandler update_video_info = null;
		    InvokeHandler update_taglib = null;
		    InvokeHandler update_trailer = null;
		    while(running) {
	            try 
	            {
    				lock (mutex) 
    				{
    			        // The loop guards against waking without a request; if analyze is already
    			        // true, no wait happens at all.
    			        while (!analyze) {
    			            Monitor.Wait(mutex);
    			        }
    			        analyze = false;
    			    }
    			    int t_id = -1;
    			    DatabaseTrackInfo t_info = null;
    			    System.Object v_info = null;
    			    SafeUri u = null;

    			    // Copies the id under the lock so the slow lookups below run without holding
    			    // it and don't block the main thread.
    			    lock(this) { 
    			        if(track_id >= 0)
    			            t_id = track_id; 
    			        else { Hyena.Log.Debug("track_id changed, restarting"); continue; }
    			    }
                    
                    // A missing track row ends this pass; the thread waits for the next id.
                    t_info = DatabaseTrackInfo.FindByTrackId(t_id);
                    if(t_info == null) { 
                        Hyena.Log.DebugFormat("could not locate track info for id {0}", t_id); 
                        continue;
                    }
                    
                    lock(this){
    			        if(t_id == track_id)
    			            track_info = t_info;
    			        else { Hyena.Log.Debug("track_id changed, restarting"); continue; }
                    }

                    if(update_track_info == null)
                        update_track_info = delegate {
                            Update(VideoTrackDataChanges.TrackInfo);
                        };
    			    ThreadAssist.ProxyToMain(update_track_info);

        			u = t_info.Uri;    			
        			// This first pass fills in the widget with SearchExtendedInformationFromDB
        			// before the slower-to-finish second pass further down.
        			v_info = DatabaseVideosIdentified.FindIdentifiedElementFromTrackId(t_info.TrackId);
        			
        			if(v_info != null)
        			{
            			ObvaTo.VideoSearch.Instance.SearchExtendedInformationFromDB(v_info);
                        lock(this){
                            if(t_info.TrackId == track_id)
                                video_info = v_info;
                            else { Hyena.Log.Debug("track_id changed, restarting"); continue; }
                        }
                        if(update_video_info == null)
                            update_video_info = delegate {
                                Update(VideoTrackDataChanges.VideoInfo);
                            };
            			ThreadAssist.ProxyToMain(update_video_info);
        			}
                        
        			// Any exception while reading tags counts as no file, and the TagLib stage is
        			// skipped.
        			TagLib.File file = null;
        			try {
            			file = StreamTagger.ProcessUri(u);
            		} catch(Exception) {
            		    file = null;
					}
					if(file != null) {
					    lock(this){
					        if(t_info.TrackId == track_id)
					            this.file = file;
					        else { Hyena.Log.Debug("track_id changed, restarting"); continue; }
					    }
					    if(update_taglib == null)
					        update_taglib = delegate {
					            Update(VideoTrackDataChanges.TagLib);
					        };
        			    ThreadAssist.ProxyToMain(update_taglib);
        			}
        			
                    // Fetches the identified element again and sets its DbId to 0 before calling
                    // SearchExtendedInformation. If that call throws, v_info becomes null, so no
                    // VideoInfo update is sent and no trailer is looked up.
                    v_info = DatabaseVideosIdentified.FindIdentifiedElementFromTrackId(t_info.TrackId);
					if(v_info is DatabaseFilmInfo) {
					    ((DatabaseFilmInfo)v_info).DbId = 0;
					} else if(v_info is DatabaseTVSeasonInfo) {
					    ((DatabaseTVSeasonInfo)v_info).DbId = 0;
					}
					try {
					    v_info = ObvaTo.VideoSearch.Instance.SearchExtendedInformation(v_info);
                    } catch(Exception) {
                        v_info = null;
                    }
					if(v_info != null) {
					    lock(this){
					        if(t_info.TrackId == track_id)
					            video_info = v_info;
					        else { Hyena.Log.Debug("track_id changed, restarting"); continue; }
					    }
        			    if(update_video_info == null)
        			        update_video_info = delegate {
        			            Update(VideoTrackDataChanges.VideoInfo);
        			        };
        			    ThreadAssist.ProxyToMain(update_video_info);
        			}
					
					// Trailers are only looked up for films; an exception while getting the stream
					// is swallowed, so the trailer just stays unset.
					if(v_info is DatabaseFilmInfo) {
					    DatabaseFilmInfo film_info = (DatabaseFilmInfo) v_info;
					    if(film_info.Trailer != null) {
					        try {
						        string trailer_stream = DatabaseFilmInfo.GetTrailerStream(film_info.Trailer.AbsoluteUri);
						        if(!String.IsNullOrEmpty(trailer_stream)) {
						            lock(this){
							            if(t_info.TrackId == track_id)
								            trailer_uri = new Uri(trailer_stream);
							            else { Hyena.Log.Debug("track_id changed, restarting"); continue; }
							        }
							        if(update_trailer == null)
							            update_trailer = delegate {
							                Update(VideoTrackDataChanges.Trailer);
							            };
							        ThreadAssist.ProxyToMain(update_trailer);
    							}
    						} catch(Exception) {}
    					}
    				}
                } catch (ThreadAbortException) 
                {
                    // ResetAbort keeps the abort from ending the thread, so the loop condition
                    // alone decides whether it carries on.
                    Thread.ResetAbort ();
                }
            }
        }
        
        #endregion
	
	    /// <summary>
	    /// The getter reads without locking; the setter takes the viewer lock so the background
	    /// thread sees the new id together with the cleared track_info.
	    /// </summary>
	    public int TrackId {
	        get {
	            return track_id;
	        }
	        
	        set {
	            lock(this) {
	                track_id = value;
	                
	                // Clear the old video's data before the new one loads, so none of it stays on
	                // screen nor takes a rating or cover given to the new one.
	                track_info = null;
	                display.Clear();
	                
	                // The thread is created on the first set and reused for every later id.
	                if(thread == null) {
	                    thread = new System.Threading.Thread(Analyze);
		                thread.Name = "Brarodex background video track analyzer";
		                thread.Priority = ThreadPriority.Normal;
				        
		                running = true;
		                thread.Start ();
	                }
                    // analyze is set before the pulse, so a thread not yet waiting still sees the
                    // request in its while check.
                    lock(mutex){
			            analyze = true;
			            Monitor.Pulse(mutex);
		            }
		        }
		    }
	    }
	}

    /// <summary>
    /// Each value is one bit, so several changes can be combined and passed to Update in a single
    /// call.
    /// </summary>
    [Flags]
    internal enum VideoTrackDataChanges {
        None        = 0,
	    TrackInfo   = 0x0001,
	    TagLib      = 0x0002,
	    VideoInfo   = 0x0004,
	    Trailer     = 0x0008
	}
}
