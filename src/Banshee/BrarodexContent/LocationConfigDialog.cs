/*
 * Lets the user search for places, keep a list of saved locations and mark one of them as home. A
 * search fills the left results list through GeographySearch. Adding or double-clicking a result
 * copies it into the right saved list, where remove, set-as-home and double-click edit it. After
 * every edit SaveData re-reads the saved list into the public HomeLocation, HomeLocationName,
 * Locations and LocationNames fields, which a caller can read once the dialog returns. LoadData
 * seeds the saved list from the constructor arguments.
 */
using System;
using System.Data;
using System.Text;
using System.Xml.XPath;
using System.Collections.Generic;

using Gtk;
using Mono.Unix;

using Banshee.Gui.Dialogs;

namespace Banshee.BrarodexContent
{
	public class LocationConfigDialog : BansheeDialog
	{
		
		#region fields
		
		/// <summary>
		/// results_store holds LocationTreeNode rows from the latest search; list_store holds the
		/// SavedLocationTreeNode rows the user keeps.
		/// </summary>
		NodeStore results_store;
		NodeView results_tree;
		
		NodeStore list_store;
		NodeView list_tree;
		
		/// <summary>
		/// These four fields mirror list_store but are refreshed only by LoadData and SaveData. If
		/// no saved code matches the home code, HomeLocationName stays null and HomeLocation stays
		/// 0 until an edit marks a home.
		/// </summary>
		public string HomeLocationName;
		public int HomeLocation;
		public string[] LocationNames;
		public int[] Locations;
		
		#endregion
		
		#region constructors
		
		/// <summary>
		/// location_names and locations are parallel arrays: LoadData indexes both with the same i,
		/// so location_names needs at least as many entries as locations.
		/// </summary>
		public LocationConfigDialog(
			string[] location_names, int[] locations, int home_location):base(Catalog.GetString("Location"))
		{
			HasSeparator = false;
			BorderWidth = 5;
			
			Button cancel_button = new Button (Stock.Cancel);
			cancel_button.Show ();
			AddActionWidget (cancel_button, ResponseType.Cancel);

			Button ok_button = new Button (Stock.Ok);
			ok_button.Show ();
			AddActionWidget (ok_button, ResponseType.Ok);
			
			// BuildContents must run before LoadData, because LoadData adds rows to list_store,
			// which BuildContents creates.
			BuildContents();
			
			LoadData(location_names, locations, home_location);
		}
		
		#endregion

		#region private methods
		
