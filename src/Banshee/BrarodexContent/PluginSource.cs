/*
 * Abstract base for plugin child sources. Each one registers under the first BrarodexContentSource
 * it finds, has its own parental-control setting keyed by its name, and keeps an item list that
 * also serves as its track model. SetStatus first resets availability, then runs the account check
 * and the parental check; each check skips itself once the plugin is unavailable. Items load only
 * if the plugin is still available. Loading runs LoadItems, which subclasses override to fill the
 * list through SetModel, on a background thread, and the view is redrawn on the main thread.
 */
using System;
using System.Collections.Generic;
using Mono.Unix;
using Hyena;
using Hyena.Data;
using Gtk;
using Banshee.Sources;
using Banshee.Collection;
using Banshee.Configuration;
using Banshee.ServiceStack;
using Banshee.Sources.Gui;
using Banshee.Web;
using ObvaTo;
using ObvaTo.Account;


using Banshee.Brarodex;

namespace Banshee.BrarodexContent
{
	
	public abstract class PluginSource : Source, ITrackModelSource
	{
	    	string schema_name;

		readonly SchemaEntry <bool> PluginParentalControlSchema;
		
		BrarodexContentSource parent;
		bool is_premium;
		MediaType media_type;
		bool available;
		bool locked;
		PluginItemListModel item_model;
		
		public PluginSource(string name) : this(name, MediaType.Unknown)
		{
		}
		

		/// <summary>
		/// One name feeds both ids. For "My Radio", the base id is "my-radio" and the setting
		/// namespace is "plugins.brarodex_content.my_radio".
		/// </summary>
		public PluginSource(string name, MediaType media) : 
			    base("Brarodex plugin", name, 10, name.ToLower().Replace(' ', '-'))
		{
			schema_name = name.Replace(' ', '_').ToLower();
			PluginParentalControlSchema = new SchemaEntry<bool>("plugins."+"brarodex_content."+schema_name, "parental_control", false, "Activation of Parental Control", "Activation of Parental Control. If true the plugin content will be protected with password.");
			
			is_premium = false;
			media_type = media;
			available = true;
			locked = false;
			item_model = new PluginItemListModel();
			
			// The parent is set only if a BrarodexContentSource already exists at construction.
			// Otherwise it stays null and SetAccountStatus skips its check.
			AddAsSource();
		}
		
		public Type ContentView {
			set {
				// The assigned type needs a constructor that takes this source. If the instance is
				// not an ISourceContents, null is stored. UpdateContentView later reads it back
				// under this key.
				ISourceContents source_content = Activator.CreateInstance(value, this) as ISourceContents;
				this.Properties.Set<ISourceContents>("Nereid.SourceContents", source_content);
			}
		}
		
		public MediaType SourceMediaType {
			get { return media_type; }
			set { media_type = value; }
		}
		
		public virtual bool IsPremium {
			get { return is_premium; }
			set { is_premium = value; }
		}
		
		public virtual bool ParentalControl {
			get { return PluginParentalControlSchema.Get(); }
			set { 
			    PluginParentalControlSchema.Set(value);
			    // locked is the in-session gate that ParentalControlPassed checks. It starts false
			    // in the constructor even when the stored setting is true. ResetParentalControl
			    // copies the stored value into it.
			    locked = value; //plugin locked only if parental control is active
			}
		}
		
		public void ResetParentalControl ()
		{
		    locked = PluginParentalControlSchema.Get ();
		}
		
		public void SetModel (List<PluginItem> items)
		{
			// Clearing before appending means the list is replaced, not merged.
			if (item_model.Count > 0)
				item_model.Clear();
			
			for (int i=0; i<items.Count; i++) {
				item_model.Add(items[i]);
			}
		    
		}
		
		public bool Available {
			get { return available; }
		}
		
