/*
 * A hidden, borderless form catches Windows device-change messages and reports volume arrivals and
 * removals to the HardwareManager it was given. On each message it reads the drive letter from the
 * broadcast structure. It maps that letter to a volume name through VolumeDeviceClass._volumeNames
 * and passes every Volume with that name to the manager. Arrival first rebuilds the
 * VolumeDeviceClass snapshot so the new drive is included. Removal looks the letter up in the
 * snapshot taken at construction or at the latest arrival.
 */
namespace Banshee.WindowsBackend
{
    internal sealed class HardwareMonitor : System.Windows.Forms.Form
    {
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        private const int DBT_DEVTYP_VOLUME = 0x00000002;

        private HardwareManager manager;
        private VolumeDeviceClass volumes;
        
        public HardwareMonitor (HardwareManager m)
        {
            manager = m;
            // Together with the borderless style, the 1x1 size set in OnLoad and hiding on
            // activation, this keeps the window off screen and out of the taskbar. It exists only
            // to receive messages.
            this.MinimizeBox = this.MaximizeBox = this.ShowInTaskbar = this.ShowIcon = false;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Text = "Brarodex hardware monitor";
            this.Load += OnLoad;
            Activated += OnActivated;
            volumes = new VolumeDeviceClass ();
            if (volumes.Devices.Count == 0)
                Hyena.Log.Debug("no volume detected !");
        }
        
        private void OnLoad (object sender, System.EventArgs e)
        {
            this.Size = new System.Drawing.Size(1, 1);
        }

        private void OnActivated (object sender, System.EventArgs e)
        {
            this.Visible = false;
        }

        protected override void WndProc (ref System.Windows.Forms.Message m)
        {
            // The form's default handling runs first, so device messages are only observed here
            // and never swallowed.
            base.WndProc(ref m);
            if (m.Msg == WM_DEVICECHANGE) {
                switch (m.WParam.ToInt32 ()) {
                case DBT_DEVICEARRIVAL: {
                        // Offset 4 of the DEV_BROADCAST_HDR is dbch_devicetype. It is checked
                        // before the full volume structure is marshalled, because other device
                        // types use different layouts.
                        int type = System.Runtime.InteropServices.Marshal.ReadInt32 (m.LParam, 4);
                        if (type == DBT_DEVTYP_VOLUME) {
                            Native.DEV_BROADCAST_VOLUME v = (Native.DEV_BROADCAST_VOLUME)System.Runtime.InteropServices.Marshal.PtrToStructure(m.LParam, typeof(Native.DEV_BROADCAST_VOLUME));
                            char driveletter = Native.DriveMaskToLetter(v.dbcv_unitmask);
                            
                            // The snapshot is replaced so a drive mounted after the last
                            // enumeration can be matched.
                            volumes = new VolumeDeviceClass ();
                            
                            string uuidAux;
                            // If the letter has no entry, uuidAux stays null.
                            volumes._volumeNames.TryGetValue(driveletter.ToString(), out uuidAux);
                            foreach (Volume vol in volumes.Devices)
                                if (vol.VolumeName == uuidAux)
                                    manager.OnDeviceAdded (vol);
                        }
                    }
                    break;

                case DBT_DEVICEREMOVECOMPLETE: {
                        int type = System.Runtime.InteropServices.Marshal.ReadInt32(m.LParam, 4);
                        if (type == DBT_DEVTYP_VOLUME) {
                            Native.DEV_BROADCAST_VOLUME v = (Native.DEV_BROADCAST_VOLUME)System.Runtime.InteropServices.Marshal.PtrToStructure(m.LParam, typeof(Native.DEV_BROADCAST_VOLUME));
                            char driveletter = Native.DriveMaskToLetter(v.dbcv_unitmask);
                            string uuidAux;
                            // No rebuild happens here, so the lookup uses the mappings recorded
                            // before the removal.
                            volumes._volumeNames.TryGetValue(driveletter.ToString(), out uuidAux);
                            foreach (Volume vol in volumes.Devices)
                                if (vol.VolumeName == uuidAux)
                                    manager.OnDeviceRemoved (vol.Uuid);
                        }
                    }
                    break;
                }
            }
        }
    }
}
