// Stand-in for the host framework's preferences (Banshee.Preferences): pages of sections of
// preferences, each bound to a configuration entry, and the dialog that shows them.
using System;
using System.Collections.Generic;

using Gtk;
using Mono.Unix;

using Banshee.Configuration;
using Banshee.ServiceStack;

namespace Banshee.Preferences
{
	public abstract class Root
	{
		protected Root (string id, string name, int order)
		{
			Id = id;
			Name = name;
			Order = order;
			Visible = true;
			Sensitive = true;
		}

		public string Id { get; private set; }
		public string Name { get; set; }
		public int Order { get; private set; }
		public bool Visible { get; set; }
		public bool Sensitive { get; set; }
	}

	public class Collection<T> : Root where T : Root
	{
		private List<T> items = new List<T> ();

		public Collection (string id, string name, int order) : base (id, name, order)
		{
		}

		public T Add (T item)
		{
			items.Add (item);
			items.Sort (delegate (T a, T b) { return a.Order.CompareTo (b.Order); });
			return item;
		}

		public void Remove (T item)
		{
			items.Remove (item);
		}

		public T this[string id] {
			get { return items.Find (delegate (T item) { return item.Id == id; }); }
		}

		public IList<T> Items {
			get { return items.AsReadOnly (); }
		}
	}

	public abstract class PreferenceBase : Root
	{
		protected PreferenceBase (string id, string name) : base (id, name, 0)
		{
			ShowLabel = true;
		}

		public bool ShowLabel { get; set; }
		public object DisplayWidget { get; set; }
		public abstract object BoxedValue { get; set; }
	}

	public delegate void SchemaPreferenceUpdatedHandler ();

	public class Preference<T> : PreferenceBase
	{
		private T value;

		public event Action<Root> ValueChanged;

		public Preference (string id, string name) : base (id, name)
		{
		}

		public virtual T Value {
			get { return value; }
			set {
				this.value = value;
				OnValueChanged ();
			}
		}

		public override object BoxedValue {
			get { return Value; }
			set { Value = (T) value; }
		}

		protected void OnValueChanged ()
		{
			Action<Root> handler = ValueChanged;
			if (handler != null)
				handler (this);
		}
	}

	// A preference stored in its configuration entry.
	public class SchemaPreference<T> : Preference<T>
	{
		private SchemaEntry<T> schema;
		private SchemaPreferenceUpdatedHandler on_changed;

		public SchemaPreference (SchemaEntry<T> schema, string name) : this (schema, name, null)
		{
		}

		public SchemaPreference (SchemaEntry<T> schema, string name, string description) : this (schema, name, description, null)
		{
		}

		public SchemaPreference (SchemaEntry<T> schema, string name, string description, SchemaPreferenceUpdatedHandler on_changed)
			: base (schema.Key, name)
		{
			this.schema = schema;
			this.on_changed = on_changed;
		}

		public override T Value {
			get { return schema.Get (); }
			set {
				schema.Set (value);
				OnValueChanged ();
				if (on_changed != null)
					on_changed ();
			}
		}
	}

	public class Section : Collection<PreferenceBase>
	{
		public Section (string id, string name, int order) : base (id, name, order)
		{
		}
	}

	public class Page : Collection<Section>
	{
		public Page (string id, string name, int order) : base (id, name, order)
		{
		}
	}

	// A preference with no value of its own: a place for a widget.
	public class VoidPreference : PreferenceBase
	{
		public VoidPreference (string id) : base (id, null)
		{
			ShowLabel = false;
		}

		public override object BoxedValue {
			get { return null; }
			set { }
		}
	}

	// A source's own page, in the preferences while the source lives.
	public class SourcePage : Page, IDisposable
	{
		public SourcePage (Banshee.Sources.Source source) : base (source.UniqueId, source.Name, 100)
		{
			PreferenceService service = ServiceManager.Get<PreferenceService> ();
			if (service != null)
				service.Add (this);
		}

