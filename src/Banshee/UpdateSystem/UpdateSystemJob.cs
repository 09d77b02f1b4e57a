/*
 * Background job that asks a server whether two modules have newer versions, downloads whatever is
 * newer into the temp folder, and then installs it. Each module's XML definition names a full
 * installer and two patches with their versions. Each one is compared with a locally stored
 * version and fetched only when newer. Downloads collect in downloaded_files, which
 * InstallDownloadedFiles consumes and clears. Results pass upward as integers, where a negative
 * value means failure.
 */
using System;
using System.Threading;
using System.Security.Cryptography;
using System.IO;
using Banshee.Configuration;
using Banshee.ServiceStack;
using Banshee.Web;
using Banshee.IO;
using Banshee.Base;
using Hyena;
using Hyena.Data.Sqlite;
using Hyena.Jobs;
using Mono.Unix;
using ObvaTo;
using System.Collections.Generic;
using Banshee.Brarodex;

namespace Banshee.UpdateSystem
{
	public class UpdateSystemJob : SimpleAsyncJob
	{
		public static readonly SchemaEntry<string> update_url = new SchemaEntry<string> ("brarodex_update", "update_uri", "http://downloads.example/media/download/versions/", "Brarodex Updates Server", "URL to the server handling all Brarodex 2 updates.");
		public string downloaded_file;
		public List<DownloadedFile> downloaded_files;
		
		public string version_type;
		public string version_languages;
		
		public UpdateSystemJob ()
		{
			version_type = "Update";
			version_languages = "en";
			
        	this.Title = Catalog.GetString ("Update System");
			this.PriorityHints = PriorityHints.DataLossIfStopped; 
			this.SetResources (new Resource [] { Resource.Cpu, Resource.Disk});
            CanCancel = false;
		}
		
		protected override void Run () {
			System.Threading.Thread.Sleep (500);
			Status = Catalog.GetString ("Looking for a new version");
			// UpdateModule returns the count of downloaded files, 0 when nothing is new or a
			// download failed, and -1 on an exception. Only 0 lets the second module be checked,
			// because DownloadPatch replaces downloaded_files on every call.
			if (UpdateModule("brarodexcore", "new_brarodexcore_win32.xml") == 0) {
				Status = Catalog.GetString ("Looking for a new version");
				UpdateModule("immersed", "immersed_win32.xml");
			}
			InstallDownloadedFiles();
			// Refreshes a button on the active source once installing is done, but only if that
			// service is registered.
			if (ServiceManager.Get<BrarodexService> () != null)
		    	BrarodexService.Immersed.UpdateButton (ServiceManager.SourceManager.ActiveSource);
			OnFinished ();
		}
		
		protected void InstallDownloadedFiles() {
			if (downloaded_files == null) {
				return;
			}
			foreach (DownloadedFile df in downloaded_files) {
				// Stops at the first result other than 0. That is either a failed patch or an
				// installer, which returns 1 because the user decides later whether it runs.
				if (df.Install(this) != 0) {
					break;
				}
			}
			// Cleared so a repeated Run doesn't reinstall the same files.
			downloaded_files = null;
		}
		
		protected string GetCurrentVersionFilename(string filename)	{
			return System.IO.Path.Combine (Hyena.Paths.InstalledApplicationDataRoot, filename);
		}
		protected string GetCurrentVersion(string filename)	{
			String file = GetCurrentVersionFilename (filename);
			try {
				using (StreamReader reader = new StreamReader(file)) {
					return reader.ReadToEnd();
				}
			} catch (Exception e) {
			}
			
			// Any read failure, including a missing file, yields this lowest version, so every
			// valid remote version counts as newer and is fetched.
			return "0.0.0.0";
		}
		class XmlUrls : SimpleXmlParser
		{
			public List<String> urls;
			/// <summary>
			/// Collects the text of every url element; isOk turns true once at least one has been
			/// seen.
			/// </summary>
			protected override void OnLabel (string elementName, string value)
            {
                switch (elementName) {
                    case "url":
						if (urls == null) {
							urls = new List<String>();
						}
						urls.Add(value);
                        break;
				}
			}	
			public bool isOk () {
				return (urls != null) && (urls.Count > 0);
			}
		}
		
