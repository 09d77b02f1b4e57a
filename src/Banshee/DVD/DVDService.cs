using System;
using System.IO;
using System.Collections.Generic;
using Mono.Unix;

using Gtk;
using Gdk;

using Banshee.Widgets;
using Banshee.Hardware;
using Banshee.Sources;
using Banshee.Sources.Gui;
using Banshee.Kernel;
using Banshee.MediaEngine;
using Banshee.Configuration;
using Banshee.ServiceStack;
using Banshee.Preferences;
using Banshee.Collection;

using Banshee.Gui;
using Hyena.Gui;
using Hyena.Widgets;

namespace Banshee.DVD
{
	#region Main DVD Service

	/// <summary>
	/// Extension service that keeps one DVDSource per mounted video disc, keyed by volume Uuid, and
	/// provides the Play and Backup actions. All mapping and unmapping runs under lock(this), so
	/// startup mapping and device events never interleave.
	/// </summary>
	public class DVDService : IExtensionService, IDisposable, IDelayedInitializeService
	{
		/// <summary>
		/// A Uuid present here means its source is already in the device list, so mapping the same
		/// volume again does nothing.
		/// </summary>
		private Dictionary<string, DVDSource> sources;

		/// <summary>
		/// One view is shared by every source. It is created in DelayedInitialize and handed to
		/// each DVDSource.
		/// </summary>
		private ISourceContents view;

		private uint ui_manager_id = 0;

		public DVDService ()
		{
			sources = new Dictionary<string, DVDSource>();
		}

		public void Initialize ()
		{
		}

		public void DelayedInitialize ()
		{
			// MapCdromDevice and MapDiscVolume take the same lock again from this thread, which
			// works because Monitor locks are reentrant.
			lock (this) {
				// Hook Preferences service
				InstallPreferences ();

				// Create a view widget
				view = new DVDView();

				// Map the optical drives already present.
				foreach (ICdromDevice device in ServiceManager.HardwareManager.GetAllCdromDevices ()) {
					// Drives present before the handlers below are hooked are mapped here. Drives
					// that appear later come in through DeviceAdded.
					MapCdromDevice (device);
				}

				// Watch for new devices
				ServiceManager.HardwareManager.DeviceAdded += OnHardwareDeviceAdded;
				ServiceManager.HardwareManager.DeviceRemoved += OnHardwareDeviceRemoved;

				InterfaceActionService action_service = ServiceManager.Get<InterfaceActionService> ();
				// The group is only created when it is absent, so the actions are never registered
				// twice.
				if (action_service.FindActionGroup ("DVDSourceActions") == null) {
					BansheeActionGroup group = new BansheeActionGroup ("DVDSourceActions");
					group.AddImportant (
						new ActionEntry ("PlayAction", Gtk.Stock.MediaPlay,
							Catalog.GetString ("_Play"), null,
							null, OnPlay),
						new ActionEntry ("BackupAction", null,
							Catalog.GetString ("_Backup DVD"), null, null,
							OnBackup)
					);
					group ["BackupAction"].IconName = "media-import-audio-cd";

					action_service.AddActionGroup (group);
				}
				// The merge id is kept so Dispose can remove exactly this UI merge.
				ui_manager_id = action_service.UIManager.AddUiFromResource ("GlobalUI.xml");
			}
		}


		/// <summary>
		/// parse a CD-rom device for video discs.
		/// </summary>
		private void MapCdromDevice (ICdromDevice device)
		{
			lock (this) {
				// A drive can expose several volumes. Only disc volumes can become sources.
				foreach (IVolume volume in device) {
					if (volume is IDiscVolume) {
						MapDiscVolume (volume as IDiscVolume);
					}
				}
			}
		}


