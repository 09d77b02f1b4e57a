/*
 * Shows a plugin source's items in a two-column GTK list and turns row activation into an
 * ItemActivated event or into direct playback.
 */
using System;
using Gtk;
using Banshee.Sources;
using Banshee.Sources.Gui;
using Banshee.ServiceStack;

namespace Banshee.BrarodexContent
{
	public class PluginItemEventArgs : EventArgs
	{
		private PluginItem item;

		public PluginItemEventArgs (PluginItem item)
		{
			this.item = item;
		}

		public PluginItem Item {
			get { return item; }
		}
	}

	/*
	 * The view of a plugin source: the list of its items; activating one plays it.
	 */
	public class PluginSourceContent : ISourceContents, IPluginSimpleListView
	{
		private PluginSource source;
		/// <summary>
		/// Columns 0 and 1 are the visible title and author; column 2 keeps the PluginItem itself,
		/// so activation can recover it without a lookup.
		/// </summary>
		private ListStore store = new ListStore (typeof (string), typeof (string), typeof (PluginItem));
		private TreeView view;
		private ScrolledWindow widget = new ScrolledWindow ();

		public event PluginItemActivatedEventHandler ItemActivated;

		public PluginSourceContent (PluginSource source)
		{
			this.source = source;
			view = new TreeView (store);
			view.AppendColumn ("Title", new CellRendererText (), "text", 0);
			view.AppendColumn ("Author", new CellRendererText (), "text", 1);
			view.RowActivated += OnRowActivated;
			widget.Add (view);
			widget.ShowAll ();
		}

		// Shows the source's items as they are now.
		public void DisplayModel ()
		{
			// The rows are rebuilt from scratch, so later changes to the model show only after
			// another call.
			store.Clear ();
			foreach (PluginItem item in source.ItemModel.Items)
				store.AppendValues (item.Title, item.Author, item);
		}

		public void OnRowActivated (object obj, EventArgs args)
		{
			TreeIter iter;
			if (!view.Selection.GetSelected (out iter))
				return;
			PluginItem item = (PluginItem) store.GetValue (iter, 2);
			// If ItemActivated has any subscriber, the subscriber handles the item instead of the
			// player engine. The handler is copied first so an unsubscribe between the check and
			// the call cannot leave it null.
			PluginItemActivatedEventHandler handler = ItemActivated;
			if (handler != null)
				handler (this, new PluginItemEventArgs (item));
			else
				ServiceManager.PlayerEngine.OpenPlay (item.MapItemToTrack ());
		}

		public bool SetSource (ISource source)
		{
			// For anything other than a PluginSource it returns false and leaves the current
			// source and rows as they were.
			PluginSource plugin = source as PluginSource;
			if (plugin == null)
				return false;
			this.source = plugin;
			DisplayModel ();
			return true;
		}

		public void ResetSource ()
		{
		}

		public ISource Source {
			get { return source; }
		}

		public Widget Widget {
			get { return widget; }
		}
	}
}