		private void BuildContents()
		{
			
			VBox main = new VBox();
			main.BorderWidth = 8;
            main.Spacing = 10;
			
			Entry location_search = new Entry();			
			Button location_search_button = new Button (Stock.Find);
			
			Button location_results_add = new Button(Stock.Add);
			// Add starts disabled; the results selection handler enables it only for a real result
			// that is not yet saved.
			location_results_add.Sensitive = false;
			
			list_store = new NodeStore(typeof(SavedLocationTreeNode));
			list_tree = new NodeView(list_store);
			// gtk-sharp 2.12.40's NodeView(NodeStore) leaves the view without a model; this sets it.
			list_tree.NodeStore = list_store;
			
			results_store = new NodeStore(typeof(LocationTreeNode));
			results_tree = new NodeView(results_store);
			results_tree.NodeStore = results_store;
			
			//setting up column
			//results
			results_tree.AppendColumn(Catalog.GetString("Location"), new CellRendererText (), "text", 0);
			// Recomputes whether Add may be used each time the selected result changes.
			results_tree.NodeSelection.Changed += delegate(object o, EventArgs e) {
				NodeSelection selection = (NodeSelection)o;
                LocationTreeNode node = (LocationTreeNode) selection.SelectedNode;

                if (node == null) {
                	location_results_add.Sensitive = false;
                    return;
                }
                
                // Code -1 marks the "no results" placeholder row, which must never be saved.
                if (node.Code == -1) {
                	location_results_add.Sensitive = false;
                    return;
                }
                
                //check if already is on saved locations
                foreach (SavedLocationTreeNode saved_node in list_tree.NodeStore) {
                	if (saved_node.Code == node.Code) {
                		location_results_add.Sensitive = false;
                    	return;
                	}
                }
                
                location_results_add.Sensitive = true;
			};
			
			// Double-clicking a result saves it directly, with the same placeholder and duplicate
			// checks as the selection handler. The first location saved into an empty list becomes
			// home.
			results_tree.RowActivated += delegate(object o, RowActivatedArgs e) {
				NodeSelection selection = results_tree.NodeSelection;
                LocationTreeNode result_node = (LocationTreeNode) selection.SelectedNode;
                
                if (result_node != null && result_node.Code != -1) {

                    // is_empty stays true only if the loop body never runs, that is, when
                    // list_store has no rows.
                    bool is_empty = true;
                    
                    foreach (SavedLocationTreeNode saved_node in list_tree.NodeStore)
                    {
                    	is_empty = false;
                    	if (saved_node.Code == result_node.Code) return;
                	}
                    
                    SavedLocationTreeNode node = new SavedLocationTreeNode(
                        result_node.Location, result_node.Code);
                    
                    
                    if (is_empty) {
                    	node.IsHome = true;
                    }
                    
                    list_store.AddNode(node);
                }
                
                location_results_add.Sensitive = false;
                SaveData();
			};
			
			// The Add button does not recheck Code or duplicates; it relies on the selection
			// handler having disabled it for the placeholder row and for saved codes.
			location_results_add.Clicked += delegate(object o, EventArgs e) {
				NodeSelection selection = results_tree.NodeSelection;
                LocationTreeNode result_node = (LocationTreeNode) selection.SelectedNode;
                
                if (result_node != null) {
                    
                	SavedLocationTreeNode node = new SavedLocationTreeNode(
                        result_node.Location, result_node.Code);
                    
                    bool is_empty = true;
                    
                    // This loop only tests whether list_store has any row, breaking after the
                    // first.
                    foreach (SavedLocationTreeNode saved_node in list_tree.NodeStore)
                    {
                    	is_empty = false;
                    	break;
                    }
                    
                    if (is_empty) {
                    	node.IsHome = true;
                    }
                    
                    list_store.AddNode(node);
                }
                
                location_results_add.Sensitive = false;
                SaveData();
                
			};
			
			location_search_button.Clicked += delegate(object o, EventArgs a)
			{
				SearchLocation(location_search.Text);
			};
			
			location_search.Activated += delegate(object o, EventArgs a) 
			{
				SearchLocation(location_search.Text);
			};
			
			//configured
			CellRendererToggle home = new CellRendererToggle();
			// Radio draws the Home column as radio buttons bound to column 1, the IsHome field.
			home.Radio = true;
			TreeViewColumn home_column = new TreeViewColumn(Catalog.GetString("Home"),
				home, "active", 1);
			home_column.Sizing = TreeViewColumnSizing.Fixed;
			home_column.FixedWidth = 50;
			list_tree.AppendColumn(home_column);
			
			TreeViewColumn location_column = new TreeViewColumn(Catalog.GetString("Location"), 
				new CellRendererText (), "text", 0);
			location_column.Sizing = TreeViewColumnSizing.Autosize;
			list_tree.AppendColumn(location_column);

			Label selected_lbl = new Label();
			selected_lbl.Markup = string.Format ("<b>{0}</b>",Catalog.GetString("Current Locations"));
			//handlers
			
			Button remove_button = new Button(Stock.Remove);
			// Removes the selected saved row and, when it was home, moves home to the first
			// remaining row.
			remove_button.Clicked +=  delegate(object o, EventArgs e) {
				NodeSelection selection = list_tree.NodeSelection;
                SavedLocationTreeNode node = (SavedLocationTreeNode) selection.SelectedNode;
                
                if (node != null) {
                    list_store.RemoveNode(node);
                    
                    NodeSelection results_selection = results_tree.NodeSelection;
                    LocationTreeNode result_node = 
                    	(LocationTreeNode) results_selection.SelectedNode;
                    
                    // If the removed location is also the selected search result, it can be added
                    // again, so Add is re-enabled.
                    if (result_node != null && result_node.Code == node.Code) {
                		location_results_add.Sensitive = true;
                	}
                	
                	// HomeLocation still holds the code from the last SaveData, so this comparison
                	// tells whether the removed row was home. If it was not, nothing else changes.
                	if (HomeLocation != node.Code) {
                		SaveData();
                		return;
                	}
                	
                	//Default to the first location
                	foreach (SavedLocationTreeNode other_node in list_store) {
            			// Only the first remaining row is marked home. If the list is now empty,
            			// the loop does nothing and HomeLocation keeps the removed code, because
            			// SaveData then finds no home row.
            			other_node.IsHome = true;
                		break;
                	}
                    
                    SaveData();
                }
			};
			
			//set as home
			Button set_home_button = new Button();
			set_home_button.Label = Catalog.GetString("Set as Home");
			set_home_button.Clicked += delegate(object o, EventArgs e) {
				NodeSelection selection = list_tree.NodeSelection;
                SavedLocationTreeNode node = (SavedLocationTreeNode) selection.SelectedNode;
                
                if (node != null) {
                	// Every row is cleared first so that only the chosen row ends up with IsHome
                	// set.
                	foreach (SavedLocationTreeNode other_node in list_store) {
            			other_node.IsHome = false;
                	}
                	node.IsHome = true;
                	SaveData();
                	
                	//show changes
                	list_tree.QueueDraw();
                }
			};
			
			//double click toggle
			list_tree.RowActivated += delegate(object o, RowActivatedArgs e) 
			{
				// Double-clicking a saved row does the same as the Set as Home button.
				NodeSelection selection = list_tree.NodeSelection;
                SavedLocationTreeNode node = (SavedLocationTreeNode) selection.SelectedNode;
                
                if (node != null) {
                	foreach (SavedLocationTreeNode other_node in list_store) {
            			other_node.IsHome = false;
                	}
                	node.IsHome = true;
                	SaveData();
                	
                	//show changes
                	list_tree.QueueDraw();
                }
			};

			HBox location_search_hbox = new HBox();
			location_search_hbox.PackStart (location_search, true, true, 0);
			location_search_hbox.PackStart (location_search_button, false, false, 0);
			
			HBox action = new HBox(true, 10);
			action.PackStart(remove_button, true, true, 0);
			action.PackStart(set_home_button, true, true, 0);
			
			ScrolledWindow scroll_results_tree = new ScrolledWindow();
			scroll_results_tree.Add(results_tree);
			ScrolledWindow scroll_list_tree = new ScrolledWindow();
			scroll_list_tree.Add(list_tree);
			
			// The table is 3 rows by 2 columns. The left column holds the search box, the results
			// and Add. The right column holds the label, the saved list and the Remove / Set as
			// Home row. Only the two list rows expand vertically.
			Table table = new Table(3, 2, false);
			table.Attach(location_search_hbox, 0, 1, 0, 1, AttachOptions.Fill | AttachOptions.Expand, 
				0, 5, 5);
			table.Attach(scroll_results_tree, 0, 1, 1, 2, AttachOptions.Fill | AttachOptions.Expand, 
				AttachOptions.Fill | AttachOptions.Expand, 5, 5);
			table.Attach(location_results_add, 0, 1, 2, 3, AttachOptions.Fill | AttachOptions.Expand, 
				0, 5, 5);
			table.Attach(selected_lbl, 1, 2, 0, 1, AttachOptions.Fill | AttachOptions.Expand, 
				0, 5, 5);
			table.Attach(scroll_list_tree, 1, 2, 1, 2, AttachOptions.Fill | AttachOptions.Expand, 
				AttachOptions.Fill | AttachOptions.Expand, 5, 5);
			table.Attach(action, 1, 2, 2, 3, AttachOptions.Fill | AttachOptions.Expand, 
				0, 5, 5);
			
			VBox.PackStart(table);
			VBox.ShowAll();	
			
			// The requested size, at least 720x500, becomes the minimum through the geometry
			// hints, and the maximum is the default screen's size.
			SetSizeRequest(720, 500);
			Gdk.Geometry limits = new Gdk.Geometry();
        	limits.MinWidth = SizeRequest().Width;
        	limits.MaxWidth = Gdk.Screen.Default.Width;
        	limits.MinHeight = SizeRequest().Height;
        	// The height may grow up to the screen's.
        	limits.MaxHeight = Gdk.Screen.Default.Height;
        	SetGeometryHints(this, limits, 
				Gdk.WindowHints.MinSize | Gdk.WindowHints.MaxSize);		
		}
		