		/// <summary>
		/// create, setup and attach a source to an IDiscVolume node.
		/// </summary>
		private void MapDiscVolume (IDiscVolume volume)
		{
			lock (this) {
				// A volume is treated as a video disc only when it is mounted and has a VIDEO_TS
				// directory. The path is built by plain concatenation, so MountPoint must already
				// end with a separator.
				if (!this.sources.ContainsKey (volume.Uuid) && // Check that we do not already know this source
				    volume.MountPoint != null &&
				    Directory.Exists (volume.MountPoint + "VIDEO_TS")) {
					DVDSource source = null;

					// On Windows the name combines drive and label, e.g. "D:" and "MOVIE" give "D:
					// (MOVIE)". The cast requires the Windows backend volume type.
					if (Hyena.PlatformDetection.IsWindows) {
						Banshee.WindowsBackend.Volume currentVolume = (Banshee.WindowsBackend.Volume)volume;
						source = new DVDSource (this, volume,
							currentVolume.LogicalDrive + " (" + currentVolume.DriveInfo.VolumeLabel + ")",
							currentVolume.DriveInfo.VolumeLabel,
							this.view);
					} else {
						source = new DVDSource (this, volume, volume.Name, volume.Name, this.view);
					}
					sources.Add (volume.Uuid, source);
					ServiceManager.SourceManager.DeviceList.AddChildSource (source);
				}
			}
		}


		/// <summary>
		/// remove the DVD source attached to an IDiscVolume node.
		/// </summary>
		internal void UnmapDiscVolume (string uuid)
		{
			lock (this) {
				if (sources.ContainsKey(uuid)) {
					// If the shared view is showing this source, it is cleared first so it stops
					// drawing the cover of a source that is about to be disposed.
					DVDSource source = sources[uuid];

					//stop drawing cover
					if (((DVDView)view).Source == source) {
						((DVDView)view).Clear ();
					}

					// The source leaves the device list before it is disposed. The Uuid is dropped
					// last.
					ServiceManager.SourceManager.DeviceList.RemoveChildSource (source); 
					source.Dispose ();
					sources.Remove (uuid);
				}
			}
		}


		/// <summary>
		/// we are notified there is hardware change. Try to identify and map if a DVD is detected.
		/// </summary>
		private void OnHardwareDeviceAdded (object o, DeviceAddedArgs args)
		{
			lock (this) {
				// A whole drive maps each of its disc volumes, and a single disc volume maps
				// itself. Any other device is ignored.
				if (args.Device is ICdromDevice) {
					MapCdromDevice (args.Device as ICdromDevice);
				} else if (args.Device is IDiscVolume) {
					MapDiscVolume (args.Device as IDiscVolume);
				}
			}
		}


		/// <summary>
		/// we are notified of hardware device removed. try to unmap DiscVolume entry for that uuid.
		/// </summary>
		private void OnHardwareDeviceRemoved (object o, DeviceRemovedArgs args)
		{
			lock (this) {
				// UnmapDiscVolume ignores Uuids that have no source, so every removed device can
				// be passed straight through.
				UnmapDiscVolume (args.DeviceUuid);
			}
		}


		/// <summary>
		/// create a new entry in the nowplaying view for the active DVD source.
		/// </summary>
		public void Play() {
			InterfaceActionService action_service = ServiceManager.Get <InterfaceActionService> ();
			// Play expects the selected action source to be a DVDSource.
			DVDSource source = action_service.SourceActions.ActionSource as DVDSource;

			// Play is allowed while the source is idle or already playing. Any other
			// status shows the busy dialog.
			if(source.status != DVDSource.Status.Idle && source.status != DVDSource.Status.Playing){
				ErrorDialog.Show (Catalog.GetString ("The device is busy"), 
				  string.Format (Catalog.GetString ("The device {0} is currently {1}. Please wait or abort the operation."), source.Volume.DeviceNode, source.GetStatusString ()));
				return;
			}

			// Returning false makes this idle callback run only once.
			Banshee.ServiceStack.Application.RunIdle (delegate {
				// The track is reopened only when a different track is loaded or the engine is
				// idle, so pressing Play on the disc that is already playing does not restart it.
				if (ServiceManager.PlayerEngine.CurrentTrack != source.TrackInfo
				    || ServiceManager.PlayerEngine.ActiveEngine.CurrentState == PlayerState.Idle ) {
					ServiceManager.PlayerEngine.OpenPlay (source.TrackInfo);
				}
				foreach (Source psource in ServiceManager.SourceManager.Sources) {
					// The now-playing source is found by type name. If none matches, the active
					// source stays as it is.
					if (psource.TypeName == "NowPlayingSource") {
						ServiceManager.SourceManager.SetActiveSource (psource);
						break;
					}
				}

				return false;
			});
		}

