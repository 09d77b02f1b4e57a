using System;

using Gtk;

using Mono.Unix;

using Banshee.Collection.Database;
using Banshee.Gui.TrackEditor;

using ObvaTo;

namespace Banshee.VideoIdentifier
{
    /// <summary>
    /// Recategorization for TV shows: the list store holds the series found, each in an episode
    /// object with no episode data (as the TV search gives them); the season and episode widget
    /// then offers the chosen series' episodes.
    /// </summary>
    public class TVShowsReCategorizationActions : VideoReCategorizationAction
    {
        public TVShowsReCategorizationActions (VideoReCategorizationActionSwitcher action_switch)
            : base (action_switch)
        {
            list_store = new ListStore (typeof (DatabaseTVEpisodeInfo));
            year_data_func = ExtractYear;
            title_data_func = ExtractTitle;
        }

        internal override bool GetInfoFromTrack (EditorTrackInfo track)
        {
            // The season the video was identified as, null when it is no TV show.
            Item = DatabaseVideosIdentified.FindIdentifiedElementFromTrackId (DbTrack.TrackId) as DatabaseTVSeasonInfo;
            return base.GetInfoFromTrack (track);
        }

        internal override void AppendValuesToStore (object item)
        {
            list_store.AppendValues (item);
        }

        private void ExtractTitle (TreeViewColumn tree_column, CellRenderer cell,
                            TreeModel tree_model, TreeIter iter)
        {
            DatabaseTVEpisodeInfo episode = (DatabaseTVEpisodeInfo) Store.GetValue (iter, 0);
            ((CellRendererText)cell).Text = episode.serie.Name;
        }

        private void ExtractYear (TreeViewColumn tree_column, CellRenderer cell,
                            TreeModel tree_model, TreeIter iter)
        {
            DatabaseTVEpisodeInfo episode = (DatabaseTVEpisodeInfo) Store.GetValue (iter, 0);
            string release_date = episode.serie.ReleaseDate;
            ((CellRendererText)cell).Text = (release_date != null && release_date.Length > 5) ?
                release_date.Substring (0, 4) : GetStringNoYear ();
        }

        internal override string GetTitleFromItem ()
        {
            DatabaseTVSeasonInfo season = Item as DatabaseTVSeasonInfo;
            if (season == null) {
                return "";
            }
            DatabaseTVSerieInfo serie = season.serie ?? DatabaseTVSerieInfo.FindById (season.SeriesID);
            return serie == null ? "" : String.Format (Catalog.GetString ("{0} - Season {1}"), serie.Name, season.SeasonNumber);
        }

        internal override string GetTitleFromSelectedItem ()
        {
            DatabaseTVEpisodeInfo episode = SelectedItem as DatabaseTVEpisodeInfo;
            return episode == null ? "" : episode.serie.Name;
        }

        internal override string GetStringNoTitleFound ()
        {
            return Catalog.GetString ("We couldn't find the title of the TV Show you entered on the Internet.");
        }

        internal override string GetStringNoTitleSelected ()
        {
            return Catalog.GetString ("No TV Show selected");
        }

        internal override string GetStringNoTitleSelectedExtended ()
        {
            return Catalog.GetString ("Please select a TV Show on the list or press Cancel to exit.");
        }

        /// <summary>
        /// The series' seasons and episodes are looked up and offered; accepting waits for an
        /// episode to be chosen.
        /// </summary>
        internal override void OnSelected (TreePath [] paths)
        {
            base.OnSelected (paths);
            DatabaseTVEpisodeInfo episode = SelectedItem as DatabaseTVEpisodeInfo;
            if (episode == null) {
                return;
            }
            VideoSearch.Instance.GetMoreInfo (episode);
            action_switch.SeasonEpisodeWidget.Fill (episode.serie);
            Page.ActivateSeasonEpisode ();
        }

        /// <summary>
        /// The video becomes the episode chosen in the season and episode widget.
        /// </summary>
        internal override bool PerformExtendedAction (object selected_item)
        {
            DatabaseTVEpisodeInfo chosen = action_switch.SeasonEpisodeWidget.SelectedEpisode;
            DatabaseTVEpisodeInfo serie_result = selected_item as DatabaseTVEpisodeInfo;
            if (chosen == null || serie_result == null) {
                return false;
            }
            chosen.serie = serie_result.serie;
            // Marks the video as a TV show.
            VideoSearch.Instance.FetchIdentificationFromUri (DbTrack.Uri, action_switch.Video, chosen.serie);
            return base.PerformExtendedAction (chosen);
        }
    }
}
