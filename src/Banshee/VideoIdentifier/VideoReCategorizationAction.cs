using System;
using System.Collections;

using Gtk;

using Mono.Unix;

using Hyena.Widgets;

using Banshee.Collection.Database;
using Banshee.Gui.TrackEditor;

using ObvaTo;

namespace Banshee.VideoIdentifier
{
    /// <summary>
    /// What a screen does for one video type: searches the titles into its store, shows them
    /// through its cell data functions, and identifies the video as the chosen one.
    /// </summary>
    public abstract class VideoReCategorizationAction
    {
        protected VideoReCategorizationActionSwitcher action_switch;
        protected ListStore list_store;
        protected TreeCellDataFunc year_data_func;
        protected TreeCellDataFunc title_data_func;
        protected object selected_item;

        public VideoReCategorizationAction (VideoReCategorizationActionSwitcher action_switch)
        {
            this.action_switch = action_switch;
        }

        internal ListStore Store {
            get { return list_store; }
        }

        internal TreeCellDataFunc YearDataFunc {
            get { return year_data_func; }
        }

        internal TreeCellDataFunc TitleDataFunc {
            get { return title_data_func; }
        }

        /// <summary>
        /// What the video is identified as; null when it is not.
        /// </summary>
        internal object Item { get; set; }

        internal object SelectedItem {
            get { return selected_item; }
            set { selected_item = value; }
        }

        protected DatabaseTrackInfo DbTrack {
            get { return action_switch.DbTrack; }
        }

        /// <summary>
        /// The screen the action fills, through the switcher that serves it.
        /// </summary>
        protected VideoReCategorizationActionSwitcher Page {
            get { return action_switch; }
        }

        /// <summary>
        /// Empties the results of another video.
        /// </summary>
        internal virtual bool GetInfoFromTrack (EditorTrackInfo track)
        {
            list_store.Clear ();
            selected_item = null;
            return true;
        }

        internal abstract void AppendValuesToStore (object item);

        internal string GetStringNoYear ()
        {
            return Catalog.GetString ("Unknown");
        }

        internal abstract string GetTitleFromItem ();
        internal abstract string GetTitleFromSelectedItem ();
        internal abstract string GetStringNoTitleFound ();
        internal abstract string GetStringNoTitleSelected ();
        internal abstract string GetStringNoTitleSelectedExtended ();

        internal virtual bool IsSensitiveToDoubleClick {
            get { return false; }
        }

        /// <summary>
        /// Identifies the video as the chosen element, with its details from the web, and shows
        /// its title. False when it can't be written.
        /// </summary>
        internal virtual bool PerformExtendedAction (object selected_item)
        {
            object element = VideoSearch.Instance.SearchExtendedInformation (selected_item) ?? selected_item;
            VideoSearch.Instance.FetchIdentificationFromUri (DbTrack.Uri, action_switch.Video, element);
            if (!VideoSearch.Instance.WriteResult (DbTrack, element, action_switch.Video)) {
                return false;
            }

            Item = element;
            Page.SetTitle (GetTitleFromSelectedItem ());
            if (DbTrack.PrimarySource != null) {
                DbTrack.PrimarySource.NotifyTracksChanged ();
            }
            return true;
        }

        internal virtual void OnSelected (TreePath [] paths)
        {
            TreeIter iter;
            if (list_store.GetIter (out iter, paths [0])) {
                selected_item = list_store.GetValue (iter, 0);
                Page.SetMoreInformationOn ();
            }
        }

        /// <summary>
        /// Searches the video's search text.
        /// </summary>
        internal void OnSearchButtonClicked ()
        {
            OnSearchButtonClicked (action_switch.Video == null ? "" : action_switch.Video.CurrentString);
        }

        /// <summary>
        /// Lists the titles of the action's type that the web services find for the text; none
        /// brings a message.
        /// </summary>
        internal void OnSearchButtonClicked (string text)
        {
            list_store.Clear ();
            selected_item = null;
            if (String.IsNullOrEmpty (text)) {
                return;
            }

            ArrayList results = VideoSearch.Instance.SearchAll (text, action_switch.CurrentVideoNature);
            foreach (object result in results) {
                AppendValuesToStore (result);
            }

            if (results.Count == 0) {
                HigMessageDialog.RunHigMessageDialog (action_switch.Window, DialogFlags.Modal,
                    MessageType.Info, ButtonsType.Ok, GetStringNoTitleFound (), text);
            }
        }
    }
}