		/// <summary>
		/// triger playing of the source, either by typeing OnPlay on current selected source, 
		/// or through a playing button on the view.
		/// </summary>
		private void OnPlay (object sender, EventArgs args) {
			Play();
		}

		/// <summary>
		/// start the backup process. if a DVD file is playing, early stop is provided.
		/// </summary>
		private void OnBackup (object sender, EventArgs args)
		{
			InterfaceActionService action_service = ServiceManager.Get<InterfaceActionService> ();
			DVDSource source = action_service.SourceActions.ActionSource as DVDSource;

			// Ask if we want to stop playback if the engine is playing the same volume
			string engine_uri = (ServiceManager.PlayerEngine.ActiveEngine.CurrentUri == null) ? "" : ServiceManager.PlayerEngine.ActiveEngine.CurrentUri.ToString();
			if (engine_uri == "dvd://" + source.Volume.DeviceNode && ServiceManager.PlayerEngine.ActiveEngine.CurrentState != PlayerState.Idle) {
				HigMessageDialog md = new HigMessageDialog (null, DialogFlags.Modal,
					MessageType.Question, ButtonsType.YesNo, Catalog.GetString ("Would you like to stop playback of the DVD ?"), Catalog.GetString ("The backup cannot proceed unless the playback is stopped first."));
				ResponseType response = (ResponseType)md.Run ();
				md.Destroy ();
				if (response != ResponseType.Yes) {
					return;
				}
				ServiceManager.PlayerEngine.Close ();
			}
			// verify that we are ready to rip
			if (source.status != DVDSource.Status.Idle) {
				ErrorDialog.Show (Catalog.GetString ("The device is busy"), 
				  string.Format (Catalog.GetString ("The device {0} is currently {1}. Please wait or abort the operation."), source.Volume.DeviceNode, source.GetStatusString ()));
				return;
			}

			source.Backup ();
		}

		#region Preferences
		private void InstallPreferences ()
		{
			PreferenceService service = ServiceManager.Get<PreferenceService> ();
			// The preference service may be absent. In that case nothing is hooked, and
			// UninstallPreferences skips as well.
			if (service == null) {
				return;
			}
			service.InstallWidgetAdapters += OnPreferencesServiceInstallWidgetAdapters;
		}

		private void UninstallPreferences ()
		{
			PreferenceService service = ServiceManager.Get<PreferenceService> ();
			if (service == null) {
				return;
			}
			service.InstallWidgetAdapters -= OnPreferencesServiceInstallWidgetAdapters;
		}

		private void OnPreferencesServiceInstallWidgetAdapters (object o, EventArgs args)
		{
		}
		#endregion

		#region IService Implementation

		string IService.ServiceName {
			get { return "DVDService"; }
		}
		#endregion

		#region IDisposable Implementation
		public void Dispose ()
		{
			lock (this) {
				// Unhook Preferences service
				UninstallPreferences ();

				// No need to watch any longer for new devices
				ServiceManager.HardwareManager.DeviceAdded -= OnHardwareDeviceAdded;
				ServiceManager.HardwareManager.DeviceRemoved -= OnHardwareDeviceRemoved;

				// Clean up sources
				foreach (DVDSource source in sources.Values) {
					source.Dispose ();
					ServiceManager.SourceManager.RemoveSource (source);
				}
				sources.Clear ();
				// With sources set to null, the mapping methods cannot run after Dispose.
				sources = null;

				view = null;

				InterfaceActionService action_service = ServiceManager.Get<InterfaceActionService> ("InterfaceActionService");
				action_service.UIManager.RemoveUi (ui_manager_id);
			}
		}
		#endregion

	}

	#endregion
}
