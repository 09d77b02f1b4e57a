/*
 * A track-editor page for videos. It lets the user choose the video's kind, mark it never to be
 * identified, search for a title, browse the results in a two-column list and accept one. Most
 * decisions are delegated to a VideoReCategorizationActionSwitcher: the page takes the list model
 * and cell data functions from its CurrentAction each time the kind changes. The switcher calls
 * back into the internal methods to show or hide the lower part and the season/episode widget, set
 * the kind, the title label and the button states. AddFields reads actions.CurrentAction, so the
 * switcher must exist before the fields are built.
 */
using System;
using System.Collections.Generic;

using Mono.Unix;

using Banshee.Base;
using Banshee.Widgets;
using Gtk;
using Banshee.Gui.TrackEditor;
using Banshee.Collection;
using Banshee.Collection.Database;

using ObvaTo;
using Hyena.Widgets;

namespace Banshee.VideoIdentifier
{
	public class VideoReCategorizationPage : FieldPage, ITrackEditorPage
	{
		/// <summary>
		/// Holds the video being edited (Video), the action for the current video kind
		/// (CurrentAction) and the chosen result (SelectedItem).
		/// </summary>
		VideoReCategorizationActionSwitcher actions;
		TreeView tree_view;
		TreeViewColumn year_column;
		CellRendererText year_cell;
		TreeViewColumn title_column;
		CellRendererText title_cell;
		VBox box;
		/// <summary>
		/// Lower part with the search, result list and buttons. HideDown removes it from box and
		/// ShowDown adds it back.
		/// </summary>
		VBox down;
		// Identification/Cataglogation
		CheckButton categorize_uncategorize;
		
		ComboBox type_combo_box;
			
		/// <summary>
		/// Season and episode selection, shown, hidden, enabled or disabled through the internal
		/// methods below.
		/// </summary>
		TVShowsSeasonEpisodeWidget season_and_episode_box;
		
		
		// Name Verification
		Label item_title_label;
		
		// Research Button
		Button search_button;
		// View More Information Button
		Button more_information_button;
		// Accept Choice Button
		Button accept_selection_button;
		
		public VideoReCategorizationPage ()
		{
			this.actions = new VideoReCategorizationActionSwitcher (this);
		}
		
		#region ITrackEditorPage Implementation
		public int Order {
			get {
				return 0;
			}
		}
		
		public string Id {
			get {
				return "video";
			}
		}
		
		public string Title {
			get {
				return Catalog.GetString ("Video Identification");
			}
		}
		
		public override PageType PageType { get { return PageType.View; } }
	     #endregion

		/// <summary>
		/// Casts the base Dialog, so it throws InvalidCastException if the page sits in another
		/// kind of dialog.
		/// </summary>
		public TrackEditorDialog MyDialog {
			get { return (TrackEditorDialog) Dialog; }
		}
		
		// it gets called when the track editor is loaded
		public override void LoadTrack (EditorTrackInfo track)
		{
			// if the track is not a video hide this entire page
			if (!actions.GetInfoFromTrack (track)) {
				// The page is hidden and base.LoadTrack is skipped, so none of the field load
				// delegates run for a track that is not a video.
				Hide ();
				return;
			} else {
				// set the categorization toggle to the right point (active = !identify)
				categorize_uncategorize.Active = actions.Video.NeverIdentify; 
				
				// and set the currently identified title
				item_title_label.Text = actions.CurrentAction.GetTitleFromItem ();
				// Setting Active above fires Toggled when the value changes, so loading a track
				// can already call Categorize or UnCategorize.
				base.LoadTrack (track);
			}
			
		}
		