		protected int UpdateModule (string module, string update_definition) {
			try {
				string url = update_url.Get();
				
				string url_version = url + "/" + update_definition;
				SimpleXmlParser new_version = new SimpleXmlParser ();
				
				// A negative result from Read means the definition could not be fetched or parsed,
				// so nothing is downloaded.
				if (new_version.Read(url_version, "brarodex") >= 0) {
					int download_result = DownloadPatch(new_version, url, module);
					if (download_result > 0) {
						Status = Catalog.GetString ("Downloaded file ready");
						
						System.Threading.Thread.Sleep (1500);
						return download_result;
					}
				}
			} catch (Exception e) {
				return -1;
			}
			return 0;
		}
		protected int DownloadPatch (SimpleXmlParser new_version, string url, string module) {
		
			downloaded_files = new List<DownloadedFile>();
			// The installer is compared with "<module>.version" and the patches with
			// "<module>_patch.version"; only a patch install writes a version file.
			int result = DownloadIfNewer(url, module, new_version.Get("installer"), module + ".version", new_version.Get("version"));
			if (result > 0) {
				downloaded_files.Add(new DownloadedFile(downloaded_file, false, null, null));
			} else if (result < 0) {
				downloaded_files = null;
				return result;
			}
			// Pass 0 checks the base patch against "version", and pass 1 checks the follow-up
			// patch against "patch_version". Both compare with the same stored file, so both can
			// download in one run. Installing them in list order leaves the later version
			// recorded.
			for (int x=0; x < 2; x++) {
				string new_version_value = x == 0 ? new_version.Get("version") : new_version.Get("patch_version");
				string new_version_file =  x == 0 ? new_version.Get("base_patch") : new_version.Get("patch");
				string current_version_filename = module + "_patch.version";
				
				
				result = DownloadIfNewer(url, module, new_version_file, current_version_filename, new_version_value);
				if (result > 0) {
					downloaded_files.Add(new DownloadedFile(downloaded_file, true, new_version_value, GetCurrentVersionFilename(module + "_patch.version")));
				} else if (result < 0) {
					downloaded_files = null;
					return result;
				}
			}
			return downloaded_files.Count;
		}
		
		protected int DownloadIfNewer (string url, string module, string file_to_download, string current_version_filename, string new_version) {
			if (file_to_download == null || new_version == null) {
				return 0;
			}
			Version current_version = new Version (GetCurrentVersion(current_version_filename));
			
			if (current_version.CompareTo(new Version (new_version)) < 0) {
				return DownloadFile(file_to_download, url);
			} else {
				return 0;
			}
		}
		private int DownloadFile (string filename, string url) {
			if (filename == null) {
				return -2;
			}
			// For example, "patch.cab" becomes "Update_en_patch.cab", used for both the server
			// path and the temp copy.
			filename = version_type + "_" + version_languages + "_" + filename;
			String download_url = url + "/" + filename;			

			String destination_path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), filename);
			return CopyUrl (download_url, destination_path, filename);
		}
		
		protected int CopyUrl (string url, string destination_path, string filename) {
			int result = -1;
			SafeUri destination_uri = new SafeUri(destination_path);
			try {
				Status = Catalog.GetString ("Retrieving information") + ": " + url;
				
				HttpRequest request = new HttpRequest (url);
				
				if (request != null) {
					request.GetResponse ();
				
					if (request.Response != null) {
						// A temp file whose size already equals the server's Content-Length is
						// reused without downloading (result 1). A fresh, complete download
						// returns 2; anything else stays at -1.
						if (Banshee.IO.File.Exists(destination_uri) && Banshee.IO.File.GetSize(destination_uri) == request.Response.ContentLength) {
							request.Response.Close ();
							downloaded_file = destination_path;
							result = 1;
						} else {
							Status = Catalog.GetString ("Downloading") + ": " + filename;
							System.IO.Stream from = request.GetResponseStream ();
							// SaveStream returns 0 only when the bytes copied equal
							// Content-Length, so a short transfer leaves the result at -1.
							if (from != null && SaveStream(from, Banshee.IO.File.OpenWrite(destination_uri,true), (int)request.Response.ContentLength) >= 0) {
								from.Close();
								downloaded_file = destination_path;
								result = 2;
								Progress = 0;
							}
						}
					}
				}
			} catch (Exception e) {
				// The error stays in the job status for three seconds before the job moves on.
				Status = e.Message;
				System.Threading.Thread.Sleep (3000);
			}
			return result;
		}
		
		
		private int SaveStream (System.IO.Stream from, System.IO.Stream to, int length) {
			Progress = 0;
			const int BUF_SIZE = 8192;
			bool close_streams = true;
			int result = -1;
			try {
                long position = 0;
                byte [] data = new byte [BUF_SIZE];

                int n = 0;
                while ((n = from.Read (data, 0, data.Length)) > 0) {
                    to.Write (data, 0, n);
                    position += n;
					// Bytes so far divided by the expected length: 16384 of 65536 bytes gives
					// 0.25.
					Progress = (double)((float)position / (float)length);
                }
				if (position == length) {
					result = 0;
				}
            } finally {
                // close_streams is always true, so both streams close even when a read or write
                // throws.
                if (close_streams) {
                    from.Close ();
                    to.Close ();
				}
            }
			return result;
		}
	}
}
