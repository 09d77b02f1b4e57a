// Stand-in for the host framework's library import (Banshee.Library.LibraryImportManager): a file
// path becomes a CoreTracks row of the music or video library with the tags that taglib-sharp reads.
using System;
using System.Collections.Generic;
using System.IO;

using Hyena;

using Banshee.Collection;
using Banshee.Collection.Database;
using Banshee.ServiceStack;
using Banshee.Sources;

namespace Banshee.Library
{
	public class LibraryImportManager : IService
	{
		// The libraries that tracks were imported to since they were last notified.
		private HashSet<PrimarySource> added = new HashSet<PrimarySource> ();

		public LibraryImportManager ()
		{
		}

		// Imports one file now; an unreadable file throws, as the callers expect.
		public DatabaseTrackInfo DirectImport (string path)
		{
			string full_path = Path.GetFullPath (path);
			SafeUri uri = new SafeUri (full_path);
			int existing = DatabaseTrackInfo.GetTrackIdForUri (uri.AbsoluteUri);
			if (existing > 0)
				return DatabaseTrackInfo.Provider.FetchSingle (existing);

			DatabaseTrackInfo track = new DatabaseTrackInfo ();
			track.Uri = uri;
			using (TagLib.File file = TagLib.File.Create (full_path)) {
				TagLib.Tag tag = file.Tag;
				bool is_video = (file.Properties.MediaTypes & TagLib.MediaTypes.Video) != 0;
				track.TrackTitle = String.IsNullOrEmpty (tag.Title) ? Path.GetFileNameWithoutExtension (full_path) : tag.Title;
				track.ArtistName = tag.JoinedPerformers;
				track.AlbumTitle = tag.Album;
				track.Genre = tag.FirstGenre;
				track.Year = (int) tag.Year;
				track.TrackNumber = (int) tag.Track;
				track.TrackCount = (int) tag.TrackCount;
				track.Composer = tag.FirstComposer;
				track.Conductor = tag.Conductor;
				track.Comment = tag.Comment;
				track.Duration = file.Properties.Duration;
				track.BitRate = file.Properties.AudioBitrate;
				track.MimeType = file.MimeType;
				track.MediaAttributes = is_video ? TrackMediaAttributes.VideoStream : TrackMediaAttributes.Default;
				SourceManager sources = ServiceManager.SourceManager;
				PrimarySource library = is_video ? (PrimarySource) sources.VideoLibrary : sources.MusicLibrary;
				track.PrimarySourceId = library.DbId;
			}
			track.FileSize = new FileInfo (full_path).Length;
			track.Save ();
			lock (added)
				added.Add (track.PrimarySource);
			return track;
		}

		// Imports a file, or a folder's files, in a job of the scheduler; files that can't be
		// imported are skipped.
		public void Enqueue (string path)
		{
			string local = path.StartsWith ("file://") ? new SafeUri (path).LocalPath : path;
			ServiceManager.JobScheduler.Add (new ImportJob (this, local));
		}

		private class ImportJob : Hyena.Jobs.SimpleAsyncJob
		{
			private LibraryImportManager manager;
			private string path;

			public ImportJob (LibraryImportManager manager, string path) : base ("Importing media", Hyena.Jobs.PriorityHints.None)
			{
				this.manager = manager;
				this.path = path;
			}

			protected override void Run ()
			{
				string [] files = Directory.Exists (path)
					? Directory.GetFiles (path, "*", SearchOption.AllDirectories)
					: new string [] { path };
				Array.Sort (files);
				for (int i = 0; i < files.Length; i++) {
					Status = Path.GetFileName (files[i]);
					Progress = (double) i / files.Length;
					try {
						manager.DirectImport (files[i]);
					} catch (Exception e) {
						Log.DebugFormat ("Not imported: {0}: {1}", files[i], e.Message);
					}
				}
				ThreadAssist.ProxyToMain (manager.NotifyAllSources);
				OnFinished ();
			}
		}

		// Lets each library source that tracks were imported to reload them.
		public void NotifyAllSources ()
		{
			List<PrimarySource> sources;
			lock (added) {
				sources = new List<PrimarySource> (added);
				added.Clear ();
			}
			foreach (PrimarySource source in sources)
				source.NotifyTracksAdded ();
		}

		string IService.ServiceName {
			get { return "LibraryImportManager"; }
		}
	}
}
