/*
 * Fetches one image into a local cache file only once, recording the file path and whether the
 * file exists afterwards. The constructor only picks the file name and the source URL; Run does
 * the download and the optional downscaling.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

using Hyena;
using Banshee.Metadata;
using Banshee.Base;
using Banshee.Collection.Indexer;
using Banshee.Collection.Database;
using Banshee.ServiceStack;

namespace Banshee.Brarodex {
      public class ImageCacheQueryJob : MetadataServiceJob
      {
            private string uri;
            public string filename;
            public bool result;
            private bool resize;
            private int  max_width;

            public ImageCacheQueryJob (string url, string base_path, bool resize, int max_width)
            {
                  // The cache name is the MD5 of the requested URL plus that URL's extension, so
                  // repeated requests for one URL map to one file.
                  string file_name = CryptoUtil.Md5Encode (url, System.Text.Encoding.UTF8);

                  if (!Banshee.IO.Directory.Exists (base_path)) {
                        Banshee.IO.Directory.Create (base_path);
                  }

                  filename = Path.Combine (base_path, String.Format ("album-{0}{1}", file_name, Path.GetExtension (url)));

                  this.resize = resize;
                  this.max_width = max_width;

                  //Save original url and replace it by the bigger on it's a movie
                  var film_info = DatabaseFilmInfo.Provider.FetchFirstMatching("PosterUri = ?", url);
                  // When a film's PosterUri equals the URL, the larger poster is downloaded
                  // instead, but the file name stays keyed on the original URL, so later lookups
                  // still hit the cache.
                  if (film_info == null) {
                        uri = url;
                  } else {
                        uri = film_info.PosterBig.AbsoluteUri;
                  }
            }
            
            public override void Run ()
            {
                  // An existing file skips the download, so resize settings only take effect the
                  // first time.
                  if (Banshee.IO.File.Exists (new SafeUri (filename))) {
                        result = true;
                        return;
                  }

                  HttpWebResponse response = GetHttpStream (new System.Uri (uri));
                  Stream stream = response.GetResponseStream ();
                  Stream file_stream = null;
                  
                  Gdk.Pixbuf cover_pixbuf;
                  using (response)
                        cover_pixbuf = new Gdk.Pixbuf (stream);
                  
                  // Only images wider than max_width are scaled, keeping the aspect ratio:
                  // 1000x1500 with max_width 300 becomes 300x450. The output is always JPEG.
                  if (resize && cover_pixbuf.Width > max_width) {
                        float factor = (float) cover_pixbuf.Height / (float) cover_pixbuf.Width;
                        var scaled_buf = cover_pixbuf.ScaleSimple (max_width, 
                                (int) (max_width * factor), Gdk.InterpType.Bilinear);
                        file_stream = new MemoryStream (scaled_buf.SaveToBuffer ("jpeg"));
                        scaled_buf.Dispose ();
                  }
                  
                  if (file_stream == null) {
                        file_stream = new MemoryStream (cover_pixbuf.SaveToBuffer ("jpeg"));
                  }
                  cover_pixbuf.Dispose ();
                  
                  SaveAtomically (filename, file_stream);
                  // result reports whether the file exists after saving.
                  result = Banshee.IO.File.Exists (new SafeUri (filename));
                  
            }
      }
}