		/// <summary>
		/// Adds one saved row per code and marks each row whose code equals home_location as home;
		/// with no match, no row is home. Locations and LocationNames hold the caller's own arrays,
		/// not copies, until SaveData replaces them.
		/// </summary>
		private void LoadData(string[] location_names, int[] locations, 
			int home_location)
		{
			for (int i = 0; i < locations.Length; i++)
			{
				SavedLocationTreeNode node = new SavedLocationTreeNode(
					location_names[i], locations[i]);
				
				if (locations[i] == home_location) {
					node.IsHome = true;
					HomeLocationName = location_names[i];
					HomeLocation = home_location;
				}
				
				list_store.AddNode(node);
			}
			
			//update the list of locations
			Locations = locations;
			LocationNames = location_names;
		}
		
		/// <summary>
		/// Rebuilds Locations and LocationNames from list_store in display order. If several rows
		/// have IsHome set, the last one wins. If none does, HomeLocation and HomeLocationName keep
		/// their earlier values.
		/// </summary>
		private void SaveData()
		{
			List<string> new_location_names = new List<string>();
			List<int> new_locations = new List<int>();
			
			foreach (SavedLocationTreeNode node in list_store) {
				if (node.IsHome) {
					HomeLocation = node.Code;
					HomeLocationName = node.Location;
				}
				
				new_location_names.Add(node.Location);
				new_locations.Add(node.Code);
			}
			
			Locations = new_locations.ToArray();
			LocationNames = new_location_names.ToArray();
		}
		
