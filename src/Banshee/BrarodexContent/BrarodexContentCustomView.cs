/*
 * Shows a fixed logo as the content of a BrarodexContentSource. Binding such a source through
 * SetSource makes that source refresh its status.
 */
using System.IO;
using Banshee.Sources.Gui;
using Banshee.Sources;
using Gtk;
using Hyena;

namespace Banshee.BrarodexContent
{
	/*
	 * Refactoring of specific source-like thickclient implementation, to be used for adding general brarodex content
	 */

	
	public class BrarodexContentCustomView : ISourceContents
	{
		private VBox widget;
		
		private BrarodexContentSource brarodex_source;
		
		public BrarodexContentCustomView ()
		{
			// With an installed prefix of "/usr", the image path becomes
			// "/usr/Resources/media-player-brarodex-192.png".
			string path = Paths.InstalledApplicationPrefix + Path.DirectorySeparatorChar + "Resources" + Path.DirectorySeparatorChar;
			Gtk.Image logo = new Gtk.Image(path + "media-player-brarodex-192.png");
			widget = new VBox();
			widget.Spacing = 6;
			widget.PackStart(logo, true, true, 0);
			widget.ShowAll();
		}

		public bool SetSource (ISource source)
		{
			// Any other source type gives null here, so the method returns false and any earlier
			// binding is dropped.
			brarodex_source = source as BrarodexContentSource;
			
			if (brarodex_source == null)
				return false;
		
			//check about account and set accordingly the plugin status
			brarodex_source.SetStatus();
			
			return true;
		}
		
		public ISource Source {
			get { return brarodex_source; }
		}
		
		public void ResetSource ()
		{ brarodex_source = null; }
		
		public Widget Widget {
			get { return widget; }
		}
	}
}
