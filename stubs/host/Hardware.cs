// Stand-in for the host framework's hardware layer (Banshee.Hardware): one optical drive whose
// disc is a folder named by the setting hardware/disc_folder. While that folder exists the drive
// holds a mounted disc volume (its mount point the folder, its name the folder's name); the folder
// is watched, so a disc can be put in (the folder made) and taken out (the folder removed) while
// the program runs. An ejected disc stays out until its folder goes and comes back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Hyena;

using Banshee.Configuration;
using Banshee.ServiceStack;

namespace Banshee.Hardware
{
	public interface IDevice
	{
		string Uuid { get; }
		string Name { get; }
	}

	public interface IVolume : IDevice
	{
		string DeviceNode { get; }
		string MountPoint { get; }
		void Unmount ();
		void Eject ();
	}

	public interface IDiscVolume : IVolume
	{
	}

	public interface ICdromDevice : IDevice, IEnumerable<IVolume>
	{
	}

	public class DeviceAddedArgs : EventArgs
	{
		public DeviceAddedArgs (IDevice device)
		{
			Device = device;
		}

		public IDevice Device { get; private set; }
	}

	public class DeviceRemovedArgs : EventArgs
	{
		public DeviceRemovedArgs (string uuid)
		{
			DeviceUuid = uuid;
		}

		public string DeviceUuid { get; private set; }
	}

	public delegate void DeviceAddedHandler (object o, DeviceAddedArgs args);
	public delegate void DeviceRemovedHandler (object o, DeviceRemovedArgs args);

	// The disc in the drive: the folder, mounted at itself.
	internal class DiscVolume : IDiscVolume
	{
		private string folder;
		private bool mounted = true;

		public DiscVolume (string folder)
		{
			this.folder = folder;
		}

		public event EventHandler Ejected;

		public string Uuid {
			get { return "disc:" + folder; }
		}

		public string Name {
			get { return Path.GetFileName (folder); }
		}

		public string DeviceNode {
			get { return folder; }
		}

		public string MountPoint {
			get { return mounted ? folder + Path.DirectorySeparatorChar : null; }
		}

		public void Unmount ()
		{
			mounted = false;
		}

		public void Eject ()
		{
			mounted = false;
			Log.InformationFormat ("Disc {0} ejected", Name);
			EventHandler handler = Ejected;
			if (handler != null)
				handler (this, EventArgs.Empty);
		}
	}

	internal class CdromDevice : ICdromDevice
	{
		internal DiscVolume Disc { get; set; }

		public string Uuid {
			get { return "cdrom"; }
		}

		public string Name {
			get { return "DVD drive"; }
		}

		public IEnumerator<IVolume> GetEnumerator ()
		{
			DiscVolume disc = Disc;
			if (disc != null)
				yield return disc;
		}

		IEnumerator IEnumerable.GetEnumerator ()
		{
			return GetEnumerator ();
		}
	}

	public class HardwareManager : IService, IDisposable
	{
		public static readonly SchemaEntry<string> DiscFolderSchema = new SchemaEntry<string> (
			"hardware", "disc_folder", "", "Disc folder", "The folder that stands for the disc in the drive");

		private CdromDevice drive = new CdromDevice ();
		// The folder of an ejected disc: out of the drive until the folder is gone.
		private string ejected_folder;
		private uint timer;

		public event DeviceAddedHandler DeviceAdded;
		public event DeviceRemovedHandler DeviceRemoved;

		public HardwareManager ()
		{
			Poll ();
			timer = GLib.Timeout.Add (500, delegate {
				Poll ();
				return true;
			});
		}

		public IEnumerable<ICdromDevice> GetAllCdromDevices ()
		{
			yield return drive;
		}

		// Puts the disc in or takes it out as its folder comes and goes.
		private void Poll ()
		{
			string folder = DiscFolderSchema.Get ();
			bool present = !String.IsNullOrEmpty (folder) && Directory.Exists (folder);
			DiscVolume removed = null, added = null;
			lock (drive) {
				if (!present || folder != ejected_folder)
					ejected_folder = null;
				DiscVolume disc = drive.Disc;
				if (disc != null && (!present || disc.DeviceNode != folder)) {
					drive.Disc = null;
					removed = disc;
				}
				if (drive.Disc == null && present && ejected_folder == null) {
					added = new DiscVolume (folder);
					added.Ejected += OnDiscEjected;
					drive.Disc = added;
				}
			}
			if (removed != null) {
				Log.InformationFormat ("Disc {0} removed", removed.Name);
				DeviceRemovedHandler handler = DeviceRemoved;
				if (handler != null)
					handler (this, new DeviceRemovedArgs (removed.Uuid));
			}
			if (added != null) {
				Log.InformationFormat ("Disc {0} inserted", added.Name);
				DeviceAddedHandler handler = DeviceAdded;
				if (handler != null)
					handler (this, new DeviceAddedArgs (added));
			}
		}

		// An ejected disc leaves the drive quietly: whoever ejected it unmaps it.
		private void OnDiscEjected (object o, EventArgs args)
		{
			DiscVolume disc = (DiscVolume) o;
			lock (drive) {
				ejected_folder = disc.DeviceNode;
				if (drive.Disc == disc)
					drive.Disc = null;
			}
		}

		public void Dispose ()
		{
			if (timer != 0)
				GLib.Source.Remove (timer);
			timer = 0;
		}

		string IService.ServiceName {
			get { return "HardwareManager"; }
		}
	}
}
