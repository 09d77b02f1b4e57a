using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Gtk;
using Hyena;
using Banshee.Collection.Database;
using Banshee.Gui.TrackEditor;
using Banshee.VideoIdentifier;

namespace Brarodex.Tests
{
	// The driver's commands in the track editor's video page, once the editor is open (opened by
	// "click Track.TrackEditorAction" on the selected track):
	//   editor-search TYPE|TEXT         the type chosen (Movie, TV Episode), the text typed and
	//                                   Search clicked ("results: CURRENT TITLE | TITLE (YEAR), ...")
	//   editor-choose TITLE[|SEASON|EPISODE]  the result chosen, and for a TV show the season
	//                                   and episode, then "Change Title" clicked
	//   editor-never                    "Never try to identify this Video" ticked and Save
	//                                   clicked
	// The last two wait for the editor to close ("editor: closed", or "editor: open").
	public static partial class DriveMainWindow
	{
		// Off the main loop: the editor that a click opens there is waited for.
		static bool RunEditor (string command, string arg)
		{
			if (!command.StartsWith ("editor-"))
				return false;
			WaitForEditor (true);
			ThreadAssist.BlockingProxyToMain (delegate {
				try {
					Edit (command, arg.Split ('|'));
				} catch (Exception e) {
					Print ("error", command + ": " + e);
				}
			});
			if (command != "editor-search")
				Print ("editor", WaitForEditor (false) ? "closed" : "open");
			return true;
		}

		static bool WaitForEditor (bool open)
		{
			bool done = false;
			for (DateTime until = DateTime.Now.AddSeconds (30); !done && DateTime.Now < until; Thread.Sleep (100))
				ThreadAssist.BlockingProxyToMain (delegate { done = (Editor != null) == open; });
			return done;
		}

		static void Edit (string command, string [] args)
		{
			switch (command) {
			case "editor-search":
				Choose ((ComboBox) Field (Page, "type_combo_box"), args[0]);
				Widgets<TextEntry> (Page).Single ().Text = args[1];
				((Button) Field (Page, "search_button")).Click ();
				Print ("results", ((Label) Field (Page, "item_title_label")).Text + " | " + String.Join (", ", Results ().Select (r => r.Item1 + " (" + Year (r.Item2) + ")")));
				break;
			case "editor-choose":
				((TreeView) Field (Page, "tree_view")).Selection.SelectIter (Results ().First (r => r.Item1 == args[0]).Item2);
				if (args.Length > 2) {
					Choose ((ComboBox) Field (Field (Page, "season_and_episode_box"), "season_combo_box"), args[1]);
					Choose ((ComboBox) Field (Field (Page, "season_and_episode_box"), "episode_combo_box"), args[2]);
				}
				((Button) Field (Page, "accept_selection_button")).Click ();
				break;
			case "editor-never":
				((CheckButton) Field (Page, "categorize_uncategorize")).Active = true;
				Editor.Respond (ResponseType.Ok);
				break;
			}
		}

		static TrackEditorDialog Editor {
			get { return Gtk.Window.ListToplevels ().OfType<TrackEditorDialog> ().FirstOrDefault (d => d.Visible); }
		}

		static VideoReCategorizationPage Page {
			get { return Widgets<VideoReCategorizationPage> (Editor).Single (); }
		}

		// The results listed, by their title.
		static Tuple<string, TreeIter> [] Results ()
		{
			TreeModel model = ((TreeView) Field (Page, "tree_view")).Model;
			TreeIter iter;
			List<Tuple<string, TreeIter>> results = new List<Tuple<string, TreeIter>> ();
			for (bool more = model.GetIterFirst (out iter); more; more = model.IterNext (ref iter)) {
				object result = model.GetValue (iter, 0);
				DatabaseTVEpisodeInfo episode = result as DatabaseTVEpisodeInfo;
				results.Add (Tuple.Create (episode != null ? episode.serie.Name : ((DatabaseFilmInfo) result).Title, iter));
			}
			return results.ToArray ();
		}

		// The year column's text for the result.
		static string Year (TreeIter iter)
		{
			TreeViewColumn column = (TreeViewColumn) Field (Page, "year_column");
			column.CellSetCellData (((TreeView) Field (Page, "tree_view")).Model, iter, false, false);
			return ((CellRendererText) column.Cells[0]).Text;
		}

		// The combo box's entry that starts with the text.
		static void Choose (ComboBox combo, string text)
		{
			TreeIter iter;
			for (bool more = combo.Model.GetIterFirst (out iter); more; more = combo.Model.IterNext (ref iter)) {
				if (((string) combo.Model.GetValue (iter, 0)).StartsWith (text)) {
					combo.SetActiveIter (iter);
					return;
				}
			}
			throw new ArgumentException (text + " is not in the list");
		}
	}
}
