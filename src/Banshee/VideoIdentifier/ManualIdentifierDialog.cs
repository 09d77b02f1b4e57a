/*
 * Shows one video track at a time from a selection, either database-backed or in-memory, and lets
 * the user search for what it is and accept a match. A header shows the track's title, artist,
 * album, filename and 64-pixel cover art. Below it, a type combo, title entry and Find button feed
 * the current action of a VideoReCategorizationActionSwitcher, whose store and cell functions fill
 * the result tree view. Per-track edits are created lazily in edit_map, and Save merges them back
 * with one change notice per primary source. The constructor must run LoadTrackModel, BuildHeader
 * and BuildNotebook before LoadTrackToEditor, because that last step writes into widgets the
 * builders create.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

using Mono.Unix;
using Gtk;
using GLib;
using Pango;

using Hyena;
using Hyena.Widgets;
using Hyena.Gui;
using Hyena.Gui.Theming;
using Hyena.Data.Sqlite;

using Banshee.Web;
using Banshee.Gui;
using Banshee.Sources;
using Banshee.Collection;
using Banshee.Collection.Gui;
using Banshee.Collection.Database;
using Banshee.ServiceStack;
using Banshee.Preferences;
using Banshee.Playlists;
using Banshee.Gui.Dialogs;
using Banshee.Library;
using Banshee.Playlist;
using Banshee.Gui.Widgets;
using Banshee.Gui.TrackEditor;
using Banshee.Sources.Gui;

using Banshee.VideoIdentifier;

namespace Banshee.VideoIdentifier {


    public class ManualIdentifierDialog : BansheeDialog
    {
                
        /// <summary>
        /// Captured when the dialog object is created; UpdateCancelMessage measures elapsed editing
        /// time from it.
        /// </summary>
        DateTime dialog_launch_datetime = DateTime.Now;

        VBox main_vbox;

        Frame header_image_frame;
        Image header_image;
        Label header_title_label;
        Label header_artist_label;
        Label header_album_label;
        Label header_filename_label;
        object tooltip_host;

        EditorMode mode;
        #region EditorEvents

        public event EventHandler Navigated;

        #endregion

        #region Private members

        /// <summary>
        /// LoadTrackModel sets exactly one of db_selection and memory_selection, so the count comes
        /// from whichever is non-null.
        /// </summary>
        public int TrackCount {
            get {
                return db_selection == null ? memory_selection.Count : db_selection.Count;
            }
        }
        public int CurrentTrackIndex {
            get { return current_track_index; }
        }
        /// <summary>
        /// Keyed by source track. An EditorTrackInfo is created the first time LoadTrack visits a
        /// track with alwaysLoad true, so values stay in place across navigation. Save reads with
        /// alwaysLoad false and skips tracks never visited.
        /// </summary>
        Dictionary<TrackInfo, EditorTrackInfo> edit_map = new Dictionary<TrackInfo, EditorTrackInfo> ();
        CachedList<DatabaseTrackInfo> db_selection;
        List<TrackInfo> memory_selection;
        int current_track_index;
    
        #endregion

        public bool CanGoBackward { get { return current_track_index > 0; } }
        /// <summary>
        /// With 3 tracks this is true at index 0 and 1 and false at 2. With no tracks, TrackCount -
        /// 1 is -1, so it is false.
        /// </summary>
        public bool CanGoForward { get { return current_track_index >= 0 && current_track_index < TrackCount - 1; } }
        public PageType PageType {
            get {
                return PageType.View;
            }
        }
        
        TreeView tree_view;
        TreeViewColumn year_column;
        CellRendererText year_cell;
        TreeViewColumn title_column;
        CellRendererText title_cell;
        TextEntry title_entry;
        VBox box;

        ComboBox type_combo_box;
        Button search_button;
        Button more_information_button;
        Button accept_selection_button;
        VideoReCategorizationActionSwitcher actions;
        TVShowsSeasonEpisodeWidget season_and_episode_box;
        
        int action_area_children_allocated = 0;

        #region EditorTrackOperations
        
        /// <summary>
        /// The callback type ForeachNonCurrentTrack invokes once for each other track's editor
        /// entry.
        /// </summary>
        public delegate void EditorTrackOperationClosure (EditorTrackInfo track);
        
        #endregion
        
        #region Constructors & Public Methods
        
        /// <summary>
        /// Edit mode gets Cancel and Save buttons; any other mode gets only Close. The width
        /// request is 525 in both cases.
        /// </summary>
        public ManualIdentifierDialog (TrackListModel model, EditorMode mode)
            : base (mode == EditorMode.Edit
                ? Catalog.GetString ("Track Editor")
                : Catalog.GetString ("Track Properties"))
        {
            this.mode = mode;
            LoadTrackModel (model);

            BorderWidth = 6;

            if (mode == EditorMode.Edit) {
                WidthRequest = 525;
                AddStockButton (Gtk.Stock.Cancel, ResponseType.Cancel);
                AddStockButton (Gtk.Stock.Save, ResponseType.Ok);
            } else {
                AddStockButton (Gtk.Stock.Close, ResponseType.Close);
                WidthRequest = 525;
            }
            
            tooltip_host = Hyena.Gui.TooltipSetter.CreateHost ();
                     
            main_vbox = new VBox ();            
            main_vbox.Spacing = 10;
            main_vbox.BorderWidth = 6;
            main_vbox.Show ();
            VBox.PackStart (main_vbox, true, true, 0);
            
            // BuildHeader creates the header labels, and BuildNotebook creates actions and
            // title_entry. LoadTrackToEditor writes into all of these, so it must come last.
            BuildHeader ();
            BuildNotebook ();
            LoadTrackToEditor ();            
        }

        private void BuildHeader ()
        {
            var header_bar = new HBox ();
            
            Table header = new Table (4, 3, false);
            header.ColumnSpacing = 5;
            header.BorderWidth = 2;

            header_image_frame = new Frame ();

            header_image = new Image ();
            header_image.IconName = "media-optical";
            header_image.PixelSize = 64;

            // The final callback reloads the header art for whichever track is current when it
            // fires, not the one current at build time.
            header_image_frame.Add (CoverArtEditor.For (header_image, (x, y) => true, () => CurrentTrack, () => {
                LoadCoverArt (CurrentTrack);
            }));
            
            // The image spans column 0 across all four header rows. AddHeaderRow puts row titles
            // in column 1 and values in column 2.
            header.Attach (header_image_frame, 0, 1, 0, 4, AttachOptions.Fill, AttachOptions.Expand, 0, 0);

            AddHeaderRow (header, 0, Catalog.GetString ("Title:"), out header_title_label);
            AddHeaderRow (header, 1, Catalog.GetString ("Artist:"), out header_artist_label);
            AddHeaderRow (header, 2, Catalog.GetString ("Album:"), out header_album_label);
            AddHeaderRow (header, 3, Catalog.GetString ("Filename:"), out header_filename_label);

            header_bar.PackStart (header);            
            header_bar.ShowAll ();
            
            main_vbox.PackStart (header_bar, false, false, 0);
        }

        public TrackInfo CurrentTrack {
            get {
                // Returns null when the selection is empty; otherwise it returns the source track
                // at the current index.
                return TrackCount == 0 ? null : GetTrack (CurrentTrackIndex);
            }
        }
        
        /// <summary>
        /// Puts the title in bold in column 1, escaped so any markup characters in it show
        /// literally. The value label goes in column 2, expands, and ellipsizes at the end. That
        /// label is handed back through the out parameter so the caller can update its text later.
        /// </summary>
        private void AddHeaderRow (Table header, uint row, string title, out Label label)
        {
            var title_label = new Label ();
            title_label.Markup = string.Format ("<b>{0}</b>", GLib.Markup.EscapeText (title));
            title_label.Xalign = 0.0f;
            header.Attach (title_label, 1, 2, row, row + 1, AttachOptions.Fill, AttachOptions.Expand, 0, 0);
            label = new Label ();
            label.Xalign = 0.0f;
            label.Ellipsize = EllipsizeMode.End;
            header.Attach (label, 2, 3, row, row + 1, AttachOptions.Expand | AttachOptions.Fill, AttachOptions.Expand, 0, 0);
        }

        private void BuildNotebook ()
        {
            actions = new VideoReCategorizationActionSwitcher (this);
            
            AddFields ();
        }

        private void OnActionAreaChildSizeAllocated (object o, Gtk.SizeAllocatedArgs args)
        {
            var children = ActionArea.Children;
            if (++action_area_children_allocated == children.Length) {
                
            }
        }

        /// <summary>
        /// A database model has its selection captured through CachedList.CreateFromModelSelection.
        /// Any other model has its selected items copied into a new list. TrackCount and GetTrack
        /// depend on exactly one of these being set.
        /// </summary>
        protected void LoadTrackModel (TrackListModel model)
        {
            var db_model = model as DatabaseTrackListModel;
            if (db_model != null) {
                db_selection = CachedList<DatabaseTrackInfo>.CreateFromModelSelection (db_model);
            } else {
                memory_selection = new List<TrackInfo> ();
                foreach (var track in model.SelectedItems) memory_selection.Add (track);
            }
        }
        /// <summary>
        /// Fetches or creates the editor entry for the current index and returns without touching
        /// the widgets if there is no source track there. Otherwise it fills the header, art,
        /// filename and title entry.
        /// </summary>
        public void LoadTrackToEditor ()
        {
            TrackInfo current_track;
            var edit_track = LoadTrack (current_track_index, out current_track);

            if (edit_track == null) {
                return;
            }
            
            header_title_label.Text = current_track.DisplayTrackTitle;
            header_artist_label.Text = current_track.DisplayArtistName;
            header_album_label.Text = current_track.DisplayAlbumTitle;            

            LoadCoverArt (current_track);
            
            // This overload may hide the dialog when the actions can't read info from the track.
            LoadTrack (edit_track);

            // Walks down through each container's FocusChild until it reaches a non-container
            // widget, then grabs focus there. This puts focus back on the innermost focused widget
            // after the reload. If a container on the way has no focus child, the walk ends
            // without grabbing.
            Gtk.Widget child = FocusChild;
            while (child != null) {
                Gtk.Container child_container = child as Gtk.Container;
                if (child_container != null) {
                    child = child_container.FocusChild;
                } else if (child != null){
                    child.GrabFocus ();
                    child = null;
                }
            }
        }

        /// <summary>
        /// Asks ArtworkManager for the track's art scaled to 64 pixels. When none is found, it
        /// shows the media-optical icon at 64 pixels with no frame shadow; otherwise it uses an
        /// inset shadow. Clear resets the image first so the previous picture doesn't remain.
        /// </summary>
        private void LoadCoverArt (TrackInfo current_track)
        {
            if (current_track == null) return;
            var cover_art_service = ServiceManager.Get<ArtworkManager> ();
            Gdk.Pixbuf pixbuf = cover_art_service.LookupScalePixbuf (current_track.ArtworkId, 64);
            header_image.Clear ();
            header_image.Pixbuf  = pixbuf;
            if (pixbuf == null) {
                header_image.IconName = "media-optical";
                header_image.PixelSize = 64;
                header_image_frame.ShadowType = ShadowType.None;
            } else {
                header_image_frame.ShadowType = ShadowType.In;
            }
            header_image.QueueDraw ();
        }

        /// <summary>
        /// Loads each track except the current one with alwaysLoad true, so every other track gains
        /// an edit_map entry. Save will therefore include them as well.
        /// </summary>
        public void ForeachNonCurrentTrack (EditorTrackOperationClosure closure)
        {
            for (int i = 0; i < TrackCount; i++) {
                if (i != current_track_index) {
                    var edit_track = LoadTrack (i);
                    if (edit_track != null) closure (edit_track);
                }
            }
        }
        
        public EditorTrackInfo LoadTrack (int index)
        {
            return LoadTrack (index, true);
        }

        /// <summary>
        /// With alwaysLoad false, a track that has no entry yet yields null and none is created.
        /// </summary>
        public EditorTrackInfo LoadTrack (int index, bool alwaysLoad)
        {
            TrackInfo source_track;
            return LoadTrack (index, alwaysLoad, out source_track);
        }

        private EditorTrackInfo LoadTrack (int index, out TrackInfo sourceTrack)
        {
            return LoadTrack (index, true, out sourceTrack); 
        }

        /// <summary>
        /// Returns null when the index has no source track. An existing map entry is reused. A new
        /// one is created only when alwaysLoad is set, and it records its index and the selection
        /// size at that moment.
        /// </summary>
        private EditorTrackInfo LoadTrack (int index, bool alwaysLoad, out TrackInfo sourceTrack)
        {
            sourceTrack = GetTrack (index);
            EditorTrackInfo edit_track = null;
            if (sourceTrack == null) {
                return null;
            }
        
            if (!edit_map.TryGetValue (sourceTrack, out edit_track)) {
                if (alwaysLoad) {
                    edit_track = new EditorTrackInfo (sourceTrack);
                    edit_track.EditorIndex = index;
                    edit_track.EditorCount = TrackCount;
                    edit_map.Add (sourceTrack, edit_track);
                }
            }

            return edit_track;
        }
        
        /// <summary>
        /// There is no range check here; callers keep the index within 0 to TrackCount - 1.
        /// </summary>
        private TrackInfo GetTrack (int index)
        {
            return db_selection == null ? memory_selection[index] : db_selection[index];
        }

        protected virtual void OnNavigated ()
        {
            // Copying the delegate to a local keeps it from becoming null between the check and
            // the call.
            EventHandler handler = Navigated;
            if (handler != null) {
                handler (this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Does nothing at the last track, and then no Navigated event fires. With 3 tracks at
        /// index 1, it moves to 2, reloads and raises the event.
        /// </summary>
        public void NavigateForward ()
        {
            if (current_track_index < TrackCount - 1) {
                current_track_index++;
                LoadTrackToEditor ();
                OnNavigated ();
            }
        }

        public void NavigateBackward ()
        {
            if (current_track_index > 0) {
                current_track_index--;
                LoadTrackToEditor ();
                OnNavigated ();
            }
        }
        
        /// <summary>
        /// Rewrites the message with an approximate duration since the dialog opened. It returns
        /// whether the message dialog is still mapped, and false when there is no message dialog.
        /// </summary>
        private static bool UpdateCancelMessage (ManualIdentifierDialog trackEditor, HigMessageDialog messageDialog)
        {
            if (messageDialog == null) {
                return false;
            }

            messageDialog.MessageLabel.Text = String.Format (Catalog.GetString (
            "If you don't save, changes from the last {0} will be permanently lost."),
                DurationStatusFormatters.ApproximateVerboseFormatter (DateTime.Now - trackEditor.dialog_launch_datetime));

            return messageDialog.IsMapped;
        }        
        /// <summary>
        /// Turns off DatabaseTrackInfo.NotifySaved while saving. It saves only tracks that already
        /// have editor entries and collects each distinct primary source id. Then it notifies each
        /// source once, so 5 tracks from 2 sources give 2 notices. The finally block turns notices
        /// back on even if a save throws.
        /// </summary>
        public void Save ()
        {
            // Attempt to batch group notifies for QueryModels
            List<int> primary_source_ids = new List<int> ();
            
            try {
                DatabaseTrackInfo.NotifySaved = false;
                for (int i = 0; i < TrackCount; i++) {                    
                    EditorTrackInfo track = LoadTrack (i, false);
                    if (track == null || track.SourceTrack == null) {
                        continue;
                    }

                    SaveTrack (track);

                    if (track.SourceTrack is DatabaseTrackInfo) {
                        int primary_source_id = (track.SourceTrack as DatabaseTrackInfo).PrimarySourceId;
                        if (!primary_source_ids.Contains (primary_source_id)) {
                            primary_source_ids.Add (primary_source_id);
                        }
                    }
                }
                
                foreach (int primary_source_id in primary_source_ids) {
                    PrimarySource source = PrimarySource.GetById (primary_source_id);
                    if (source != null) {
                        source.NotifyTracksChanged ();
                    }
                }
            } finally {
                DatabaseTrackInfo.NotifySaved = true;
            }
        }     

        /// <summary>
        /// Copies the editor values onto the source track and saves it. If that track is the one
        /// playing, the values are also merged into the player's current track and the player is
        /// told its info changed.
        /// </summary>
        private void SaveTrack (EditorTrackInfo track)
        {            
            TrackInfo.ExportableMerge (track, track.SourceTrack);
            
            track.SourceTrack.Save ();

            if (track.SourceTrack.TrackEqual (ServiceManager.PlayerEngine.CurrentTrack)) {
                TrackInfo.ExportableMerge (track, ServiceManager.PlayerEngine.CurrentTrack);
                ServiceManager.PlayerEngine.TrackInfoUpdated ();
            }

        }
        
        /// <summary>
        /// Setting Active to a different index raises Changed, which runs OnVideoTypeChanged: it
        /// rebinds the tree view and searches. The final call then runs the search with the entry's
        /// text.
        /// </summary>
        public void FirstSearch ()
        {            
            // Index 1 of the type combo is the TV show entry.
            if (actions.VideoIdentified.Type == VideoNature.TV_SHOW) {
                type_combo_box.Active = 1;
                actions.SetCurrentVideoNature (type_combo_box.Active);
            }
                
            OnSearchButtonClicked (null, null);            
        }

        /// <summary>
        /// The title entry is seeded from the track's AlbumTitle. The dialog hides itself when
        /// GetInfoFromTrack returns false.
        /// </summary>
        public void LoadTrack (EditorTrackInfo track)
        {
            header_filename_label.Text = System.IO.Path.GetFileName (track.Uri.AbsolutePath);
            
            title_entry.Text = track.AlbumTitle;
            if (!actions.GetInfoFromTrack (track)) {
                Hide ();
            }
        }
        
        public void SetTitleEntry (string text)
        {
            title_entry.Text = text;
            
        }
        
        /// <summary>
        /// Combo entries are appended in the order of VideoNatureToCatalogString, so a combo index
        /// is also an index into that array. The More Information and Save buttons stay insensitive
        /// until a selection turns them on through SetMoreInformationOn and
        /// SetAcceptCategorizationOn.
        /// </summary>
        protected void AddFields ()
        {      
            HBox new_title_box = EditorUtilities.CreateHBox ();   
                    
            type_combo_box = Gtk.ComboBox.NewText ();
            for (int i = 0; i < VideoNatureUtilities.VideoNatureToCatalogString.Length; i++)
                type_combo_box.AppendText(VideoNatureUtilities.VideoNatureToCatalogString [i]);
            type_combo_box.Changed += new EventHandler (OnVideoTypeChanged);
            
            title_entry = new TextEntry ();        
            
            search_button = new Button (Gtk.Stock.Find);

            // Pressing Enter in the entry and clicking Find both run the same search.
            title_entry.Activated += new EventHandler (OnSearchButtonClicked);
            search_button.Clicked += new EventHandler (OnSearchButtonClicked);
            
            new_title_box.PackStart (type_combo_box, false, false, 0);
            new_title_box.PackStart (title_entry, true, true, 0);            
            new_title_box.PackStart(search_button,false,false,0);

            tree_view = new TreeView ();
            tree_view.RulesHint = true;
            // Row activation goes to the same handler as the Save button. That handler drops
            // tree-view activations when the current action isn't sensitive to double clicks.
            tree_view.RowActivated += OnAcceptSearchButtonClicked;
            tree_view.Selection.Changed += OnSelectedTreeView;
            
            year_column = new TreeViewColumn ();
            year_column.Title = Catalog.GetString ("Year");
            tree_view.AppendColumn (year_column);
            year_cell = new CellRendererText ();
            year_column.PackStart (year_cell, false);
            // These cell functions belong to the action current at build time; OnVideoTypeChanged
            // rebinds them when the type changes.
            year_column.SetCellDataFunc (year_cell, actions.CurrentAction.YearDataFunc);
            
            title_column = new TreeViewColumn ();
            title_column.Title = Catalog.GetString ("Title");
            tree_view.AppendColumn (title_column);
            title_cell = new CellRendererText ();
            title_column.PackStart (title_cell, false);
            title_column.SetCellDataFunc (title_cell, actions.CurrentAction.TitleDataFunc);
            
            Gtk.ScrolledWindow scrolled_tree_view = new Gtk.ScrolledWindow ();
            scrolled_tree_view.Add (tree_view);
            scrolled_tree_view.HeightRequest = 140;

            season_and_episode_box = new TVShowsSeasonEpisodeWidget (actions);
            
            HButtonBox manual_search_buttons = new HButtonBox ();
            manual_search_buttons.Spacing = 5;
            manual_search_buttons.Layout = ButtonBoxStyle.End;
            manual_search_buttons.Homogeneous = false;

            more_information_button = new Button ("More Information");
            more_information_button.Image = new Image (Gtk.Stock.Find, IconSize.Button);
            more_information_button.Clicked += new EventHandler (OnMoreInformationButtonClicked);
            more_information_button.Sensitive = false;
            
            accept_selection_button = new Button (Gtk.Stock.Save);
            accept_selection_button.Clicked += new EventHandler (OnAcceptSearchButtonClicked);
            accept_selection_button.Sensitive = false;
                      
            manual_search_buttons.PackStart (more_information_button, false, false, 0);
            manual_search_buttons.PackStart (accept_selection_button, false, false, 0);
            
            box = EditorUtilities.CreateVBox ();

            box.PackStart (new_title_box, false, false, 0);
            box.PackStart (scrolled_tree_view, true, true, 0);
            box.PackStart (season_and_episode_box, false, false, 0);
            box.PackEnd (manual_search_buttons, false, false, 0);

            box.ShowAll ();
            
            main_vbox.PackStart (box, true, true, 0);
            
        }

        /// <summary>
        /// The selected paths are read right away, and the rest runs on the main thread. Without a
        /// selection, it clears the selected item, disables both buttons and makes the
        /// season/episode widget inactive.
        /// </summary>
        protected void OnSelectedTreeView (object o, EventArgs args)
        {
            var paths = tree_view.Selection.GetSelectedRows ();
            Hyena.ThreadAssist.ProxyToMain(delegate {
                if (paths.Length > 0) {
                    actions.OnSelected (paths);
                
                } else {
                    actions.SelectedItem = null;
                    more_information_button.Sensitive = false;
                    accept_selection_button.Sensitive = false;
                    InactivateSeasonEpisode ();
                }
            });
        }

        /// <summary>
        /// Hide and Show change only visibility, while Activate and Inactivate call SetActive and
        /// SetInactive on the widget. All four return true unconditionally.
        /// </summary>
        internal bool HideSeasonEpisode ()
        {
            season_and_episode_box.Visible = false;
            return true;
        }
        
        internal bool ShowSeasonEpisode ()
        {
            season_and_episode_box.Visible = true;
            return true;
        }
        
        internal bool ActivateSeasonEpisode ()
        {            
            season_and_episode_box.SetActive ();  
            return true;
        }

        internal bool InactivateSeasonEpisode ()
        {            
            season_and_episode_box.SetInactive ();
            return true;
        }
        
        internal void SetTypeActive (int active)
        {
            // The caller's value is one higher than the combo index, so 2 selects entry 1.
            type_combo_box.Active = active - 1;
        }
        
        /// <summary>
        /// The combo index picks the action. The tree view then takes that action's store and cell
        /// functions, and the search reruns with the current title so the list matches the new
        /// type.
        /// </summary>
        protected void OnVideoTypeChanged (object o, EventArgs args)
        {
            ComboBox combo = (ComboBox) o;

            actions.SetCurrentVideoNature (combo.Active);
            
            tree_view.Model = actions.CurrentAction.Store;
            year_column.SetCellDataFunc (year_cell, actions.CurrentAction.YearDataFunc);
            title_column.SetCellDataFunc (title_cell, actions.CurrentAction.TitleDataFunc);

            OnSearchButtonClicked (null, null);
        }
        
        protected void OnCategorizeUncategorizeButtonToggled (object o, EventArgs args)
        {
        }
        
        protected void OnSearchButtonClicked (object o, EventArgs args)
        {
            actions.CurrentAction.OnSearchButtonClicked (title_entry.Text);
        }
        
        protected void OnEntryActivated (object o, EventArgs args)
        {
            search_button.GrabFocus ();
        }

        /// <summary>
        /// For a TV episode, this shows details for its season rather than the episode; any other
        /// selection is shown itself. Nothing happens with no selection.
        /// </summary>
        protected void OnMoreInformationButtonClicked (object o, EventArgs args)
        {
            if (actions.SelectedItem != null) {
                DatabaseTVEpisodeInfo tvEpisode = actions.SelectedItem as DatabaseTVEpisodeInfo;
                if (tvEpisode != null)
                    VideoMoreInfoDialog.Run (tvEpisode.season);
                else
                    VideoMoreInfoDialog.Run (actions.SelectedItem);
            }
        }

        /// <summary>
        /// Button clicks always go through, but a tree-view activation is ignored unless the action
        /// accepts double clicks. The dialog is destroyed only when there is a selection and
        /// PerformExtendedAction returns true.
        /// </summary>
        protected void OnAcceptSearchButtonClicked (object o, EventArgs args)
        {
            if (!actions.CurrentAction.IsSensitiveToDoubleClick && o is Gtk.TreeView) return;
            if (actions.SelectedItem != null && actions.CurrentAction.PerformExtendedAction (actions.SelectedItem)) this.Destroy ();
        }

        internal void SetMoreInformationOn ()
        {
            more_information_button.Sensitive = true;
        }

        internal void SetAcceptCategorizationOn ()
        {
            accept_selection_button.Sensitive = true;
        }
        
        #endregion
    }
}