		public virtual void SetStatus()
		{
			//reset availability to true first. Bubbling of availability starts from here.
		    available = true;
		    
		    //before ParentalControl as some plugin can require both premium account and pwd.
		    //in that case login can require pwd which can be randomized.
		    SetAccountStatus ();
		    // The account check must run first, because a premium login can change what the
		    // parental step needs.
		    SetParentalControlStatus ();
			
		    //Loading only if the plugin is available
		    if (available)
			Load();
		    
		}
		
		public virtual void SetAccountStatus()
		{
			//already non available -> skip status setting
			if (!available)
				return;

			//no parent (no brarodex source) -> not relevant
		    if (parent ==  null)
			return;
			
			// A premium plugin with no logged-in user becomes unavailable. The status gains two
			// actions. "Account Setting" opens preferences, then reruns the full status check and
			// redraws the view. "Register" opens the registration URL.
			if (IsPremium && !parent.Account.UserLogged) {

			    available = false;
				SetStatus(Catalog.GetString("Plugin available only for Brarodex users"), true);
				status_message.FreezeNotify();
				status_message.AddAction(new MessageAction (Catalog.GetString("Account Setting"), delegate(object o, EventArgs args) {
										parent.OpenPreferencesDialog(); 
										SetStatus(); 
										UpdateContentView();
									}));
				status_message.AddAction(new MessageAction (Catalog.GetString("Register"), delegate(object o, EventArgs args) {
										Browser.Open(BrarodexAccount.RegisterUrl); 
									}));
				status_message.ThawNotify();
			}
			else {
					HideStatus();
			}
		}
		
		public virtual void SetParentalControlStatus()
		{
			//already non available -> skip status setting
			if (!available)
				return;
			
			// This call can block on a password dialog.
			if (ParentalControlPassed() == false) {
				//plugin not available as PC is activated
			    available = false;
				SetStatus(Catalog.GetString("Access denied - Parental Control active"), true);
				status_message.FreezeNotify();
				status_message.AddAction(new MessageAction (Catalog.GetString("Get Access"), delegate(object o, EventArgs args) {
						// Passing here unlocks the plugin for the session only, until
						// ResetParentalControl or the ParentalControl setter runs again.
						if (ParentalControlPassed()) {
						    locked = false;
						    SetStatus(); 
						    UpdateContentView();
						}
				    }));
				status_message.ThawNotify();
			}
			else{
			    HideStatus();
			}
		}
		
		public bool ParentalControlPassed()
		{
		    //not protected plugin -> passed
		    if (!locked)
			return true;
		    
		    // A dialog appears only when locked, the stored setting and a non-empty global
		    // password are all true. Otherwise the check passes.
		    if (ParentalControl) {
			
			SchemaEntry<string> password = BrarodexContentSource.ParentalSchema;
			
			if (!string.IsNullOrEmpty(password.Get())) {
			    //Validate with the global password is active in this plugin.
			    //Password check
			    
			    ValidatePasswordDialog dialog = new ValidatePasswordDialog(BrarodexContentSource.ParentalSchema.Get());
			    dialog.Info = "<b>Parental Control activated.</b>\nTo use the plugin enter password.";
			    
			    ResponseType response = dialog.Run();
			    dialog.Destroy();
			    
			    // Only an Ok response counts as passed. Cancel or closing the dialog fails the
			    // check.
			    if (response != ResponseType.Ok)    //User's canceling the transaction
				return false;
			}
		    }
		    
		    return true;   //parental control not active or passed
		}
		
		protected void UpdateContentView()
		{
		        // Only PluginSourceContent views are redrawn. Any other content, or none, is left
		        // as it is.
		        PluginSourceContent content = GetProperty<ISourceContents>("Nereid.SourceContents", GetInheritedProperty<bool>("Nereid.SourceContentsPropagate")) as PluginSourceContent;
		        
			if (content != null)
				content.DisplayModel();
		}
		
		public void Load()
		{
			// LoadItems runs off the main thread. All UI work is marshalled back through
			// ProxyToMain.
			ThreadAssist.SpawnFromMain(delegate {
				LoadInThread();	
			});
		}
		