		protected override void AddFields ()
		{
			box = new VBox ();

			#region Upper Part - Identification/Categorization Options
			VBox upper = EditorUtilities.CreateVBox ();
			down = EditorUtilities.CreateVBox ();

			#region Categorize Part 
			HBox categorize = EditorUtilities.CreateHBox ();
			Gtk.Label file_name_label = new Label ();
			file_name_label.Markup = string.Format ("<span weight=\"bold\">{0}: </span>", Catalog.GetString ("File Name"));
			Gtk.Label file_name = new Label ();
			file_name.SetAlignment (0, 0.5f);
			file_name.Ellipsize = Pango.EllipsizeMode.End;
						
			type_combo_box = Gtk.ComboBox.NewText ();
			// The list starts at VideoNature.Film, so a combo index is one below its VideoNature
			// value.
			for (int i = 0; i < VideoNatureUtilities.VideoNatureToCatalogString.Length; i++) {
				type_combo_box.AppendText (VideoNatureUtilities.VideoNatureToCatalogString [i]);
			}
			
			// The handler forwards the combo index to the switcher and then rebinds the list.
			type_combo_box.Changed += new EventHandler (OnVideoTypeChanged);
						
			categorize.PackStart (file_name_label, false, false, 0);
			categorize.PackStart (file_name, true, true, 0);
			categorize.PackStart (type_combo_box, false, false, 0);
			
			HBox checkboxcontainer = EditorUtilities.CreateHBox ();
			categorize_uncategorize = CheckButton.NewWithLabel (Catalog.GetString ("Never try to identify this Video"));
			categorize_uncategorize.Toggled += OnCategorizeUncategorizeButtonToggled; 
			
			checkboxcontainer.PackStart (categorize_uncategorize, true, true, 0);
			
			HSeparator separator = new HSeparator ();
			upper.PackStart (categorize, true, true, 0);
			upper.PackStart (checkboxcontainer, true, true, 0);
			upper.PackStart (separator, true, true, 0);
			box.PackStart (upper, true, true, 0);
			
			#endregion
			#endregion
			
			#region Down Part 
			HBox item_title_box = EditorUtilities.CreateHBox ();
			item_title_box.HeightRequest = 50;
			Gtk.Label current_full_title_label = new Label ();
			current_full_title_label.Markup = string.Format ("<span weight=\"bold\">{0}: </span>", 
			                                    Catalog.GetString ("Title"));
			item_title_label = new Label ();
			item_title_label.SetAlignment (0, 0.5f);
			// Insensitive state shows the current title greyed, as read-only text.
			item_title_label.State = Gtk.StateType.Insensitive;
			item_title_box.PackStart (current_full_title_label, false, false, 0);
			item_title_box.PackEnd (item_title_label, true, true, 0 );
				
			HBox search_title_box = EditorUtilities.CreateHBox ();
			Gtk.Label search_title_label = new Label ();
			search_title_label.Markup = string.Format ("<span weight=\"bold\">{0}: </span>", 
			                                    Catalog.GetString ("Search Title"));
			TextEntry search_title_entry = new TextEntry ();
			// Pressing Enter in the entry and clicking Search run the same handler.
			search_title_entry.Activated += OnSearchButtonClicked;
			search_button = new Button ("Search");
			search_button.Clicked += OnSearchButtonClicked;

			search_title_box.PackStart (search_title_label, false, false, 0);
			search_title_box.PackStart (search_title_entry, true, true, 0);
			search_title_box.PackStart (search_button, false, false, 0);
				
			down.PackStart (item_title_box, true, true, 0);
			down.PackStart (search_title_box, false, false, 0);

			tree_view = new TreeView ();
			tree_view.RulesHint = true;
		    year_column = new TreeViewColumn ();
			year_column.Title = Catalog.GetString ("Release Year");
			tree_view.AppendColumn (year_column);
    		year_cell = new CellRendererText ();
    		year_column.PackStart (year_cell, false);
    		// Both columns are bound to store column 0. The cell data functions set below turn
    		// that stored item into the year or title text.
    		year_column.AddAttribute (year_cell, "text", 0);
    		// These data functions belong to the action in use when the page is built.
    		// OnVideoTypeChanged replaces them when the kind changes.
    		year_column.SetCellDataFunc (year_cell, actions.CurrentAction.YearDataFunc);
    		title_column = new TreeViewColumn ();
			title_column.Title = Catalog.GetString ("Title");
			tree_view.AppendColumn (title_column);
    		title_cell = new CellRendererText ();
    		title_column.PackStart (title_cell, false);
    		title_column.AddAttribute (title_cell, "text", 0);
    		title_column.SetCellDataFunc (title_cell, actions.CurrentAction.TitleDataFunc);
    		// Row activation shares the button's handler. The handler tells them apart by the
    		// sender being a TreeView.
    		tree_view.RowActivated += OnAcceptSearchButtonClicked;
			tree_view.Selection.Changed += OnSelectedTreeView;
			    
			Gtk.ScrolledWindow sw = new Gtk.ScrolledWindow ();
			sw.Add (tree_view);		
			sw.HeightRequest = 140;
			
			season_and_episode_box = 
				new TVShowsSeasonEpisodeWidget (this.actions);
			
			HButtonBox buttons_box = new HButtonBox ();
			buttons_box.Layout = Gtk.ButtonBoxStyle.End;
			more_information_button = new Button ("More Information");
			more_information_button.Image = new Gtk.Image (Gtk.Stock.Find, Gtk.IconSize.Button);
			more_information_button.ImagePosition = Gtk.PositionType.Right;
			more_information_button.Clicked += OnMoreInformationButtonClicked;
			// Both buttons start disabled and are turned on by SetMoreInformationOn and
			// SetAcceptCategorizationOn once a result is selected.
			more_information_button.Sensitive = false;
			
			accept_selection_button = new Button ("Change Title");
			accept_selection_button.Image = new Gtk.Image (Gtk.Stock.Ok, Gtk.IconSize.Button); 
			accept_selection_button.ImagePosition = Gtk.PositionType.Right;
			accept_selection_button.Clicked += OnAcceptSearchButtonClicked;
			accept_selection_button.Sensitive = false;

			buttons_box.PackStart (more_information_button, false, false, 0);
			buttons_box.PackStart (accept_selection_button, false, false, 0);

			down.PackStart (sw, false, false, 0);
			down.PackStart (season_and_episode_box, false, false, 0);
			down.PackEnd (buttons_box, false, false, 0);
			
			box.PackStart (down, false, false, 0);
			#endregion
			
			box.ShowAll ();
			
			PackStart (box, false, false, 0);
			
			file_name.State = Gtk.StateType.Insensitive;
			// The file name is only displayed: its load delegate shows the file name from the
			// track URI path and its save delegate does nothing.
			AddField (search_title_box, 
				file_name, 
				null,
				null,
				delegate (EditorTrackInfo track, Gtk.Widget widget) {
					((Gtk.Label)widget).Text = System.IO.Path.GetFileName (track.Uri.AbsolutePath);
				},
				delegate (EditorTrackInfo track, Gtk.Widget widget) {
					 
				}, 
				FieldOptions.NoSync);	
			AddField (search_title_box, 
				search_title_entry, 
				null,
				null,
				delegate (EditorTrackInfo track, Gtk.Widget widget) {
					((TextEntry)widget).Text = actions.Video.InitialString;
				},
				delegate (EditorTrackInfo track, Gtk.Widget widget) {
					// The edited text also becomes CurrentString, so the next search or
					// identification starts from what the user typed.
					actions.Video.InitialString = ((TextEntry)widget).Text;
					actions.Video.CurrentString = actions.Video.InitialString;
				}, 
				FieldOptions.NoSync);
		}
		
