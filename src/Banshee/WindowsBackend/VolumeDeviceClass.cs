/*
 * Enumerates volume devices through the DeviceClass base for one fixed interface GUID. On
 * construction it also builds two lookup tables from the currently mounted drives: volume name to
 * drive name, and drive letter to volume name. CreateDevice turns a device path into a Volume, or
 * a DiscVolume for ready optical drives, and returns null otherwise.
 */
namespace Banshee.WindowsBackend
{
    public class VolumeDeviceClass : DeviceClass
    {
        internal System.Collections.Generic.SortedDictionary<string, string> _logicalDrives = new System.Collections.Generic.SortedDictionary<string, string>();
        internal System.Collections.Generic.SortedDictionary<string, string> _volumeNames = new System.Collections.Generic.SortedDictionary<string, string>();

        public VolumeDeviceClass()
            : base(new System.Guid("53f5630d-b6bf-11d0-94f2-00a0c91efb8b"))
        {

            System.IO.DriveInfo[] allDrives = System.IO.DriveInfo.GetDrives();


            foreach (System.IO.DriveInfo d in allDrives)
            {

                System.Text.StringBuilder sb = new System.Text.StringBuilder(1024);

                // Drives whose mount point cannot be resolved to a volume name are left out of
                // both tables.
                if (Native.GetVolumeNameForVolumeMountPoint(d.Name, sb, sb.Capacity))
                {
                    // Keyed by volume name. A drive name such as "D:\" is stored as "D:".
                    _logicalDrives[sb.ToString()] = d.Name.Replace(@"\", "");

                    // Keyed by the bare letter, for example "D". HardwareMonitor looks it up with
                    // the letter taken from a device broadcast.
                    _volumeNames[(d.Name).Substring(0, 1)] = sb.ToString();
                }
            }
        }

        internal override Device CreateDevice(DeviceClass deviceClass, Native.SP_DEVINFO_DATA deviceInfoData, string path, int index)
        {
            // get device number information
            Volume volume = null;
            // Any failure, such as the device-number query throwing, falls through to returning
            // null.
            try
            {
                DEVICE_TYPE deviceType = Native.QueryDeviceNumberForPath(path).DeviceType;
                // disc drives are only kept when they are ready
                if (deviceType == DEVICE_TYPE.CDRom)
                {
                    volume = new DiscVolume(deviceClass, deviceInfoData, path, index);
                    // An optical drive with no DriveInfo, or one not ready (no disc), is dropped.
                    if (volume.DriveInfo == null || !volume.DriveInfo.IsReady)
                        volume = null;
                }
                else
                    volume = new Volume(deviceClass, deviceInfoData, path, index);
            }
            catch
            {
            }

            return volume;
        }

    }
}
