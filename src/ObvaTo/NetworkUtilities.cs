/*
 * Network and archive helpers: download a URI into a file or a string through Banshee's
 * HttpRequest, copy streams, and extract a zip archive next to itself. A download is written to a
 * ".part" file and renamed only after the size check, so the target name appears only for a
 * finished file. An existing target is returned at once with no request made. Extraction uses a
 * directory named after the archive as its marker: if that directory already exists, nothing is
 * extracted again.
 */
using System;
using System.IO;
using System.IO.Compression;
using Hyena;
using Banshee.Base;
using Banshee.Web;
using Banshee.ServiceStack;
using Banshee.Configuration;
using Banshee.Configuration.Schema;
using ICSharpCode.SharpZipLib.Zip;

namespace ObvaTo {
    public class NetworkUtilities {

        /// <summary>
        /// Returns true only when it created the directory; false means the directory was already
        /// there, which UncompressZipFile reads as "already extracted".
        /// </summary>
        static bool createDirectory (string path)
        {
            if (!Directory.Exists (path)) {
                Directory.CreateDirectory (path);
                return true;
            } else {
                return false;
            }
        }

        public static bool getUriToFile (string uri, string path)
        {
            return getUriToFile (new SafeUri(uri), new SafeUri(SafeUri.FilenameToUri(path)));
        }

        public static bool getUriToFile (SafeUri uri, SafeUri path)
        {
            // An existing file counts as downloaded; its size and content are not checked.
            if (File.Exists (path.AbsolutePath))
                return true;

            string directory = Path.GetDirectoryName (path.AbsolutePath);

            createDirectory (directory);

            var req = new HttpRequest (uri); 
            req.GetResponse ();

            // Writing to a sibling ".part" name keeps a partial download from passing the
            // File.Exists check above. When the server sends no length (ContentLength -1), the
            // size check is skipped.
            string part = path.AbsolutePath + ".part";
            using (var stream = req.GetResponseStream ()) {
                // CopyStream closes this stream in its finally block, so the .part file is
                // released before the length check and the move.
                FileStream fos = new FileStream (part, FileMode.Create);
                CopyStream (stream, fos);
            }
            // Only a whole download takes the file's name
            if (req.Response.ContentLength >= 0 && new FileInfo (part).Length != req.Response.ContentLength)
                throw new IOException ("The download of " + uri.AbsoluteUri + " was cut short");
            // After a short download the .part file stays on disk, and the next call truncates it
            // through FileMode.Create.
            File.Move (part, path.AbsolutePath);
            return true;
        }

        /// <summary>
        /// Copies in 64 KiB chunks until Read returns 0. It always closes target, even when reading
        /// throws, so the caller gives up target; source is left open.
        /// </summary>
        public static void CopyStream(Stream source, Stream target) 
        {
            const int bufSize = 0x10000;

            byte[] buf = new byte[bufSize];

            try {
                int bytesRead;
                while ((bytesRead = source.Read(buf, 0, bufSize))  > 0)
                    target.Write(buf, 0, bytesRead);
            } finally {
                target.Close();
            }
        }

        public static string getUriToString (string uri)
        {
            string result = "";

            var req = new HttpRequest (uri); 
            req.GetResponse ();

            using (var stream = req.GetResponseStream ()) {
                // StreamReader detects the encoding from a byte-order mark and otherwise decodes
                // as UTF-8; the whole body is held in memory.
                using (var reader = new StreamReader (stream)) {
                    result = reader.ReadToEnd ();
                }
            }

            return result;
        }

        public static string getUriToString (System.Uri uri)
        {
            return getUriToString (uri.AbsoluteUri);
        }

        public static string getUriToString (SafeUri uri)
        {
            return getUriToString (uri.AbsoluteUri);
        }

        public static string UncompressZipFile (SafeUri file_path)
        {
            string directory_path = Path.GetDirectoryName (file_path.AbsolutePath);
            // Example: /data/x/show.zip extracts into /data/x/show.
            string folder_name = Path.Combine (directory_path, Path.GetFileNameWithoutExtension (file_path.AbsolutePath));
            if (!createDirectory (folder_name)) {
                return folder_name;
            }

            using (ZipInputStream s = new ZipInputStream (File.OpenRead (file_path.AbsolutePath))) {
                ZipEntry theEntry;

                while ((theEntry = s.GetNextEntry()) != null) {

                    string fileName      = Path.GetFileName(theEntry.Name);

                    // Entries with an empty file name are directory entries and are skipped; no
                    // subdirectory is created for them.
                    if (fileName != String.Empty) {
                        string path = Path.Combine (folder_name, theEntry.Name);
                        // Entries whose resolved path falls outside the target folder, such as
                        // names containing "..", are skipped.
                        if (!IsInsideFolder (folder_name, path))
                            continue;
                        // Files already present are left as they are, not overwritten.
                        if (File.Exists (path))
                            continue;
                        using (FileStream streamWriter = File.Create (path)) {

                            int size = 2048;
                            byte[] data = new byte[2048];
                            while (true) {
                                // ZipInputStream.Read returns only the current entry's bytes and 0
                                // at the end of that entry.
                                size = s.Read (data, 0, data.Length);
                                if (size > 0) {
                                    streamWriter.Write (data, 0, size);
                                } else {
                                    break;
                                }
                            }

                        }

                    }
                }
            }
            return folder_name;
        }

        private static bool IsInsideFolder (string folder, string path)
        {
            // Both sides pass through GetFullPath, so ".." segments are resolved first. The
            // trailing separator keeps a sibling such as /a/show2 from matching /a/show as a plain
            // prefix.
            string base_path = Path.GetFullPath (folder).TrimEnd (Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath (path).StartsWith (base_path, StringComparison.Ordinal);
        }

        public static string UncompressZipFile (string file_path)
        {
            return UncompressZipFile (new SafeUri (SafeUri.FilenameToUri(file_path)));
        }
    }

}
