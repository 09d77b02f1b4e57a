/*
 * Connects one screen to the two recategorization actions. A public constructor records either a
 * track-editor page or a manual identifier dialog, and the shared private constructor builds a
 * film action and a TV-show action, starting on the film one. GetInfoFromTrack must run first: it
 * loads the track's identification row, which Video, Categorize and UnCategorize then use, and it
 * picks the action. The actions call back through the screen methods at the end, which forward to
 * whichever screen was given.
 */
using System;

using Gtk;

using Banshee.Collection;
using Banshee.Collection.Database;
using Banshee.Gui.TrackEditor;

using ObvaTo;

namespace Banshee.VideoIdentifier
{
    /// <summary>
    /// Serves one screen, the track editor's video page or the manual identifier dialog: holds the
    /// edited video and picks the action for its type (a film or a TV show), and hands what the
    /// actions show on to that screen.
    /// </summary>
    public class VideoReCategorizationActionSwitcher
    {
        VideoReCategorizationPage page;
        ManualIdentifierDialog dialog;

        FilmReCategorizationActions film_action;
        TVShowsReCategorizationActions tvshow_action;
        VideoReCategorizationAction current_action;
        VideoNature current_video_nature = VideoNature.Film;

        public VideoReCategorizationActionSwitcher (VideoReCategorizationPage page) : this ()
        {
            this.page = page;
        }

        public VideoReCategorizationActionSwitcher (ManualIdentifierDialog dialog) : this ()
        {
            this.dialog = dialog;
        }

        /// <summary>
        /// Both public constructors chain here, so the actions exist before the page or dialog is
        /// assigned; the other of those two fields stays null.
        /// </summary>
        VideoReCategorizationActionSwitcher ()
        {
            film_action = new FilmReCategorizationActions (this);
            tvshow_action = new TVShowsReCategorizationActions (this);
            current_action = film_action;
        }

        internal VideoReCategorizationAction CurrentAction {
            get { return current_action; }
        }

        internal VideoNature CurrentVideoNature {
            get { return current_video_nature; }
        }

        internal DatabaseTrackInfo DbTrack { get; private set; }

        /// <summary>
        /// The edited track's identification row.
        /// </summary>
        internal DatabaseVideosIdentified Video { get; private set; }

        internal DatabaseVideosIdentified VideoIdentified {
            get { return Video; }
        }

        internal TVShowsSeasonEpisodeWidget SeasonEpisodeWidget { get; set; }

        internal object SelectedItem {
            get { return current_action.SelectedItem; }
            set { current_action.SelectedItem = value; }
        }

        /// <summary>
        /// The window a message of the actions goes over.
        /// </summary>
        internal Window Window {
            get { return page != null ? page.Dialog : (Window) dialog; }
        }

        /// <summary>
        /// False when the track is no video of the library. Otherwise the video's row is read,
        /// its cleaned file name becomes the search text, and the action of its type fills the
        /// screen.
        /// </summary>
        internal bool GetInfoFromTrack (EditorTrackInfo track)
        {
            // Rejects anything that is not a stored track with an id above zero, a URI and a video
            // stream; the page then hides itself.
            DbTrack = track.SourceTrack as DatabaseTrackInfo;
            if (DbTrack == null || DbTrack.TrackId <= 0 || DbTrack.Uri == null ||
                (DbTrack.MediaAttributes & TrackMediaAttributes.VideoStream) == 0) {
                return false;
            }

            // Fetches or creates the row. Both search strings restart from the cleaned file name,
            // so earlier edits to the search text are dropped.
            Video = DatabaseVideosIdentified.FetchOrCreate (DbTrack.TrackId);
            Video.InitialString = VideoSearch.Instance.CleanVideoName (DbTrack.Uri.AbsolutePath, true);
            Video.CurrentString = Video.InitialString;

            // Any stored type but TVShow opens on the film action, including an uncategorized
            // video.
            VideoNature nature = Video.Type == VideoNature.TVShow ? VideoNature.TVShow : VideoNature.Movie;
            SetCurrentVideoNature (nature);
            // On the page, a changed type-list index fires its change handler, which switches
            // again by index and rebinds the tree view to the action's store and cell functions.
            SetTypeActive ((int) nature);
            // Runs last, so the chosen action clears its store and, for TV shows, reads the
            // identified season.
            return current_action.GetInfoFromTrack (track);
        }

        internal void SetCurrentVideoNature (VideoNature nature)
        {
            // Any nature other than TVShow collapses to Movie, so only these two actions are ever
            // current.
            current_video_nature = nature == VideoNature.TVShow ? VideoNature.TVShow : VideoNature.Movie;
            current_action = current_video_nature == VideoNature.TVShow ? (VideoReCategorizationAction) tvshow_action : film_action;
            if (current_action == tvshow_action) {
                // The season and episode widget is shown but stays inactive until a series row is
                // selected.
                ShowSeasonEpisode ();
                InactivateSeasonEpisode ();
            } else {
                HideSeasonEpisode ();
            }
        }

        /// <summary>
        /// The index of the type list, which lists the types from VideoNature.Film on.
        /// </summary>
        internal void SetCurrentVideoNature (int index)
        {
            // Index 0 becomes (VideoNature)1 and index 1 becomes (VideoNature)2; the page's
            // SetTypeActive subtracts one to get the index back.
            SetCurrentVideoNature ((VideoNature) (index + 1));
        }

        internal void OnSelected (TreePath [] paths)
        {
            current_action.OnSelected (paths);
        }

        internal void Categorize ()
        {
            // The flag is saved at once rather than with the editor's save. Only the page has a
            // lower panel to show again; the dialog has no counterpart.
            Video.NeverIdentify = false;
            Video.Save ();
            if (page != null) {
                page.ShowDown ();
            }
        }

        internal void UnCategorize ()
        {
            Video.NeverIdentify = true;
            Video.Save ();
            if (page != null) {
                page.HideDown ();
            }
        }

        #region -- the screen --

        internal void HideSeasonEpisode ()
        {
            // Each screen method forwards to the page when one was given, otherwise to the dialog.
            if (page != null) page.HideSeasonEpisode (); else dialog.HideSeasonEpisode ();
        }

        internal void ShowSeasonEpisode ()
        {
            if (page != null) page.ShowSeasonEpisode (); else dialog.ShowSeasonEpisode ();
        }

        internal void ActivateSeasonEpisode ()
        {
            if (page != null) page.ActivateSeasonEpisode (); else dialog.ActivateSeasonEpisode ();
        }

        internal void InactivateSeasonEpisode ()
        {
            if (page != null) page.InactivateSeasonEpisode (); else dialog.InactivateSeasonEpisode ();
        }

        internal void SetMoreInformationOn ()
        {
            if (page != null) page.SetMoreInformationOn (); else dialog.SetMoreInformationOn ();
        }

        internal void SetAcceptCategorizationOn ()
        {
            if (page != null) page.SetAcceptCategorizationOn (); else dialog.SetAcceptCategorizationOn ();
        }

        internal void SetTypeActive (int active)
        {
            if (page != null) page.SetTypeActive (active); else dialog.SetTypeActive (active);
        }

        internal void SetTitle (string title)
        {
            if (page != null) page.SetTitleLabel (title); else dialog.SetTitleEntry (title);
        }

        #endregion
    }
}
