/*
 * Fetches an image from a URI into a given cache file as JPEG. It first swaps a film poster URI
 * for the larger poster when the database has one, and scales the image down to a maximum width
 * when asked. Returns 1 if the file already exists, 2 after a save that leaves the file in place,
 * and -1 when the file is still absent after saving.
 */
namespace Banshee.Brarodex {
    using System;
    using System.IO;
    using System.Net;
    using Gdk;
    using Hyena;
    using Banshee.IO;
    using Banshee.Base;
    using Banshee.Metadata;
    using Banshee.Collection.Database;


    public class ArtCoverQueryJob : MetadataServiceJob {
        public int DownloadUri(string uri, string filename, bool resize, int max_width) {
            // FilmInfo handling
            DatabaseFilmInfo movie_info = DatabaseFilmInfo.Provider.FetchFirstMatching("PosterUri = ?", uri);
            if (movie_info != null) {
                if (movie_info.PosterBig != null) {
                    uri = movie_info.PosterBig.AbsoluteUri; 
                }
            }

            if (Banshee.IO.File.Exists(new SafeUri(filename))) {
                return 1;
            }

			HttpWebResponse web_response = GetHttpStream(new Uri(uri));

            Stream uri_data = web_response.GetResponseStream();
            Stream data = null;

			Pixbuf pixbuf;
			using (web_response)
				pixbuf = new Pixbuf(uri_data);
			// Height follows the aspect ratio: a 1000x1500 image with max_width 500 gives ratio
			// 1.5 and is scaled to 500x750, while images no wider than max_width are kept as they
			// are.
			if (resize && (pixbuf.Width > max_width)) {
				float ratio = (float)pixbuf.Height/(float)pixbuf.Width;
				Pixbuf scaled_pixbuf = pixbuf.ScaleSimple(max_width, (int)(max_width*ratio), InterpType.Bilinear);
				data = new MemoryStream(scaled_pixbuf.SaveToBuffer("jpeg"));
			}

			if (data == null) {
				data = new MemoryStream(pixbuf.SaveToBuffer("jpeg"));
			}

            SaveAtomically(filename, data);
            
            data.Close ();

			if (!Banshee.IO.File.Exists(new SafeUri(filename))) {
				return -1;
			}

            return 2; // download successful
        }
    }
}