		private void SearchLocation(string query)
		{
			// An empty or null query leaves the previous results in place.
			if (String.IsNullOrEmpty(query)) return;

			results_store.Clear();
			
			LocationTreeNode node;
			
			var loc_search = new GeographySearch();
			loc_search.Extract(loc_search.Arg("query", query));
			
			// With no matches, a single placeholder row with Code -1 is shown, which the add paths
			// refuse to save.
			if (loc_search.places.Length == 0) {
				node = new LocationTreeNode(
					Catalog.GetString("No results for your search."), -1);
				node.Code = -1;
				results_store.AddNode(node);
				return;
			}
			
			foreach (Place place in loc_search.places)
			{
				// Builds a label of name, city, region and country, skipping a blank city or
				// region. For example, a place named X with an empty full_city, region R and
				// country C reads "X, R, C".
				List<string> loc = new List<string>();
				loc.Add(place.name);
				if (!String.IsNullOrEmpty(place.full_city))
					loc.Add(place.full_city);
				if (!String.IsNullOrEmpty(place.full_region))
					loc.Add(place.full_region);
				loc.Add(place.country);
				
				node = new LocationTreeNode(String.Join(", ", loc.ToArray()),
					int.Parse(place.id));
				results_store.AddNode(node);	
			}
		}
		
		#endregion
		
		#region private classes
		
		/*
		 * Holds a row in the results TreeView, which is an available location
         */
		[TreeNode(ListOnly=true)]
		private class LocationTreeNode : Gtk.TreeNode
		{
			/// <summary>
			/// Column 0 shows Location. Code is not displayed; it identifies the place for the
			/// duplicate checks and for the home choice.
			/// </summary>
			[TreeNodeValue(Column=0)]
			public string Location;
			
			public int Code;
			            
            public LocationTreeNode(string location, int code)
            {
				Location = location;
				Code = code;
            }
        }
        
        /*
		 * Holds a row in the list TreeView, which is a saved (home) location
         */
		[TreeNode(ListOnly=true)]
		private class SavedLocationTreeNode : LocationTreeNode
		{
			/// <summary>
			/// The saved row inherits column 0 and adds IsHome as column 1, which is bound to the
			/// radio toggle.
			/// </summary>
			[TreeNodeValue(Column=1)]
			public bool IsHome;
			
        	public SavedLocationTreeNode(string location, int code) : base(location, code)
        	{
				IsHome = false;
        	}
        }
        #endregion
        
	}
}