		public void Dispose ()
		{
			PreferenceService service = ServiceManager.Get<PreferenceService> ();
			if (service != null)
				service.Remove (this);
		}
	}

	public class PreferenceService : Collection<Page>, IService
	{
		public event EventHandler InstallWidgetAdapters;

		public PreferenceService () : base ("preferences", Catalog.GetString ("Preferences"), 0)
		{
		}

		// Lets the extensions put their own widgets into their preferences before they are shown.
		public void RequestWidgetAdapters ()
		{
			EventHandler handler = InstallWidgetAdapters;
			if (handler != null)
				handler (this, EventArgs.Empty);
		}

		string IService.ServiceName {
			get { return "PreferenceService"; }
		}
	}
}

namespace Banshee.Preferences.Gui
{
	// The preferences window: a tab per page, a frame per section, and each preference's own
	// widget, or a plain one for its type.
	public class PreferenceDialog : Banshee.Gui.Dialogs.BansheeDialog
	{
		public PreferenceDialog () : base (Catalog.GetString ("Preferences"))
		{
			PreferenceService service = ServiceManager.Get<PreferenceService> ();
			service.RequestWidgetAdapters ();
			Notebook notebook = new Notebook ();
			foreach (Page page in service.Items) {
				if (!page.Visible)
					continue;
				VBox page_box = new VBox (false, 12);
				page_box.BorderWidth = 12;
				foreach (Section section in page.Items) {
					if (section.Visible)
						page_box.PackStart (BuildSection (section), false, false, 0);
				}
				notebook.AppendPage (page_box, new Label (page.Name));
				page_ids.Add (page.Id);
			}
			this.notebook = notebook;
			VBox.PackStart (notebook, true, true, 0);
			AddStockButton (Stock.Close, ResponseType.Close, true);
			ShowAll ();
		}

		private Notebook notebook;
		private List<string> page_ids = new List<string> ();

		public void ShowSourcePageId (string id)
		{
			int index = page_ids.IndexOf (id);
			if (index >= 0)
				notebook.CurrentPage = index;
		}

		private static Widget BuildSection (Section section)
		{
			Frame frame = new Frame (section.Name);
			Table table = new Table ((uint) Math.Max (1, section.Items.Count), 2, false);
			table.BorderWidth = 6;
			table.RowSpacing = 6;
			table.ColumnSpacing = 12;
			uint row = 0;
			foreach (PreferenceBase preference in section.Items) {
				if (!preference.Visible)
					continue;
				Widget widget = (preference.DisplayWidget as Widget) ?? DefaultWidget (preference);
				widget.Sensitive = preference.Sensitive;
				if (preference.ShowLabel && !(widget is CheckButton)) {
					Label label = new Label (preference.Name) { Xalign = 0 };
					table.Attach (label, 0, 1, row, row + 1, AttachOptions.Fill, AttachOptions.Shrink, 0, 0);
					table.Attach (widget, 1, 2, row, row + 1);
				} else {
					table.Attach (widget, 0, 2, row, row + 1);
				}
				row++;
			}
			frame.Add (table);
			return frame;
		}

		private static Widget DefaultWidget (PreferenceBase preference)
		{
			object value = preference.BoxedValue;
			if (value is bool) {
				CheckButton check = new CheckButton (preference.Name);
				check.Active = (bool) value;
				check.Toggled += delegate { preference.BoxedValue = check.Active; };
				return check;
			}
			if (value is int) {
				SpinButton spin = new SpinButton (0, 10000, 1);
				spin.Value = (int) value;
				spin.ValueChanged += delegate { preference.BoxedValue = spin.ValueAsInt; };
				return spin;
			}
			Entry entry = new Entry (value == null ? "" : value.ToString ());
			entry.Changed += delegate { preference.BoxedValue = entry.Text; };
			return entry;
		}
	}
}
