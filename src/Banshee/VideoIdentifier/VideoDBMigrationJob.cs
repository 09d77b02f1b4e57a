/*
 * Migrates identified-video data by writing album information for each album of an identified
 * track that has no AlbumExt row yet. ShouldMigrate checks whether any such album exists. Run then
 * reads one row per album, saves info from the linked film or the TV season and series, reports
 * progress and the row's title on the main thread, and finally calls OnFinished.
 */
using System;
using Mono.Unix;
using ObvaTo;
using Banshee.ServiceStack;
using Banshee.Collection.Database;
using Hyena.Data.Sqlite;

namespace Banshee.VideoIdentifier {
    
    public class VideoDBMigrationJob : LockeableJob {
        
        /// <summary>
        /// A null text falls back to the localized "Migrating DB" label.
        /// </summary>
        public VideoDBMigrationJob (string text) : base (text ?? Catalog.GetString("Migrating DB")) {}
                
        /// <summary>
        /// Counts distinct albums among identified tracks whose album has no AlbumExt row. Run's
        /// query uses the same condition and groups by AlbumID, so this count equals its row count
        /// and serves as the progress denominator.
        /// </summary>
        public static int GetDB_1_to_2_Count ()
        {            
            
            return ServiceManager.DbConnection.Query <int> (
                "SELECT count(distinct(CoreTracks.AlbumID)) " +
                "FROM VideosIdentified, CoreTracks "+
                "where VideosIdentified.TrackID = CoreTracks.TrackID and (CoreTracks.AlbumID not in (select AlbumID from AlbumExt))");
        }
        
        /// <summary>
        /// The lookup's result is discarded. The answer is true when at least one album still lacks
        /// AlbumExt info.
        /// </summary>
        public static bool ShouldMigrate ()
        {
            DatabaseAlbumExt.FindByAlbumId (0);
                        
            return GetDB_1_to_2_Count() > 0;
        }
        
        protected override void Run ()
        {            
            long total_count = GetDB_1_to_2_Count ();
            long count = 0;
            using (HyenaDataReader reader = new HyenaDataReader (ServiceManager.DbConnection.Query (
                "SELECT VideosIdentified.Type, CoreTracks.AlbumID, VideosIdentified.FilmId, CoreTracks.Title " +
                "FROM VideosIdentified, CoreTracks "+
                "where VideosIdentified.TrackID = CoreTracks.TrackID and "+
                "(CoreTracks.AlbumID not in (select AlbumID from AlbumExt)) group by AlbumID"))) {
                while (reader.Read ()) {
                    string type = reader.Get <string> (0);
                    int album_id = reader.Get <int>(1);
                    int foreign_id = reader.Get <int>(2);
                    string title = reader.Get <string>(3);

                    // The FilmId column is a film id for "film" rows. For "tvepisode" rows it is
                    // read as a season id, and the series is found through the season's SeriesID.
                    // Other types, and rows whose film, season or series isn't found, are skipped
                    // without error.
                    if ("film" == type) {
                        DatabaseFilmInfo film = DatabaseFilmInfo.FindById (foreign_id);
                        if (film != null) {
                            film.SaveAlbumInfo (album_id);
                        }
                    } else if ("tvepisode" == type) {
                        DatabaseTVSeasonInfo season = DatabaseTVSeasonInfo.FindById (foreign_id);
                        if (season != null) {
                            DatabaseTVSerieInfo serie = DatabaseTVSerieInfo.FindById (season.SeriesID);
                            if (serie != null) {
                                serie.SaveAlbumInfo (season, album_id);
                            }
                        }
                    }
                    // Every row is counted, skipped ones included, so progress reaches 1.0 on the
                    // last row.
                    count++;
                    
                    // Progress and status are set on the main thread. For example, 3 of 12 rows
                    // gives a progress of 0.25, taken here with its row's title.
                    double progress = (double)count/(double)total_count;
                    // progress and title are declared inside the loop body, so each queued
                    // delegate captures its own row's values rather than later ones.
                    Hyena.ThreadAssist.ProxyToMain( delegate {
                        this.Progress = progress;
                        this.Status = title;
                        }
                    );
                }
            }
           
            // Runs after the reader is disposed, once every row has been handled.
            OnFinished ();
        }
        
    }
    
}
