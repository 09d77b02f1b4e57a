// Stand-in for the host framework's actions (Banshee.Gui.InterfaceActionService and its action
// groups): one GTK UIManager with the host's menu, header toolbar and track context menu, where
// the project merges its UI files (embedded resources) and action groups.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

using Gtk;
using Mono.Unix;

using Hyena;
using Banshee.ServiceStack;
using Banshee.Sources;

namespace Banshee.Gui
{
	public class BansheeActionGroup : ActionGroup
	{
		public BansheeActionGroup (string name) : base (name)
		{
		}

		public void AddImportant (params ActionEntry [] entries)
		{
			Add (entries);
			foreach (ActionEntry entry in entries)
				this[entry.name].IsImportant = true;
		}
	}

	public class GlobalActions : BansheeActionGroup
	{
		public GlobalActions () : base ("Global")
		{
			Add (new ActionEntry [] {
				new ActionEntry ("MediaMenuAction", null, Catalog.GetString ("_Media"), null, null, null),
				new ActionEntry ("EditMenuAction", null, Catalog.GetString ("_Edit"), null, null, null),
				new ActionEntry ("ImportAction", "gtk-open", Catalog.GetString ("_Import Media..."), "<control>I",
					Catalog.GetString ("Import media from a folder"), OnImport),
				new ActionEntry ("PreferencesAction", Stock.Preferences, Catalog.GetString ("_Preferences"), "",
					Catalog.GetString ("Modify your personal preferences"), OnPreferences),
				new ActionEntry ("QuitAction", Stock.Quit, Catalog.GetString ("_Quit"), "<control>Q",
					Catalog.GetString ("Quit Brarodex"), OnQuit)
			});
		}

		private void OnImport (object o, EventArgs args)
		{
			Banshee.Library.Gui.ImportDialog dialog = new Banshee.Library.Gui.ImportDialog ();
			ResponseType response = dialog.Run ();
			Banshee.Library.IImportSource source = dialog.ActiveSource;
			dialog.Destroy ();
			if (response == ResponseType.Ok && source != null)
				source.Import ();
		}

		private void OnPreferences (object o, EventArgs args)
		{
			Banshee.Preferences.Gui.PreferenceDialog dialog = new Banshee.Preferences.Gui.PreferenceDialog ();
			dialog.Run ();
			dialog.Destroy ();
		}

		private void OnQuit (object o, EventArgs args)
		{
			Banshee.ServiceStack.Application.Shutdown ();
		}
	}

	// The actions that work on a source: ActionSource is the source they act on. While a source
	// is active, the UI file it names (ActiveSourceUIResource, embedded beside its class) is
	// merged, and its unmap action (eject, disconnect) is offered when it can be unmapped.
	public class SourceActions : BansheeActionGroup
	{
		private uint active_source_ui;

		public SourceActions () : base ("Source")
		{
			Add (new ActionEntry [] {
				new ActionEntry ("UnmapSourceAction", Stock.Disconnect, Catalog.GetString ("Disconnect"), "<shift>Delete",
					null, OnUnmapSource)
			});
			this["UnmapSourceAction"].Visible = false;
			ServiceManager.ServiceStarted += delegate (ServiceStartedArgs args) {
				SourceManager sources = args.Service as SourceManager;
				if (sources != null)
					sources.ActiveSourceChanged += delegate { ThreadAssist.ProxyToMain (OnActiveSourceChanged); };
			};
		}

		public Source ActionSource {
			get { return ServiceManager.SourceManager.ActiveSource; }
		}

		private void OnActiveSourceChanged ()
		{
			Source source = ActionSource;
			ResourceUIManager ui = ServiceManager.Get<InterfaceActionService> ().UIManager;
			if (active_source_ui != 0)
				ui.RemoveUi (active_source_ui);
			active_source_ui = 0;
			string resource = source == null ? null : source.Properties.GetString ("ActiveSourceUIResource");
			if (resource != null)
				active_source_ui = ui.AddUiFromResource (resource, source.GetType ());

			IUnmapableSource unmapable = source as IUnmapableSource;
			Gtk.Action unmap = this["UnmapSourceAction"];
			unmap.Visible = unmapable != null && unmapable.CanUnmap;
			unmap.Label = source == null ? null : source.Properties.GetString ("UnmapSourceActionLabel") ?? Catalog.GetString ("Disconnect");
			unmap.IconName = source == null ? null : source.Properties.GetString ("UnmapSourceActionIconName");
		}

		private void OnUnmapSource (object o, EventArgs args)
		{
			IUnmapableSource source = ActionSource as IUnmapableSource;
			if (source == null || !source.CanUnmap)
				return;
			if (source.ConfirmBeforeUnmap) {
				Hyena.Widgets.HigMessageDialog dialog = new Hyena.Widgets.HigMessageDialog (
					ServiceManager.Get<GtkElementsService> ().PrimaryWindow, DialogFlags.Modal, MessageType.Question,
					ButtonsType.OkCancel, String.Format (Catalog.GetString ("{0}?"), this["UnmapSourceAction"].Label), null);
				ResponseType response = (ResponseType) dialog.Run ();
				dialog.Destroy ();
				if (response != ResponseType.Ok)
					return;
			}
			Log.InformationFormat ("Unmapping {0}", ActionSource.Name);
			source.Unmap ();
		}
	}

