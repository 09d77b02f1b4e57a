using System;
using Hyena;
using Hyena.Data.Sqlite;

using Banshee.Collection;
using Banshee.Base;
using Banshee.Collection.Database;
using Banshee.ServiceStack;

using System.Collections.Generic ;

namespace ObvaTo
{
        /// <summary>
        /// Identifier parses files and regiters them into watsever the source
        /// </summary>
        public class Identifier
        {
                /// <summary>
                /// Data sources are added later through AddDataSource.
                /// </summary>
                public Identifier()
                {
                        data_sources = new List<IdentifierDataSource>();
                }

                /// <summary>
                /// A <see cref="VideoNature"/> to tell droppper source use this identifier
                /// </summary>
                protected virtual VideoNature SupportedVideoNature {
                        get {
                                return VideoNature.Unidentified;
                        }
                }

                #region Public methods
                public virtual void AddDataSource( IdentifierDataSource data_source)
                {
                        data_sources.Add(data_source);
                }
                /// <summary>
                /// Identifies a video
                /// </summary>
                /// <param name="track">
                /// A <see cref="DatabaseTrackInfo"/>
                /// </param>
                /// <returns>
                /// A <see cref="System.Object"/> an object that can be accepted by WriteResult
                /// </returns>
                public virtual object Identify(DatabaseTrackInfo track, DatabaseVideosIdentified video)
                {
                        return null;
                }

                /// <summary>
                /// Given the DatabaseTrackInfo and the result object, write the results by changing DatabaseTrackInfo and saving it
                /// </summary>
                /// <param name="track">
                /// A <see cref="DatabaseTrackInfo"/>
                /// </param>
                /// <returns>
                /// A <see cref="System.Boolean"/>
                /// </returns>
                public virtual bool WriteResult( DatabaseTrackInfo track, object result, DatabaseVideosIdentified video_identified)
                {
                        return false;
                }

                public virtual bool RemoveOrphansFromDB()
                {
                        return true;
                }

		public virtual object GetMoreInfo (object result)
		{
			return null ;
		}

                #endregion
                #region Private Methods

		/// <summary>
		/// An album counts as orphaned when fewer than two tracks still refer to it, which allows
		/// for the track being removed; untitled albums are never treated as orphans.
		/// </summary>
		bool IsOrphanAlbum (DatabaseAlbumInfo input)
		{
			if (!String.IsNullOrEmpty (input.Title))
			{
			    string query = "CoreTracks.AlbumID = ?" ;
			    return DatabaseTrackInfo.Provider.Count (query, input.DbId) < 2 ;
			}
			return false ;
		}


		bool IsOrphanArtist (DatabaseArtistInfo input)
		{
			if (!String.IsNullOrEmpty (input.Name))
			{
			    string query = "CoreTracks.ArtistID = ?" ;
			    return DatabaseTrackInfo.Provider.Count (query, input.DbId) < 2 ;
			}
			return false ;
		}

		bool DeleteCoverArt (DatabaseAlbumInfo album)
		{
			return CoverArtSpec.DeleteAllCovers (album.ArtworkId) ;
		}

                /// <summary>
                /// Deletes the track's album, its cover downloads and cover art, and its artist,
                /// when no other track uses them. Call before deleting the track itself, since the
                /// counts include it.
                /// </summary>
                protected bool RemoveOrphans (DatabaseTrackInfo track)
                {
                        if (track.Album != null && track.Album.DbId > 0 && IsOrphanAlbum(track.Album))
                        {
			       // Download rows go before the album row, so no rows are left pointing at a
			       // deleted album.
			       ServiceManager.DbConnection.Execute("DELETE FROM CoverArtDownloads WHERE AlbumID = ?", track.Album.DbId);
				DeleteCoverArt (track.Album) ;
                              DatabaseAlbumInfo.Provider.Delete(track.Album);
                        }
                        if (track.Artist != null && track.Artist.DbId > 0 && IsOrphanArtist(track.Artist))
                        {
                              DatabaseArtistInfo.Provider.Delete(track.Artist);
                        }

                        return true;
                }
                #endregion
                protected List<IdentifierDataSource> data_sources ;
        }
}
