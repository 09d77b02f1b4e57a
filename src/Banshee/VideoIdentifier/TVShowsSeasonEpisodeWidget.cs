/*
 * Two linked combo boxes choose a season and then one of its episodes. The seasons and episodes
 * lists mirror the combo rows index for index, so a combo's Active index picks the matching
 * database object directly.
 */
using System;
using System.Collections.Generic;

using Gtk;

using Mono.Unix;

using Banshee.Collection.Database;

namespace Banshee.VideoIdentifier
{
    /// <summary>
    /// The season and episode chooser of a TV show: the TV action fills it with the chosen
    /// series' seasons, and choosing an episode lets the screen accept it.
    /// </summary>
    public class TVShowsSeasonEpisodeWidget : HBox
    {
        VideoReCategorizationActionSwitcher actions;
        ComboBox season_combo_box;
        ComboBox episode_combo_box;
        List<DatabaseTVSeasonInfo> seasons = new List<DatabaseTVSeasonInfo> ();
        List<DatabaseTVEpisodeInfo> episodes = new List<DatabaseTVEpisodeInfo> ();

        public TVShowsSeasonEpisodeWidget (VideoReCategorizationActionSwitcher actions) : base (false, 6)
        {
            this.actions = actions;
            // Registers itself with the action switcher, which is how the TV action reaches this
            // widget to fill or reset it.
            actions.SeasonEpisodeWidget = this;

            season_combo_box = ComboBox.NewText ();
            season_combo_box.Changed += OnSeasonChanged;
            episode_combo_box = ComboBox.NewText ();
            episode_combo_box.Changed += OnEpisodeChanged;

            PackStart (new Label (Catalog.GetString ("Season:")), false, false, 0);
            PackStart (season_combo_box, false, false, 0);
            PackStart (new Label (Catalog.GetString ("Episode:")), false, false, 0);
            PackStart (episode_combo_box, true, true, 0);
            // Starts empty and insensitive until the action calls SetActive.
            SetInactive ();
        }

        /// <summary>
        /// The episode chosen, null when none is.
        /// </summary>
        internal DatabaseTVEpisodeInfo SelectedEpisode {
            get {
                int index = episode_combo_box.Active;
                // Active is -1 when nothing is chosen; the bounds check also covers an index left
                // over after the episode list was cleared.
                return index >= 0 && index < episodes.Count ? episodes [index] : null;
            }
        }

        /// <summary>
        /// Offers the series' seasons, in their order.
        /// </summary>
        internal void Fill (DatabaseTVSerieInfo serie)
        {
            Clear ();
            if (serie == null || serie.seasons == null) {
                return;
            }
            // Season numbers are the dictionary keys, sorted so rows follow number order. Keys 3,
            // 1, 2 give the rows Season 1, Season 2 and Season 3, and seasons holds them in that
            // same order.
            List<int> numbers = new List<int> (serie.seasons.Keys);
            numbers.Sort ();
            foreach (int number in numbers) {
                seasons.Add (serie.seasons [number]);
                season_combo_box.AppendText (String.Format (Catalog.GetString ("Season {0}"), number));
            }
        }

        public void SetActive ()
        {
            Sensitive = true;
        }

        public void SetInactive ()
        {
            Clear ();
            Sensitive = false;
        }

        void Clear ()
        {
            ClearEpisodes ();
            seasons.Clear ();
            ((ListStore) season_combo_box.Model).Clear ();
        }

        void ClearEpisodes ()
        {
            episodes.Clear ();
            ((ListStore) episode_combo_box.Model).Clear ();
        }

        void OnSeasonChanged (object o, EventArgs args)
        {
            // Episodes are rebuilt on every season change; a -1 index or a season without an
            // episode list leaves them empty.
            ClearEpisodes ();
            int index = season_combo_box.Active;
            if (index < 0 || index >= seasons.Count || seasons [index].episodes == null) {
                return;
            }
            foreach (DatabaseTVEpisodeInfo episode in seasons [index].episodes) {
                episodes.Add (episode);
                // Rows read like 03 - Name: the number is zero-padded to two digits, and episodes
                // keep the season's own order.
                episode_combo_box.AppendText (String.Format ("{0:00} - {1}", episode.episode_number, episode.episode_name));
            }
        }

        void OnEpisodeChanged (object o, EventArgs args)
        {
            if (SelectedEpisode != null) {
                actions.SetAcceptCategorizationOn ();
            }
        }
    }
}