	// The actions on the tracks selected in the active source's track list.
	public class TrackActions : BansheeActionGroup
	{
		public TrackActions () : base ("Track")
		{
			Add (new ActionEntry [] {
				new ActionEntry ("TrackEditorAction", Stock.Edit, Catalog.GetString ("_Edit Track Information"), null,
					Catalog.GetString ("Edit information on the selected tracks"), OnTrackEditor)
			});
		}

		private void OnTrackEditor (object o, EventArgs args)
		{
			ITrackModelSource source = ServiceManager.SourceManager.ActiveSource as ITrackModelSource;
			List<Banshee.Collection.TrackInfo> selection = source == null ? null
				: new List<Banshee.Collection.TrackInfo> (source.TrackModel.SelectedItems);
			if (selection == null || selection.Count == 0)
				return;
			Banshee.Gui.TrackEditor.TrackEditorDialog dialog = new Banshee.Gui.TrackEditor.TrackEditorDialog (selection);
			if (dialog.Run () == ResponseType.Ok)
				dialog.Save ();
			dialog.Destroy ();
		}
	}

	public class InterfaceActionService : IService
	{
		private const string CoreUI = @"<ui>
  <menubar name='MainMenu'>
    <menu name='MediaMenu' action='MediaMenuAction'>
      <menuitem name='Import' action='ImportAction'/>
      <placeholder name='MediaActions'/>
      <separator/>
      <menuitem name='Quit' action='QuitAction'/>
    </menu>
    <menu name='EditMenu' action='EditMenuAction'>
      <placeholder name='EditActions'/>
      <menuitem name='TrackEditor' action='TrackEditorAction'/>
      <menuitem name='Preferences' action='PreferencesAction'/>
    </menu>
  </menubar>
  <popup name='TrackContextMenu'>
    <menuitem name='TrackEditor' action='TrackEditorAction'/>
  </popup>
  <toolbar name='HeaderToolbar'>
    <placeholder name='SourceActions'/>
  </toolbar>
</ui>";

		private ResourceUIManager ui_manager = new ResourceUIManager ();
		private Dictionary<string, ActionGroup> groups = new Dictionary<string, ActionGroup> ();

		public InterfaceActionService ()
		{
			GlobalActions = new GlobalActions ();
			ViewActions = new BansheeActionGroup ("View");
			SourceActions = new SourceActions ();
			AddActionGroup (GlobalActions);
			AddActionGroup (ViewActions);
			AddActionGroup (SourceActions);
			AddActionGroup (new TrackActions ());
			ui_manager.AddUiFromString (CoreUI);
		}

		public ResourceUIManager UIManager {
			get { return ui_manager; }
		}

		public GlobalActions GlobalActions { get; private set; }
		public BansheeActionGroup ViewActions { get; private set; }
		public SourceActions SourceActions { get; private set; }

		public void AddActionGroup (ActionGroup group)
		{
			groups[group.Name] = group;
			ui_manager.InsertActionGroup (group, 0);
		}

		public ActionGroup FindActionGroup (string name)
		{
			ActionGroup group;
			return groups.TryGetValue (name, out group) ? group : null;
		}

		// "Group.Action"
		public Gtk.Action FindAction (string path)
		{
			int dot = path.IndexOf ('.');
			ActionGroup group = dot < 0 ? null : FindActionGroup (path.Substring (0, dot));
			return group == null ? null : group.GetAction (path.Substring (dot + 1));
		}

		string IService.ServiceName {
			get { return "InterfaceActionService"; }
		}
	}

	// The host's UI manager. The parts embed their UI files under their namespace
	// (NAMESPACE.FILE), since several name a file alike: the caller's namespace picks it.
	public class ResourceUIManager : UIManager
	{
		[MethodImpl (MethodImplOptions.NoInlining)]
		public new uint AddUiFromResource (string name)
		{
			return AddUiFromResource (name, new StackFrame (1).GetMethod ().DeclaringType);
		}

		// The UI file of a class's namespace (or an outer one), else the plain name.
		internal uint AddUiFromResource (string name, Type caller)
		{
			// Unlike the host's manager, which reads the resource from the assembly that calls it,
			// this stub looks only in the assembly it is built into, trying the caller's namespace
			// and then each outer namespace before the plain name.
			Assembly assembly = Assembly.GetExecutingAssembly ();
			for (string ns = caller.Namespace; !String.IsNullOrEmpty (ns); ns = ns.Contains (".") ? ns.Substring (0, ns.LastIndexOf ('.')) : null) {
				using (Stream stream = assembly.GetManifestResourceStream (ns + "." + name)) {
					if (stream != null)
						return AddUiFromString (new StreamReader (stream).ReadToEnd ());
				}
			}
			using (Stream stream = assembly.GetManifestResourceStream (name)) {
				if (stream == null)
					throw new FileNotFoundException ("UI resource not found", name);
				return AddUiFromString (new StreamReader (stream).ReadToEnd ());
			}
		}
	}
}