		void LoadInThread()
		{
			try {
				LoadItems();
				ThreadAssist.ProxyToMain(delegate {
					UpdateContentView();
				});
			} catch (Exception e) {
				ThreadAssist.ProxyToMain(delegate {
					SetStatus(String.Format("Could not load items: {0}", e.Message), true);
				});
			}
		}
		
		/// <summary>
		/// The default loads nothing, so the list stays as SetModel last left it.
		/// </summary>
		public virtual void LoadItems()
		{
		}
		
		void AddAsSource()
		{
			
			SourceManager manager = ServiceManager.SourceManager;
			// Only the first source found becomes the parent, because the method returns at once.
			foreach (BrarodexContentSource parent in manager.FindSources<BrarodexContentSource>())
			{
				Hyena.Log.InformationFormat("Registering child source {0} with BrarodexContent", this.Name );
				this.parent = parent;
				parent.AddChildSource(this);
				return;
			}
			
			Hyena.Log.InformationFormat("Can't register child source {0} with BrarodexContent", Name);
		}
		
		public bool BuyContent(string id, int price) 
		{
			//prompt to the user
			ConfirmActionDialog dialog = new ConfirmActionDialog ();
			dialog.Run ();
			dialog.Destroy ();
			
			return true;
		}
		
		//interface implementation
		
		/// <summary>
		/// The TrackListModel (used for TrackView). For instance a list of tracks, a search result, etc.
		/// </summary>
		public PluginItemListModel ItemModel {
		    // ItemModel and TrackModel return the same instance.
		    get { return item_model; }
		}
		
		public TrackListModel TrackModel {
		    get { return item_model; }
		}
		
		/// <summary>
		/// Reload the TrackModel
		/// </summary>
		public void Reload ()
		{
		}
		
		/// <summary>
		/// Whether or not the TrackModel has dependencies (e.g. it differs from what is model in its backing store)
		/// </summary>
		public bool HasDependencies {
		    get { return false; }
		}

		/// <summary>
		/// Removes the currently selected tracks.  Does not delete them from disk.
		/// CanRemoveTracks must be true to invoke.
		/// </summary>
		public void RemoveSelectedTracks ()
		{
		    
		}

		/// <summary>
		/// Removes and deletes the currently selected tracks from disk.
		/// CanDeleteTracks must be true to invoke.
		/// </summary>
		public void DeleteSelectedTracks ()
		{
		    
		}
		
		/// <summary>
		/// Whether or not it is possible to add tracks to the source via the UI.
		/// </summary>
		public bool CanAddTracks {
		    // Add, remove and delete all report false, so the UI treats the source as read-only.
		    // Repeat and shuffle are still offered.
		    get { return false; }
		}

		/// <summary>
		/// Whether or not it is possible to remove tracks from the source.
		/// </summary>
		public bool CanRemoveTracks {
		    get { return false; }
		}
		
		/// <summary>
		/// Whether or not it is possible to delete tracks from the source.
		/// </summary>
		public bool CanDeleteTracks {
		    get { return false; }
		}
		
		/// <summary>
		/// Whether or not to confirm before removing a track.
		/// </summary>
		public bool ConfirmRemoveTracks {
		    get { return false; }
		}

		/// <summary>
		/// Whether or not the RepeatActions should be shown.
		/// </summary>
		public bool CanRepeat {
		    get { return true; }
		}
		
		/// <summary>
		/// Whether or not the Shuffle actions should be shown.
		/// </summary>
		public bool CanShuffle {
		    get { return true; }
		}
		
		/// <summary>
		/// Whether or not to show a Browser.
		/// </summary>
		public bool ShowBrowser {
		    get { return false; }
		}
		
		/// <summary>
		/// Whether or not the TrackModel is indexable.
		/// </summary>
		public bool Indexable {
		    get { return false; }
		}
		
	}
}
