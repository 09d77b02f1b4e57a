/*
 * Queues JSON cover requests and serves them from a background thread that polls every 50 ms. Each
 * pass reports requests whose file is already cached, downloads one item from the front of the
 * queue, and sends all finished elements together under "ArtCover". The queue and the closed flag
 * are shared between callers and that thread, and both are touched under a lock on the instance.
 * Close ends the loop after its current pass.
 */
namespace Banshee.Brarodex {
	using System;
	using System.IO;
	using System.Text;
	using System.Collections;

	using Gdk;
	using Mono.Unix;

    using Hyena;
    using Hyena.Json;

	using Banshee.IO;
    using Banshee.Base;
	using Banshee.Metadata;

	public class ArtCoversServer : CommonDatabaseExportJson {
        public static string root_path = Path.Combine (XdgBaseDirectorySpec.GetUserDirectory ("XDG_CACHE_HOME", ".cache"),
                                                     "media-art");


		ArrayList pending_covers;
		bool closed;

		public ArtCoversServer() {
			pending_covers = new ArrayList();

			ThreadAssist.Spawn(Update);
		}

		public void Close()	{
			lock(this) {
				closed = true;
			}
		}

		/// <summary>
		/// The cache name is the MD5 of the URI plus the URI's own extension, so a URI ending in
		/// ".png" maps to album-&lt;hash&gt;.png; calling this also creates the cache directory
		/// when it is missing.
		/// </summary>
		public static string GetFilename(string uri) {
			string file = CryptoUtil.Md5Encode(uri, Encoding.UTF8);

			if (!Banshee.IO.Directory.Exists(root_path)) {
				Banshee.IO.Directory.Create(root_path);
			}

			return Path.Combine(root_path, String.Format("album-{0}{1}", file, Path.GetExtension(uri)));
		}

        public static string GetUriFile(string uri) {
            string filename = GetFilename(uri);

            if (Banshee.IO.File.Exists(new SafeUri(filename))) {
                return filename;
            } else {
                return null;
            }
        }

		// asynchronous DownloadCover work - will be pushed in artwork cache directory
		public int DownloadCover(JsonObject element) {

            try {
                ArtCoverQueryJob job = new ArtCoverQueryJob();

                string uri = (string)element["url"];

                string filename = GetFilename(uri);

                int result = job.DownloadUri(uri, filename, (bool)element["resize"], (int)element["max_width"]);

                // DownloadUri returns 1 or 2 on success and -1 on failure, so result is true for
                // both a cached and a fresh file; a missing or wrongly typed key throws and the
                // catch reports false.
                element.Add("result", result >= 0 ? true : false);
                element.Add("filename", filename);

                return result;
            }
            catch (Exception) {
                element.Add("result", false);
                return -1;
            }
		}

		void UpdateDownloads() {
            lock (this) {
                if (pending_covers.Count == 0) {
                    return;
                }
            }
            
            // preparing covers array
            JsonArray downloaded_covers = new JsonArray();
            
			lock (this) {
				if (closed)	{
					return;
				}

				// we add covers that already have been downloaded here
				// and process a maximum of 4 jobs pushed at once
				int pos = 0;
				// Four slots are checked per pass, and pos moves on only for a miss because
				// RemoveAt shifts the next item into the same spot: with [cached, missing,
				// cached], the first and third are removed and the missing one stays.
				for(int i=0; i < 4; i++)	{
					if (pos < pending_covers.Count)	{
                        JsonObject element = pending_covers[pos] as JsonObject;
                        
						string filename = GetUriFile((string)element["url"]);
						if (filename != null) {
                            pending_covers.RemoveAt (pos);

							element.Add("result", true);
							element.Add("filename", filename);

							downloaded_covers.Add(element);

						} else {
							++pos;
						}
					}
				}
			}

			// The download runs outside the lock so AddDownload is not blocked while an image is
			// fetched.
			if (pending_covers.Count > 0) {
                JsonObject element = null;
                
                lock(this) {
                    if (closed) {
                        return;
                    }

                    element = pending_covers[0] as JsonObject;
                    pending_covers.RemoveAt(0);
                }

                DownloadCover (element);

				downloaded_covers.Add (element);
			}

			if (downloaded_covers.Count > 0)	{
                JsonObject response = new JsonObject();

                response.Add ("elements", downloaded_covers);
                SendData ("ArtCover", response);
			}
		}

        // downloads cover from internet in background
		public void AddDownload(JsonObject element) {
			lock(this) {
				// Only the presence of the "priority" key matters and its value is never read;
				// such items go to the front and are taken by the next download.
				if (element.ContainsKey("priority"))	{
					pending_covers.Insert(0, element);
				} else {
					pending_covers.Add(element);
				}
			}
		}

		public void Update()	{
			while(!closed) {
				UpdateDownloads();
				System.Threading.Thread.Sleep(50);
			}
		}
	}
}
