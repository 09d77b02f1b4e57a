                              /*
                               * Film version of the video re-categorization actions. It fills the
                               * base class's list store with DatabaseFilmInfo rows and supplies
                               * the cell data functions, title lookups and messages the base UI
                               * uses. GetInfoFromTrack loads the film the track is currently
                               * identified as and hides the season and episode controls before the
                               * base handling runs. Rows respond to double-click, and selecting
                               * one turns on the page's accept-categorization control.
                               */
                              using System;

using Gtk;

using Mono.Unix;

using Hyena.Widgets;

using Banshee.Base;
using Banshee.Gui;
using Banshee.Widgets;
using Banshee.Sources;
using Banshee.Services;
using Banshee.Gui.TrackEditor;
using Banshee.Gui.Widgets;
using Banshee.Collection;
using Banshee.Collection.Database;
using Banshee.ServiceStack;

namespace Banshee.VideoIdentifier
{
    public class FilmReCategorizationActions : VideoReCategorizationAction
    {
        public FilmReCategorizationActions (VideoReCategorizationActionSwitcher action_switch)
            : base (action_switch)
        {
            // A single column holds the film object itself; both data functions below read column
            // 0 and render from it.
            list_store = new ListStore (typeof (DatabaseFilmInfo));
            year_data_func = ExtractYear;
            title_data_func = ExtractTitle;
        }
        
        internal override bool GetInfoFromTrack (EditorTrackInfo track)
        {
            // The film the video was identified as; null when it is no film, and GetTitleFromItem
            // then returns an empty string.
            Item = DatabaseVideosIdentified.FindIdentifiedElementFromTrackId (DbTrack.TrackId) as DatabaseFilmInfo;
            
            Page.HideSeasonEpisode ();

            return base.GetInfoFromTrack (track);
        }
        
        #region -- feed the store --

        /// <summary>
        /// Each search result is appended whole into that single column.
        /// </summary>
        internal override void AppendValuesToStore (object item)
        {
            list_store.AppendValues (item);
        }

        private void ExtractTitle (TreeViewColumn tree_column, CellRenderer cell,
                            TreeModel tree_model, TreeIter iter)
        {
            // The row is read from Store at iter, not from the tree_model argument.
            DatabaseFilmInfo film = (DatabaseFilmInfo) Store.GetValue (iter, 0);
            ((CellRendererText)cell).Text = film.Title;
        }

        private void ExtractYear (TreeViewColumn tree_column, CellRenderer cell,
                            TreeModel tree_model, TreeIter iter)
        {
            DatabaseFilmInfo film = (DatabaseFilmInfo) Store.GetValue (iter, 0);

            // Starts as the no-year text, so films without a usable ReleaseDate still show
            // something.
            string year_str = GetStringNoYear ();
            
            // The year leads ReleaseDate, a whole date ("1999-03-31") or the year alone ("1999");
            // shorter dates keep the no-year text.
            if(film.ReleaseDate.Length >= 4) {
                year_str = film.ReleaseDate.Substring (0, 4);
            }
            
            ((CellRendererText)cell).Markup = year_str;
        }

        #endregion

        #region -- get data from selected items --

        /// <summary>
        /// Title of the film loaded by GetInfoFromTrack, or an empty string when there is none.
        /// </summary>
        internal override string GetTitleFromItem ()
        {
            string title = "";
            
            if (Item != null) {
                DatabaseFilmInfo film = Item as DatabaseFilmInfo;
                title = film.Title;
            }
            
            return title;
        }

        /// <summary>
        /// Title of the row chosen in the list, or an empty string when nothing is selected.
        /// </summary>
        internal override string GetTitleFromSelectedItem ()
        {
            string title = "";
            
            if (selected_item != null) {
                DatabaseFilmInfo film = SelectedItem as DatabaseFilmInfo;
                title = film.Title;
            }
            
            return title;
        }
        #endregion

        #region -- Strings --

        /// <summary>
        /// These messages go through Catalog.GetString, so they appear in the user's language.
        /// </summary>
        internal override string GetStringNoTitleFound ()
        {
            return Catalog.GetString ("We couldn't find the title of the Movie you entered on the Internet.");
        }

        internal override string GetStringNoTitleSelected ()
        {
            return Catalog.GetString ("No Film selected");
        }

        internal override string GetStringNoTitleSelectedExtended ()
        {
            return Catalog.GetString ("Please select a Film on the list or press Cancel to exit.");
        }

        #endregion

        #region -- some override --

        internal override bool IsSensitiveToDoubleClick {
            // Reports that rows respond to double-click; the base class decides what that does.
            get { return true; }
        }
        
        internal override bool PerformExtendedAction (object selected_item)
        {
            // Adds nothing beyond the base action.
            return base.PerformExtendedAction (selected_item);
        }

        internal override void OnSelected (TreePath [] paths)
        {
            // After the base selection handling, the page's accept control is enabled for the
            // chosen film.
            base.OnSelected (paths);
            Page.SetAcceptCategorizationOn ();
        }
        #endregion
    }
}
