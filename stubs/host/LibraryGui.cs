// Stand-in for the host framework's import sources and import dialog (Banshee.Library.IImportSource,
// Banshee.Library.Gui.ImportDialog): the dialog lists the import sources; the folder source lets
// the user pick a folder and imports it through the LibraryImportManager.
using System;
using System.Collections.Generic;

using Gtk;
using Mono.Unix;

using Banshee.Gui.Dialogs;
using Banshee.ServiceStack;

namespace Banshee.Library
{
	public interface IImportSource
	{
		string Name { get; }
		void Import ();
	}
}

namespace Banshee.Library.Gui
{
	// A folder chosen in a file chooser, with its files, into the library.
	public class FolderImportSource : IImportSource
	{
		public string Name {
			get { return Catalog.GetString ("Local Folder"); }
		}

		public void Import ()
		{
			FileChooserDialog chooser = new FileChooserDialog (Catalog.GetString ("Import Folder to Library"),
				ServiceManager.Get<Banshee.Gui.GtkElementsService> ().PrimaryWindow, FileChooserAction.SelectFolder,
				Stock.Cancel, ResponseType.Cancel, Stock.Open, ResponseType.Ok);
			chooser.DefaultResponse = ResponseType.Ok;
			chooser.LocalOnly = true;
			chooser.SetCurrentFolder (Environment.GetFolderPath (Environment.SpecialFolder.Personal));
			string folder = chooser.Run () == (int) ResponseType.Ok ? chooser.Filename : null;
			chooser.Destroy ();
			if (folder != null)
				ServiceManager.Get<LibraryImportManager> ().Enqueue (folder);
		}
	}

	public class ImportDialog : BansheeDialog
	{
		private List<IImportSource> sources = new List<IImportSource> ();
		private ComboBox source_combo = ComboBox.NewText ();

		public ImportDialog () : base (Catalog.GetString ("Import Media to Library"))
		{
			sources.Add (new FolderImportSource ());
			foreach (IImportSource source in sources)
				source_combo.AppendText (source.Name);
			source_combo.Active = 0;

			HBox box = new HBox (false, 6);
			box.BorderWidth = 6;
			box.PackStart (new Label (Catalog.GetString ("Import _from:")) { UseUnderline = true, MnemonicWidget = source_combo }, false, false, 0);
			box.PackStart (source_combo, true, true, 0);
			VBox.PackStart (box, true, true, 0);
			AddStockButton (Stock.Cancel, ResponseType.Cancel);
			AddButton (Catalog.GetString ("_Import"), ResponseType.Ok);
			DefaultResponse = ResponseType.Ok;
			ShowAll ();
		}

		public IImportSource ActiveSource {
			get { return source_combo.Active < 0 ? null : sources[source_combo.Active]; }
		}
	}
}
