using Banshee.Collection;
using Banshee.Hardware;
using Banshee.Base;
using Hyena;

namespace Banshee.DVD
{
	public class DVDDiscModel : MemoryTrackListModel
	{	
		public DVDDiscModel () : base ()
		{
		}

                public void NotifyUpdated()
                {
                    OnReloaded();
                }
                
		public void LoadModelFromDisc (IDiscVolume volume)
		{
                    Clear();                    
                    TrackInfo track = new TrackInfo();
                    track.Uri = new SafeUri("dvd://"+volume.DeviceNode, true);                    
                    track.AlbumTitle = "";    
                    track.AlbumArtist = "";
                    // The flags mark the track as savable to the database but pointing at media
                    // outside the library.
                    track.MediaAttributes |= TrackMediaAttributes.CanSaveToDatabase;
                    track.MediaAttributes |= TrackMediaAttributes.ExternalResource;
                    
                    Add (track);
                    Reload();                    
                }		
	}
}
