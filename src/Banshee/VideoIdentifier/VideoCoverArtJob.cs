/*
 * Runs a LockeableJob that downloads cover art for video tracks. Each element that is a
 * DatabaseTrackInfo goes to VideoCoverArtService.DownloadTrackCover, and any other element is
 * ignored. When the job finishes, after the base handling, VideoIdentifierService is asked to
 * update all tracks.
 */
using Mono.Unix;
using ObvaTo;
using Banshee.Collection.Database;
using Banshee.ServiceStack;

namespace Banshee.VideoIdentifier {
    public class VideoCoverArtJob : LockeableJob {
        
        VideoCoverArtService service;
        public VideoCoverArtJob (DatabaseTrackInfo track, VideoCoverArtService service) 
            : base (track, Catalog.GetString("Downloading Cover Art For Videos"))
        {
            this.service = service;
            
            this.max_threads = 0;
            this.wait_before_exit_time = 5000;
        }

        protected override void ProcessElement (object element)
        {
            DatabaseTrackInfo track = element as DatabaseTrackInfo;
            if (track != null) {
                service.DownloadTrackCover (track);
            }
        }
        
        protected override void OnJobFinished ()
        {
            base.OnJobFinished ();
            ServiceManager.Get<VideoIdentifierService> ().UpdateAllTracks ();
        }
    }    
}
