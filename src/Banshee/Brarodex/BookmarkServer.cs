/*
 * Keeps one resume position per track: GetBookmark loads a track's bookmark record and prunes
 * duplicates, GetBookmarkForTrack replies with the stored position through SendData, and
 * SetBookmarkForTrack creates or updates the record and mirrors it into the bookmark UI. Database
 * calls run on the calling thread, while every BookmarkUI change is posted to the main thread
 * through ThreadAssist.ProxyToMain.
 */
using System;

using Banshee.ServiceStack;
using Hyena.Json;
using Hyena;
using Banshee.Bookmarks;
using Banshee.Sources;
using Banshee.Database;
using Hyena.Data.Sqlite;
using System.Collections.Generic;

using ObvaTo;                            // only for log / exception handling               
using ObvaTo.WebContentExtractor;         // For Extractable obj & StringDict
using Banshee.BrarodexContent;

namespace Banshee.Brarodex {
	public class BookmarkServer : CommonDatabaseExportJson
	{
			
        // Returns the DatabaseBookmarkInfo for the specified trackID
        // or null if no bookmark is found
        private DatabaseBookmarkInfo GetBookmark(int track_id) {
            DatabaseBookmarkInfo bookmark = null;
            List<DatabaseBookmarkInfo> bookmarks = new List<DatabaseBookmarkInfo>();
            // The first row returned is the one kept, whatever its position or age.
            foreach (var temp_bookmark in DatabaseBookmarkInfo.Provider.FetchAllMatching("TrackID = ?", track_id)) {
                if (bookmark == null) {
                    bookmark = temp_bookmark;
                } else {
                    // If by some weird coincidence we have more than one bookmark for this TrackID,
                    // remove all but the one found above
                    bookmarks.Add(temp_bookmark);
                }
            }

            foreach (var temp_bookmark in bookmarks) {
                // The UI removal is posted to the main thread using a Bookmark rebuilt from the
                // record's fields, while the database delete below runs right away on this thread.
                Hyena.ThreadAssist.ProxyToMain(() => {
                    DateTime created_at = Hyena.DateTimeUtil.ToDateTime(temp_bookmark.CreatedAt);
                    Banshee.Bookmarks.Bookmark bookmark_temp = new Banshee.Bookmarks.Bookmark(temp_bookmark.DbId, temp_bookmark.TrackID, (uint)temp_bookmark.Position, created_at);
                    Banshee.Bookmarks.BookmarkUI.Instance.RemoveBookmark(bookmark_temp);
                });
                DatabaseBookmarkInfo.Provider.Delete(temp_bookmark);
            }
            return bookmark;
        }

		internal int GetBookmarkForTrack (string service_name, int track_id)
		{
			int position = 0;
            DatabaseBookmarkInfo bookmark = GetBookmark(track_id);

			// A track with no bookmark is still answered, with Position 0.
			if (bookmark!=null ) {
				position = bookmark.Position;
			}

			JsonObject response = new JsonObject ();
			response.Add ("TrackID", track_id);
			response.Add ("Position", position);
			return SendData ("Bookmark", response);
		}
		
		internal void SetBookmarkForTrack (string service_name, int track_id, int position)
		{
            DatabaseBookmarkInfo bookmark = GetBookmark(track_id);
            DateTime dateTimeNow = DateTime.Now;

            // An existing record is updated in place rather than a second one being added, and its
            // CreatedAt is reset to now on every call, so saving twice leaves one record stamped
            // with the later call's time.
            if (bookmark == null) {
                bookmark = new DatabaseBookmarkInfo();
                bookmark.TrackID = track_id;
            }
            bookmark.Position = position;
            bookmark.CreatedAt = (int)Hyena.DateTimeUtil.FromDateTime(dateTimeNow);

            bookmark.Save();

            // Runs after Save, so the UI bookmark takes its DbId from the record as saved.
            Hyena.ThreadAssist.ProxyToMain(() => {
                Banshee.Bookmarks.Bookmark bookmark_temp = new Banshee.Bookmarks.Bookmark(bookmark.DbId, bookmark.TrackID, (uint)bookmark.Position, dateTimeNow);
                Banshee.Bookmarks.BookmarkUI.Instance.AddBookmark(bookmark_temp);
            });
			
			JsonObject response = new JsonObject ();
			response.Add ("TrackID", track_id);
			response.Add ("Position", position);
		}		
	}

}