		protected void OnSelectedTreeView (object o, EventArgs args)
		{
			TreePath []paths = this.tree_view.Selection.GetSelectedRows ();
			// With nothing selected the chosen item is cleared and every action that needs one is
			// disabled. Otherwise the switcher decides what to turn on.
			if (paths.Length == 0) {
				actions.SelectedItem = null;
				more_information_button.Sensitive = false;
				accept_selection_button.Sensitive = false;
				InactivateSeasonEpisode ();
			} else { 
				actions.OnSelected (paths);
			}
		}
		
		internal void HideDown ()
		{
			this.more_information_button.Sensitive = false;
			this.accept_selection_button.Sensitive = false;
			this.item_title_label.Text = "";
			// Removing the lower part also clears the title and disables both buttons.
			this.box.Remove (down);
			this.down.Visible = false;
			
		}
		
		internal void ShowDown ()
		{
			this.more_information_button.Sensitive = false;
			this.accept_selection_button.Sensitive = false;
			this.down.Visible = true;
			// Add appends down at the end of box. The buttons stay disabled until a new selection
			// lets the switcher turn them on.
			this.box.Add (down);
		}
		
		internal bool HideSeasonEpisode ()
		{
			this.season_and_episode_box.Visible = false;
			return true;
		}
		
		internal bool ShowSeasonEpisode ()
		{
			this.season_and_episode_box.Visible = true;
			return true;
		}
		
