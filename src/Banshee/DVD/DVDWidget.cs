/*
 * Provides the panel for identifying a DVD: a title search entry with Find and Save buttons,
 * previous/next navigation through the search results, and a scrollable VideoInfoDisplay. A search
 * stores its results in video_infos and resets the index to the first result. UpdateVideoInfo then
 * renders the selected film or TV season, fetching extended details when the result lacks them.
 * Saving raises VideoInfoChanged, and cover changes in the display are re-raised as CoverChanged,
 * so owners read CurrentVideoInfo and CurrentCover from these events.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Banshee.Collection.Database;
using Banshee.MediaProfiles;
using Banshee.ServiceStack;
using Banshee.Networking;
using Banshee.Gui;
using Banshee.Gui.TrackEditor;
using Banshee.Widgets;
using Banshee.Configuration;
using Banshee.Base;

using Gtk;
using Gdk;
using Hyena.Widgets;
using ScrolledWindow = Gtk.ScrolledWindow;

using Mono.Unix;
using Hyena;

using ObvaTo;
using ObvaTo.Widgets;

using Banshee.Collection;

namespace Banshee.DVD
{
public class DVDWidget : VBox
    {
        VideoInfoDisplay video_info_widget;
        TextEntry title_entry;
        Button search_button;
        Button forward_button;
        Button previous_button;
        Label navigate_label;

        /// <summary>
        /// Untyped result list. Entries are expected to be DatabaseFilmInfo or
        /// DatabaseTVSeasonInfo; anything else is kept but never displayed.
        /// </summary>
        ArrayList video_infos;

        Gdk.Pixbuf unknown_pixbuf;

        public EventHandler VideoInfoChanged;
        public EventHandler CoverChanged;

        uint current_video_index;
        /// <summary>
        /// The setter accepts only an index below the result count. Because the index is unsigned,
        /// Previous at index 0 wraps to uint.MaxValue and is rejected. With 3 results at index 2,
        /// Forward tries 3, which fails 3 &gt; 3, so the index stays 2. The button sensitivity
        /// below is recomputed even when a value is rejected.
        /// </summary>
        uint CurrentVideoIndex {
            get { return current_video_index; }
            set
            {
                if (video_infos != null) {
                    lock (video_infos) {
                        if (video_infos != null && video_infos.Count > value) {
                            current_video_index = value;
                            navigate_label.Text = String.Format ("{0} / {1}", current_video_index + 1, video_infos.Count);
                            UpdateVideoInfo ();
                        }

                        previous_button.Sensitive = true;
                        forward_button.Sensitive = true;
                        if (current_video_index == 0)
                            previous_button.Sensitive = false;
                        // With an empty list, Count - 1 is -1, so index 0 still disables Forward.
                        if (current_video_index >= video_infos.Count -1)
                            forward_button.Sensitive = false;
                    }
                }
            }
        }

        ArrayList VideoInfos {
            get {
                return video_infos;
            }
            // Assigning a list always restarts at the first entry. Navigation controls appear only
            // when there is more than one result. Assigning null clears the list but leaves the
            // controls and the display as they were.
            set {
                current_video_index = 0;
                video_infos = value;
                if (video_infos != null) {
                    if (video_infos.Count > 1) {
                        previous_button.Visible = true;
                        forward_button.Visible = true;
                        forward_button.Sensitive = true;
                        previous_button.Sensitive = false;
                        navigate_label.Text = String.Format ("{0} / {1}", current_video_index + 1, video_infos.Count);
                        navigate_label.Visible = true;
                    } else {
                        previous_button.Visible = false;
                        forward_button.Visible = false;
                        forward_button.Sensitive = false;
                        previous_button.Sensitive = false;
                        navigate_label.Visible = false;
                    }
                    UpdateVideoInfo ();
                }
            }
        }

        public object CurrentVideoInfo {
            get {
                if (video_infos != null) {
                    lock (video_infos) {
                        // Returns null when there is no list or the index is past its end, for
                        // example after an empty search.
                        if (video_infos != null && video_infos.Count > current_video_index)
                            return video_infos[(int)current_video_index];
                        else
                            return null;
                    }
                } else {
                    return null;
                }
            }
            // Wraps a single known item into a one-element list, which hides navigation. A null
            // assignment is ignored and keeps the current list.
            set {
                if( value != null ){
                    ArrayList array = new ArrayList();
                    array.Add( value );
                    VideoInfos = array;
                }
            }
        }

        public Gdk.Pixbuf CurrentCover {
            get { return video_info_widget.CurrentCover; }
        }



        public DVDWidget() {
            unknown_pixbuf = IconThemeUtils.LoadIcon (24, "unknown-cover");
            BuildWidget ();
        }


        /// <summary>
        /// Resets the panel to the "unknown DVD" placeholder cover and help text. It also drops any
        /// search results, so CurrentVideoInfo becomes null.
        /// </summary>
        public void Clear () {
            VideoInfos = null;
            
            title_entry.Text = "";
            video_info_widget.Clear ();
            video_info_widget.AddCover (this.unknown_pixbuf);

            video_info_widget.Title = Catalog.GetString ("Unknown DVD");
            video_info_widget.Synopsis = Catalog.GetString ("Please help us identifying that DVD by typing the title in the search field above and then click on the Find button.\n \nWhen you found the proper movie, click on the Save button.\n \nYou can then click on the Backup button if you want to import that DVD in your Video Library.\n \nThanks for your help !");
        }


        void BuildWidget ()
		{
            VBox vbox = new VBox(false, 5);

            // Search area
            HBox hbox = new HBox(false, 5);

            title_entry = new TextEntry ();
            
            search_button = new Button (Stock.Find);
            Button save_button = new Button (Stock.Save);

            title_entry.Activated += OnSearchButtonClicked;
            search_button.Clicked += OnSearchButtonClicked;
            save_button.Clicked += OnSaveButtonClicked;

            hbox.PackStart (title_entry, false, false, 0);
            hbox.PackStart (search_button, false, false, 0);
            hbox.PackStart (save_button, false, false, 0);



            HBox navigate_hbox = new HBox ();

            forward_button = new Button (Stock.GoForward);
            previous_button = new Button (Stock.GoBack);

            navigate_label = new Label ();

            forward_button.Clicked += OnForwardButtonClicked;
            previous_button.Clicked += OnPreviousButtonClicked;

            // NoShowAll keeps the ShowAll call at the end of BuildWidget from revealing the
            // navigation widgets; only the VideoInfos setter makes them visible.
            forward_button.NoShowAll = true;
            forward_button.Sensitive = false;

            previous_button.NoShowAll = true;
            previous_button.Sensitive = false;

            navigate_label.NoShowAll = true;


            navigate_hbox.PackStart (previous_button, false, false, 0);
            navigate_hbox.PackStart (navigate_label, true, true, 0);
            navigate_hbox.PackStart (forward_button, false, false, 0);

            vbox.PackStart (hbox, false, false, 0);
            vbox.PackStart (navigate_hbox, false, false, 0);

            Gtk.Alignment alignment = new Alignment (0.5f, 0.5f, 0.0f, 0.0f);
            alignment.Add (vbox);
            
            video_info_widget = new VideoInfoDisplay ();
            video_info_widget.CoverChanged += OnCoverChanged;
            
            ScrolledWindow scrolled_window = new ScrolledWindow () { HscrollbarPolicy = PolicyType.Automatic, VscrollbarPolicy = PolicyType.Automatic };
            
            Viewport viewport = new Viewport () { ShadowType = Gtk.ShadowType.None };
            viewport.Add (video_info_widget);
			scrolled_window.Add (viewport);

			PackStart (alignment, false, false, 10);
			PackStart (scrolled_window, true, true, 0);

            // Clear runs once every child exists, because it writes to title_entry and
            // video_info_widget.
            Clear ();
            ShowAll ();
        }

        void OnCoverChanged (object o, EventArgs args) {
            if (CoverChanged != null)
                CoverChanged (this, new EventArgs ());
        }
        
        void OnSaveButtonClicked (object o, EventArgs args) {
            if (VideoInfoChanged != null)
                VideoInfoChanged (this, new EventArgs ());
        }
        
        void OnForwardButtonClicked (object o, EventArgs args)
        {
            CurrentVideoIndex++;
        }

        void OnPreviousButtonClicked (object o, EventArgs args)
        {
            CurrentVideoIndex--;
        }

        void OnSearchButtonClicked (object o, EventArgs args) {
            Log.DebugFormat ("search movie with hint {0}", title_entry.Text);

            // Both pressing Enter in the entry and clicking Find arrive here. A failed search is
            // only logged, and the previous results stay in place.
            try {
                VideoInfos = VideoSearch.Instance.SearchAll(title_entry.Text, VideoNature.MOVIE);
            } catch (Exception e) {
                Log.ErrorFormat ("OnSearchButtonClicked failed: {0}", e.Message);
            }

            // The VideoInfos setter has already rendered the first result, so this call usually
            // returns early on the VideoID check.
            UpdateVideoInfo ();
        }

        private void UpdateVideoInfo ()
		{
            if (CurrentVideoInfo == null)
                return;
            if (CurrentVideoInfo is DatabaseFilmInfo) {
                DatabaseFilmInfo video_info = CurrentVideoInfo as DatabaseFilmInfo;

                double duration = 0.0d;

                // Extended details are fetched only when the synopsis, poster or backdrop is
                // missing. A failure is logged and the partial result is shown as it is.
                if (String.IsNullOrEmpty (video_info.Synopsis) || video_info.Poster == null || video_info.Backdrop == null) {
                    try {
                        video_info = VideoSearch.Instance.SearchExtendedInformation (video_info) as DatabaseFilmInfo;
                    } catch (Exception e) {
                        Log.DebugFormat ("got an exception while fetching extended information : {0}", e.Message);
                    }
                }

                // The IMDb id is the display's identity check: re-selecting the film already shown
                // leaves the widget untouched, so its covers are not reloaded.
                if (video_info_widget.VideoID == video_info.ImdbId) {
                    return;
                }

                video_info_widget.Clear ();

                // The search text is filled in only when the user has not typed one, so a user's
                // query is never overwritten.
                if (String.IsNullOrEmpty (title_entry.Text))
                    title_entry.Text = video_info.Title;
                video_info_widget.Title = video_info.Title;

                video_info_widget.Synopsis = video_info.Synopsis;
                video_info_widget.Rating = video_info.Rating;
                video_info_widget.VideoID = video_info.ImdbId;

                DateTime date;
                if (DateTime.TryParse (video_info.ReleaseDate, out date))
                    video_info_widget.ReleaseDate = date;


                // Runtime is parsed as minutes, so "120" becomes a duration of 2:00:00.
                // Unparseable dates and runtimes are skipped rather than shown as zero.
                if (Double.TryParse (video_info.Runtime, out duration))
                    video_info_widget.Duration = TimeSpan.FromMinutes (duration);

                // Only "Actor" and "Director" roles are used. If several directors are listed, the
                // last one seen is what the display keeps.
                if (video_info.persons != null) {
                    List<string> actors = new List<string>();
                    foreach (DatabasePersonInfo person in video_info.persons) {
                        if (person.Role.Equals ("Actor"))
                            actors.Add (person.Name);
                        else if (person.Role.Equals ("Director")) {
                            video_info_widget.Director = person.Name;
                        }
                    }

                    if (actors.Count>0)
                        video_info_widget.Actors = actors.ToArray();
                }

                if (video_info.genres != null) {
                    List<string> genres = new List<string>();
                    foreach (DatabaseGenreInfo genre in video_info.genres) {
                        genres.Add (genre.Name);
                    }

                    if (genres.Count>0)
                        video_info_widget.Genres = genres.ToArray();
                }
                
                // A full list of posters is preferred over the single Poster; backdrops below
                // follow the same rule.
                if (video_info.Posters != null) {
                    foreach (String poster in video_info.Posters)
                        video_info_widget.AddCover (new Uri (poster));
                } else if (video_info.Poster != null) {
                    video_info_widget.AddCover (new Uri (video_info.Poster.AbsoluteUri));
                }
                
                if (video_info.Backdrops != null) {
                    foreach (String backdrop in video_info.Backdrops)
                        video_info_widget.AddBackdrop (new Uri (backdrop));
                } else if (video_info.Backdrop != null) {
                    video_info_widget.AddBackdrop (new Uri (video_info.Backdrop.AbsoluteUri));
                }

            }
            
            // This is a separate check rather than an else branch: a film result does not match
            // it, so only TV season results render here.
            if( CurrentVideoInfo is DatabaseTVSeasonInfo ) {
                DatabaseTVSeasonInfo video_info = CurrentVideoInfo as DatabaseTVSeasonInfo;

                if (String.IsNullOrEmpty (video_info.Title) ||
                    video_info.Poster == null)
                {
                    try {
                        video_info = VideoSearch.Instance.SearchExtendedInformation (video_info) as DatabaseTVSeasonInfo;
                    } catch (Exception e) {
                        Log.DebugFormat ("got an exception while fetching extended information : {0}", e.Message);
                    }
                }

                // TV seasons are identified by their TheTVDB id, converted to a string so it can
                // share VideoID with the IMDb ids used for films.
                if (video_info_widget.VideoID == video_info.TheTVDBID.ToString ()) {
                    return;
                }
                
                video_info_widget.Clear ();

                if (String.IsNullOrEmpty (title_entry.Text))
                    title_entry.Text = video_info.serie.Name;
                
                video_info_widget.Title = video_info.serie.Name;
                if (video_info.Poster != null)
                    video_info_widget.AddCover (new Uri (video_info.Poster));

                video_info_widget.Synopsis = video_info.serie.Synopsis;
                video_info_widget.VideoID = video_info.TheTVDBID.ToString ();

                double rating;
                // The series rating is parsed as a double and truncated, so "7.8" is shown as 7.
                if (Double.TryParse (video_info.serie.Rating, out rating))
                    video_info_widget.Rating = (int)rating;

                DateTime date;
                if (DateTime.TryParse (video_info.serie.ReleaseDate, out date))
                    video_info_widget.ReleaseDate = date;

                if (video_info.serie.persons != null) {
                    List<string> actors = new List<string>();
                    foreach (DatabasePersonInfo person in video_info.serie.persons) {
                        if (person.Role.Equals ("Actor"))
                            actors.Add (person.Name);
                        else if (person.Role.Equals ("Director")) {
                            video_info_widget.Director = person.Name;
                        }
                    }

                    if (actors.Count > 0)
                        video_info_widget.Actors = actors.ToArray ();
                }

                if (video_info.serie.genres != null) {
                    List<string> genres = new List<string> ();
                    foreach (DatabaseGenreInfo genre in video_info.serie.genres) {
                        genres.Add (genre.Name);
                    }

                    if (genres.Count>0)
                        video_info_widget.Genres = genres.ToArray();
                }
            }
		}
    }
}
