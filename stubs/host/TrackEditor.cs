// Stand-in for the host framework's track editor (Banshee.Gui.TrackEditor): the text entry of its
// fields, the edited copy of a track, the page base that reads a track into its fields and writes
// what is typed back, and the editor dialog that shows the pages the add-in manifests register.
using System;
using System.Collections.Generic;

using Gtk;
using Mono.Unix;

using Banshee.Addins;
using Banshee.Collection;
using Banshee.Gui.Dialogs;

namespace Banshee.Gui.TrackEditor
{
	public class TextEntry : Gtk.Entry
	{
	}

	public enum EditorMode
	{
		Edit
	}

	public enum PageType
	{
		View
	}

	public enum FieldOptions
	{
		// The field has no button that copies its value to every track being edited.
		NoSync
	}

	public delegate void FieldValueClosure (EditorTrackInfo track, Widget widget);

	// An edited copy of a track; TrackInfo.ExportableMerge carries the edits back to the source.
	public class EditorTrackInfo : TrackInfo
	{
		public EditorTrackInfo (TrackInfo source_track)
		{
			SourceTrack = source_track;
			TrackInfo.ExportableMerge (source_track, this);
		}

		public TrackInfo SourceTrack { get; private set; }
		public int EditorIndex { get; set; }
		public int EditorCount { get; set; }
	}

	public interface ITrackEditorPage
	{
		int Order { get; }
		string Id { get; }
		string Title { get; }
		PageType PageType { get; }
	}

	// The selected tracks' editor: a notebook with the pages that the manifests register at
	// /Banshee/Gui/TrackEditor/NotebookPage, each given the edited copy of the first track; Save
	// carries the edited copies back to their tracks and saves them.
	public class TrackEditorDialog : BansheeDialog
	{
		private List<EditorTrackInfo> tracks = new List<EditorTrackInfo> ();

		public TrackEditorDialog (IEnumerable<TrackInfo> selection) : base (Catalog.GetString ("Track Editor"))
		{
			SetDefaultSize (525, -1);
			foreach (TrackInfo track in selection)
				tracks.Add (new EditorTrackInfo (track));

			Notebook notebook = new Notebook ();
			List<FieldPage> pages = new List<FieldPage> ();
			foreach (Type type in ExtensionLoader.ExtensionTypes ("/Banshee/Gui/TrackEditor/NotebookPage", "TrackEditorPage")) {
				FieldPage page = (FieldPage) Activator.CreateInstance (type);
				page.Initialize ();
				notebook.AppendPage (page, new Label (((ITrackEditorPage) page).Title));
				pages.Add (page);
			}
			VBox.PackStart (notebook, true, true, 0);
			AddStockButton (Stock.Cancel, ResponseType.Cancel);
			AddStockButton (Stock.Save, ResponseType.Ok, true);
			notebook.ShowAll ();
			// A page may hide itself for a track it has nothing for.
			foreach (FieldPage page in pages)
				page.LoadTrack (tracks[0]);
		}

		public void Save ()
		{
			foreach (EditorTrackInfo track in tracks) {
				TrackInfo.ExportableMerge (track, track.SourceTrack);
				track.SourceTrack.Save ();
			}
		}
	}

	public abstract class FieldPage : VBox
	{
		private class Field
		{
			public Widget Widget;
			public FieldValueClosure Read;
		}

		private List<Field> fields = new List<Field> ();
		private EditorTrackInfo current_track;

		public FieldPage ()
		{
			Spacing = 10;
		}

		// The dialog the page is packed in.
		public Dialog Dialog {
			get { return Toplevel as Dialog; }
		}

		public virtual PageType PageType {
			get { return PageType.View; }
		}

		protected abstract void AddFields ();

		// The editor builds the page's fields once the page is created.
		public void Initialize ()
		{
			AddFields ();
		}

		// Packs the field into its box (unless it is packed already); the track's value is read
		// into it on LoadTrack, and what is typed in an entry is written to the loaded track.
		public void AddField (Box parent, Widget field, string label, string sync_tooltip,
			FieldValueClosure read, FieldValueClosure write, FieldOptions options)
		{
			if (field.Parent == null)
				parent.PackStart (field, false, false, 0);
			Field f = new Field { Widget = field, Read = read };
			fields.Add (f);
			Entry entry = field as Entry;
			if (entry != null && write != null) {
				entry.Changed += delegate {
					if (current_track != null)
						write (current_track, field);
				};
			}
		}

		public virtual void LoadTrack (EditorTrackInfo track)
		{
			current_track = null;
			foreach (Field field in fields) {
				if (field.Read != null)
					field.Read (track, field.Widget);
			}
			current_track = track;
		}
	}

	public static class EditorUtilities
	{
		public static HBox CreateHBox ()
		{
			return new HBox (false, 6);
		}

		public static VBox CreateVBox ()
		{
			return new VBox (false, 6);
		}
	}
}