		internal bool ActivateSeasonEpisode ( )
		{
			this.season_and_episode_box.SetActive ();
			return true;
		}
		
		internal bool InactivateSeasonEpisode ()
		{
			this.season_and_episode_box.SetInactive ();
			return true;
		}
		
		internal void SetTypeActive (int active)
		{
			// Maps a VideoNature value to its combo index, e.g. 2 selects index 1. Changing Active
			// fires Changed, which runs OnVideoTypeChanged.
			this.type_combo_box.Active = active - 1;
		}
		
		protected void OnVideoTypeChanged (object o, EventArgs args)
		{
			// The switcher gets the combo index. It must switch first so that the store and data
			// functions read next belong to the new kind.
			actions.SetCurrentVideoNature (((ComboBox)o).Active);
			// set the new store in the treeview
			tree_view.Model = actions.CurrentAction.Store;
	    	// set the year_cell to the new year data function
	    	year_column.SetCellDataFunc (year_cell, actions.CurrentAction.YearDataFunc);
	    	// same for title
	    	title_column.SetCellDataFunc (title_cell, actions.CurrentAction.TitleDataFunc);
		}
		
		protected void OnCategorizeUncategorizeButtonToggled (object o, EventArgs args)
		{
			// Checked means never identify, which maps to UnCategorize.
			if ((( CheckButton)o).Active)
				actions.UnCategorize ();
			else
				actions.Categorize ();
		}
		
		protected void OnSearchButtonClicked (object o, EventArgs args)
		{
			actions.CurrentAction.OnSearchButtonClicked ();
			
		}

		
		protected void OnEntryActivated (object o, EventArgs args)
		{
			this.search_button.GrabFocus ();
		}
		
		protected void OnMoreInformationButtonClicked (object o, EventArgs args)
		{
			if (actions.SelectedItem != null) {
				VideoMoreInfoDialog.Run (actions.SelectedItem);
			}
		}
		
		protected void OnAcceptSearchButtonClicked (object o, EventArgs args)
		{
			// A double click or Enter on a row is ignored when the current action does not accept
			// it. Button clicks always go on.
			if ((actions.CurrentAction.IsSensitiveToDoubleClick == false) && 
			   (o is TreeView))
				return;
				
			if (actions.SelectedItem != null) {
				// The editor dialog is destroyed only when the action reports success.
				if (actions.CurrentAction.PerformExtendedAction (actions.SelectedItem)){
					Dialog.Destroy ();	
				}
			} else {
				// With no selection a modal warning with only a Cancel button is shown, and it is
				// destroyed on Cancel, Close, Ok or closing the window.
				HigMessageDialog md = new HigMessageDialog (
					Dialog, 
					DialogFlags.Modal, MessageType.Warning, ButtonsType.None,
					actions.CurrentAction.GetStringNoTitleSelected (), 
					actions.CurrentAction.GetStringNoTitleSelectedExtended ());
				md.AddButton (Gtk.Stock.Cancel, ResponseType.Cancel, true);
				ResponseType response = (ResponseType)md.Run ();
				switch (response) {
					case ResponseType.Cancel:
					case ResponseType.Close:
					case ResponseType.Ok:
					case ResponseType.DeleteEvent:
						md.Destroy ();
						break;
				}
				
			}
			
		}
		
		internal void SetTitleLabel (string title)
		{
			item_title_label.Text = title;
		}
		
		internal void SetMoreInformationOn ()
		{
			more_information_button.Sensitive = true;
		}
		
		internal void SetAcceptCategorizationOn ()
		{
			accept_selection_button.Sensitive = true;
		}
	}
}
