                              /*
                               * Base identifier for videos. It keeps a list of data sources sorted
                               * by SourceComparer and gives default answers (false, an empty list,
                               * null) that derived identifiers override. It also holds the shared
                               * cleanup used when a video loses its identification: deleting
                               * orphan identification rows, deleting album and artist rows that
                               * only the given track uses, and resetting the track to an unknown
                               * artist and album with placeholder tags. Categorize and
                               * UnCategorize set a video's NeverIdentify flag. UnCategorize also
                               * clears the video's type and result before saving.
                               */
                              using System;
using System.Collections.Generic;
using System.Collections;

using Banshee.Collection.Database;
using Banshee.ServiceStack;

namespace Banshee.VideoIdentifier
{
    /// <summary>
    /// Generic class for identification of video within Banshee Sources
    /// </summary>    
    public class Identifier
    {
        protected List<IVideoDataSource> data_sources;

        public Identifier ()
        {
            data_sources = new List<IVideoDataSource> ();
        }

        protected virtual VideoNature SupportedVideoNature {
            get { return VideoNature.Uncategorized; }
        }

        public virtual void AddDataSource (IVideoDataSource data_source)
        {            
            data_sources.Add (data_source);
            // The list is re-sorted on every add, so it stays in SourceComparer order whatever
            // order sources arrive in.
            data_sources.Sort (new SourceComparer ());
        }
        
        public virtual bool Identify (DatabaseTrackInfo track, DatabaseVideosIdentified video)
        {
            return false;
        }
        
        public virtual bool WriteResult (DatabaseTrackInfo track, object result)
        {
            return false;
        }
        
        public virtual bool RemoveResultFromDB (DatabaseTrackInfo track, object result)
        {
            return false;
        }
        
        public virtual bool RemoveOrphansFromDB ()
        {
            foreach (DatabaseVideosIdentified video in DatabaseVideosIdentified.FindOrphans ()) {
                DatabaseVideosIdentified.Provider.Delete (video);
            }
            
            // Download records for albums no longer in CoreAlbums are dropped as well.
            ServiceManager.DbConnection.Execute (
                "DELETE FROM CoverArtDownloads WHERE AlbumID NOT IN (SELECT AlbumID from CoreAlbums)");
            
            return true;
        }
        
        public virtual bool ConstructResultFromDB (object result)
        {
            return false;
        }
        
        public virtual ArrayList GetAllResults (DatabaseVideosIdentified video)
        {
            return new ArrayList ();
        }
        
        public virtual object CompleteSearchResult (object result)
        {
            return null;
        }

        private bool IsOrphanAlbum (DatabaseAlbumInfo input)
        {
            if (!string.IsNullOrEmpty (input.Title)) {
                // Fewer than two tracks means only this track (or none) uses the album. Albums
                // without a title are never orphans, which keeps the empty-titled unknown album
                // made by UncategorizeTrack.
                return DatabaseTrackInfo.Provider.Count ("CoreTracks.AlbumID = ?", input.DbId) < 2;
            } else
                return false;
        }
        
        private bool IsOrphanArtist (DatabaseArtistInfo input)
        {
            if (!string.IsNullOrEmpty (input.Name)) {
                return DatabaseTrackInfo.Provider.Count ("CoreTracks.ArtistID = ?", input.DbId) < 2;
            } else
                return false;
        }
        
        private bool DeleteCoverArt (DatabaseAlbumInfo album)
        {
            return Banshee.Base.CoverArtSpec.DeleteAllCovers (album.ArtworkId);
        }
                
        /// <summary>
        /// Must run while the track still points at its old album and artist, because the counts
        /// include this track. CommonIdentifier calls it before UncategorizeTrack for that reason.
        /// </summary>
        protected bool RemoveOrphans (DatabaseTrackInfo track)
        {
            if (track.Album != null && track.Album.DbId > 0) {
                if (IsOrphanAlbum (track.Album)) {
                    // Download rows and cover files are removed before the album row itself.
                    ServiceManager.DbConnection.Execute (
                        "DELETE FROM CoverArtDownloads WHERE AlbumID = ?",
                        track.Album.DbId);                      
                    DeleteCoverArt (track.Album);
                    DatabaseAlbumInfo.Provider.Delete (track.Album);
                }
            }
            
            if (track.Artist != null && track.Artist.DbId > 0) {
                if (IsOrphanArtist (track.Artist)) {
                    DatabaseArtistInfo.Provider.Delete (track.Artist);
                }
            }
            
            return true;
        }

        public bool UncategorizeTrack (DatabaseTrackInfo track)
        {
            // Empty artist and album names look up, or create, the shared unknown entries that the
            // track is moved to.
            DatabaseArtistInfo unknown_artist = DatabaseArtistInfo.FindOrCreate ("","");
            track.ArtistId = unknown_artist.DbId;
            
            DatabaseAlbumInfo unknown_album = DatabaseAlbumInfo.FindOrCreate (
                unknown_artist, "", "", false);
            track.AlbumId = unknown_album.DbId;

            // The genre text goes through Catalog.GetString, so it is stored in the user's
            // language.
            track.Genre = Mono.Unix.Catalog.GetString ("Not Classified");
            track.TrackTitle = String.Empty;
            track.Composer="NO"; // this is used in the banshee categorization engine
                                 // never change it. 
            track.Year = 0;
            track.Save ();
            return true;
        }

        public void Categorize (DatabaseVideosIdentified video)
        {
            // Only clears the never-identify flag and saves; it does not run identification.
            video.NeverIdentify = false;
            video.Save ();
        }

        public void UnCategorize (DatabaseTrackInfo track, DatabaseVideosIdentified video, object result)
        {         
            // Sets NeverIdentify and clears type, algorithm and identified state; the video row is
            // saved last, after the result or track cleanup.
            video.NeverIdentify = true;
            video.Type = VideoNature.Uncategorized;
            video.Algorithm = 0;
            video.Identified = false;
            
            if (result != null) {
                // we could have no result to remove if we don't have an
                // identifier associated to the video type.
                RemoveResultFromDB (track, result);
                // Only the local parameter is cleared; the caller's reference is unchanged.
                result = null;
            } else {
                // if we have no result to remove we must uncategorize the track
                UncategorizeTrack (track);
            }
            video.Save ();
        }
    }
}
