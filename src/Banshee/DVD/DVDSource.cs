/*
 * Represents one inserted DVD as a source with a one-track model, records what the disc is, and
 * backs it up into the video library. The constructor schedules a GetIdJob whose callback stores
 * the disc ID, looks up film or series info and returns the status to Idle. Setting DVDVideoInfo
 * renames the source and fills the track's titles, and a finished backup later copies those titles
 * into its database entry. Backup writes a ".iso.tmp" file that OnBackupFinished renames or
 * deletes. Unmap aborts a running backup before ejecting on a worker thread and then disposing.
 */
using System;
using Gtk;
using Gdk;
using System.Text.RegularExpressions;
using Mono.Unix;

using Hyena;
using Hyena.Query;
using Hyena.Jobs;
using Hyena.Widgets;
using Banshee.Base;
using Banshee.IO;
using ObvaTo;
using Banshee.Sources;
using Banshee.Gui;
using Banshee.Hardware;
using Banshee.Collection;
using Banshee.ServiceStack;
using Banshee.Collection.Database;
using Banshee.MediaEngine;

namespace Banshee.DVD
{
	public class DVDSource : Banshee.Sources.Source, ITrackModelSource, IUnmapableSource, IDisposable
	{
	   	DVDService service;
	   	DVDView view;
	   	DVDDiscModel disc_model;
		string volume_name;
		
		/// <summary>
		/// Non-null only while a backup runs. OnBackupFinished clears it, and AbortRunningBackupJob
		/// loops until it is null, so volatile makes each pass re-read it.
		/// </summary>
		volatile BackupJob running_backup_job;

		/// <summary>
		/// The single track taken from disc_model. The DVDVideoInfo setter writes titles into it,
		/// and CreateDatabaseEntry copies its artist and album.
		/// </summary>
		TrackInfo track_info;
        
		public TrackInfo TrackInfo
		{
	       		get { return track_info; }
	   	}

		IDiscVolume volume;
        
		public IDiscVolume Volume
		{
			get { return volume; }
		}

        	object dvd_video_info = null;
		public event EventHandler DVDVideoInfoChanged;
       	/// <summary>
       	/// Only DatabaseFilmInfo and DatabaseTVSerieInfo update Name and the track. Any other
       	/// non-null value is stored and NotifyUser still runs, while a null value changes nothing
       	/// else. The change event is raised in every case.
       	/// </summary>
       	public object DVDVideoInfo
		{
			get
			{
				return dvd_video_info;
			}
			set
			{
				dvd_video_info = value;
				if(dvd_video_info != null)
				{
					if( dvd_video_info is DatabaseFilmInfo )
					{
						DatabaseFilmInfo film_info = dvd_video_info as DatabaseFilmInfo;
						Name = film_info.Title;
						track_info.TrackTitle = film_info.Title;
						track_info.AlbumArtist = film_info.ArtistName;
						track_info.AlbumTitle = film_info.Title;
					}
					else if( dvd_video_info is DatabaseTVSerieInfo )
					{
		                                DatabaseTVSerieInfo tvserie_info = dvd_video_info as DatabaseTVSerieInfo;                                                                                                  
						Name = tvserie_info.Name;                                                      
		                                track_info.TrackTitle = tvserie_info.Name;                                               
						// The first listed person becomes album artist only when the list has
						// entries; otherwise the earlier album artist stays.
						if(tvserie_info.persons != null && tvserie_info.persons.Count > 0)
		                        	    track_info.AlbumArtist = tvserie_info.persons[0].ToString();                                                        
		                        	track_info.AlbumTitle = tvserie_info.Name;                                                                              
					}
					NotifyUser();
				}
				if(DVDVideoInfoChanged != null)
		    			DVDVideoInfoChanged(this, new EventArgs());
			}
	   	}
	   	
	   	public event EventHandler DiscIDChanged;
		string disc_id = null;
		
		public string DiscID
		{
			get
			{
				return disc_id;
			}
		}
	   	
	   	public event EventHandler DVDStatusChanged;

		internal enum Status
		{
			Idle = 0,
			Playing = 1,
			Backing_Up = 2,
			Retrieving_ID = 3
		};
		
		Status inner_status;
		/// <summary>
		/// Every set, even to the same value, logs and raises DVDStatusChanged, which DVDView uses
		/// to enable or disable its Play and Backup actions.
		/// </summary>
		internal Status status
		{
			get
			{
				return inner_status;
			}
			private set
			{
				inner_status = value;
				Log.Debug(Name + " New status = " + inner_status.ToString());
				if(DVDStatusChanged != null)
					DVDStatusChanged(this, new EventArgs());
			
			}
		}
		
		public string GetStatusString()
		{
			switch(status)
			{
				case Status.Idle:
					return Catalog.GetString("idle");
				case Status.Playing:
					return Catalog.GetString("playing");
				case Status.Backing_Up:
					return Catalog.GetString("backing up");
				case Status.Retrieving_ID:
					return Catalog.GetString("retrieving the disk ID");
				default:
					return "";
			}
		}

		/// <summary>
		/// The view is kept only if it is a DVDView; Backup later reads its CurrentCover.
		/// </summary>
		public DVDSource(DVDService _service, IDiscVolume _volume, string _label, string _volume_name,
				Banshee.Sources.Gui.ISourceContents _view)
			: base("DVD", _label, 41, "DVDSource")
		{
			service = _service;
			volume = _volume;
			volume_name = _volume_name;
			view = _view as DVDView;

			string device = volume.DeviceNode;

			Properties.SetStringList("Icon.Name", "media-dvd");
			Properties.Set<Banshee.Sources.Gui.ISourceContents>("Nereid.SourceContents", view);
			Properties.SetString("SourcePreferencesActionLabel", Catalog.GetString("DVD Preferences"));
			Properties.SetString("UnmapSourceActionLabel", Catalog.GetString("Eject Disc"));
			Properties.SetString("UnmapSourceActionIconName", "media-eject");
			Properties.SetString("ActiveSourceUIResource", "ActiveSourceUI.xml");
			Properties.SetString("GtkActionPath", "/DVDContextMenu");

			disc_model = new DVDDiscModel();
			
			disc_model.LoadModelFromDisc(volume);
			// Index 0 is the one track LoadModelFromDisc just added.
			track_info = disc_model[0];
			
			// Stays Retrieving_ID until OnDiscIDRetrieved sets Idle at the end of the job.
			status = Status.Retrieving_ID;
			
			// On Windows the raw device is opened through the "\\.\" device path form.
			if(PlatformDetection.IsWindows)
				device = "\\\\.\\" + device;
			
			// The job calls OnDiscIDRetrieved from its own Run, with an empty string when no ID
			// was read.
			ServiceManager.JobScheduler.Add(new GetIdJob(device, new OnIDRetrievedCallback(OnDiscIDRetrieved)));

		}
		
		/// <summary>
		/// Requests cancellation, then spins until OnBackupFinished sets running_backup_job to
		/// null, so it returns only after the backup's completion path has run.
		/// </summary>
		void AbortRunningBackupJob()
		{
			running_backup_job.Cancel();
			while(running_backup_job != null)
                        {
                        }
		}

        	/// <summary>
        	/// Drops the references to the volume, service and model; Unmap calls it on the main
        	/// thread after a successful eject.
        	/// </summary>
        	public void Dispose()
        	{
        		volume = null;
           		service = null;
			disc_model = null;
			
			// The backup's end may still write its entry from track_info, so it is kept until then.
			if(running_backup_job != null)
				AbortRunningBackupJob();
			track_info = null;
		}

		/// <summary>
		/// Inserts "(n)" before the last eight characters, so the name must end with ".iso.tmp". For
		/// example, "/v/Film.iso.tmp" gives "/v/Film(1).iso.tmp", then "(2)", and so on until no
		/// backup of that name (without ".tmp") exists.
		/// </summary>
		string FindNextAvailableFilename(string filename)
		{
			int count = 0;
			string output;
			do
			{
				count++;
                                output = filename.Insert(filename.Length - 8, String.Format("({0})",count));	
			} while (File.Exists(new SafeUri(output.Remove(output.Length - 4))));
			return output;
		}

        	/// <summary>
        	/// Builds a ".iso.tmp" name from the identified title, or else from the disc ID, inside
        	/// the video library's base folder. If the final name already exists, it asks whether
        	/// to overwrite. It then sets Backing_Up and schedules a BackupJob. It returns early,
        	/// leaving the status unchanged, if the folder cannot be created or the dialog is
        	/// cancelled.
        	/// </summary>
        	public void Backup()
        	{
			string device = null;

			if(PlatformDetection.IsWindows)
			{
				device = @"\\.\" + volume.DeviceNode;
			}
			else
				device = volume.DeviceNode;
			
			string base_filename = null;
			if( dvd_video_info is DatabaseFilmInfo )
			{
		         	DatabaseFilmInfo film_info = dvd_video_info as DatabaseFilmInfo;
				base_filename = MakeValidFileName( String.Format("{0}.iso.tmp", film_info.Title) );
			}
			else if( dvd_video_info is DatabaseTVSerieInfo )
			{
		                DatabaseTVSerieInfo tvserie_info = dvd_video_info as DatabaseTVSerieInfo;
				base_filename = MakeValidFileName( String.Format("{0}.iso.tmp", tvserie_info.Name) );
			}
			else
			{
				// With neither film nor series info, the disc ID fills the name; a null disc_id
				// formats as empty, giving "unknown_dvd_.iso.tmp".
				base_filename = MakeValidFileName( String.Format("unknown_dvd_{0}.iso.tmp", disc_id) );
			}
			
			// Check that the target directory exists and create it if it doesn't
			string target_dir = ServiceManager.SourceManager.VideoLibrary.BaseDirectoryWithSeparator;
			if(!Directory.Exists(target_dir))
			{
				try
				{
					Directory.Create(target_dir);
				}
				catch(Exception e)
				{
					ErrorDialog.Show(Catalog.GetString("Target folder does not exist and could not be created"),
							String.Format(Catalog.GetString("Reason: {0}\n\nPlease select a different folder for the Video library in the Preferences menu."),
							e.Message));
					return;
				}
			}
			target_dir += base_filename;

			// The check drops the four-character ".tmp" suffix because the finished backup is
			// renamed to the plain ".iso" name.
			if(File.Exists(new SafeUri(target_dir.Remove(target_dir.Length - 4))))
			{
				string new_filename = FindNextAvailableFilename(target_dir);

				HigMessageDialog replace_file = new HigMessageDialog (
						null,
						DialogFlags.Modal, 
						Gtk.MessageType.Question, 
						ButtonsType.YesNo,
						Catalog.GetString("Overwrite file?"),
						String.Format(Catalog.GetString("File {0} already exists. Do you want to overwrite it?\n\nIf you click 'no', the backup will be saved as {1}"),
							target_dir.Remove(target_dir.Length - 4), new_filename.Remove(new_filename.Length - 4)));

				replace_file.AddButton (Gtk.Stock.Cancel, Gtk.ResponseType.Cancel, false);

				ResponseType response = (ResponseType) (replace_file.Run ());

				replace_file.Destroy ();
				    
				// Yes keeps target_dir and overwrites, and No switches to the numbered name.
				// Cancel or closing the dialog aborts the backup.
				switch (response)
				{
					case ResponseType.Yes:
						break;
					case ResponseType.No:
						target_dir = new_filename;
						base_filename = null;
						break;
					default:
						return;
				}
			}

            		status = Status.Backing_Up;
			
			// OnBackupFinished reads Filename and Cover back from this job.
			running_backup_job = new BackupJob(Name, device, target_dir, new OnBackupFinishedCallback( OnBackupFinished ), view.CurrentCover);
			ServiceManager.JobScheduler.Add(running_backup_job);
        	}
        	
        	/// <summary>
        	/// Adds a video-library entry for the finished .iso unless that URI is already there.
        	/// It copies artist and album from track_info, then stores identification data and, if
        	/// given, the cover art.
        	/// </summary>
        	private void CreateDatabaseEntry(SafeUri uri, Gdk.Pixbuf cover)
        	{
        		
		    	if( DatabaseTrackInfo.ContainsUri(uri, new int [] {ServiceManager.SourceManager.VideoLibrary.DbId}))
		    	{
		        	return;
		       	}
			    
		    	DatabaseTrackInfo track = new DatabaseTrackInfo();
			
			track.Uri = uri;
	      	track.PrimarySource = ServiceManager.SourceManager.VideoLibrary;
		    	track.MediaAttributes = TrackMediaAttributes.VideoStream;
	    	track.MediaAttributes |= TrackMediaAttributes.CanSaveToDatabase;
		    track.MediaAttributes |= TrackMediaAttributes.ExternalResource;	    													
        	
            track.AlbumArtist = track_info.AlbumArtist; 
		    track.AlbumTitle = track_info.AlbumTitle;
			    
		    	// Saving first gives the track the TrackId that the identification record below
		    	// needs.
		    	track.Save(false);
			
		        DatabaseVideosIdentified video_identified = DatabaseVideosIdentified.FetchOrCreate(track.TrackId);
               		VideoSearch.Instance.FetchIdentificationFromUri(track.Uri, video_identified, DVDVideoInfo);
		        VideoSearch.Instance.WriteResult(track, DVDVideoInfo, video_identified);
		    	if(cover != null)
		    	{
		        	// An empty album artist is passed as null when building the artist-album ID
		        	// that names the saved JPEG.
		        	string aaid = CoverArtSpec.CreateArtistAlbumId( 
		                    track.AlbumArtist == "" ? null : track.AlbumArtist, track.AlbumTitle );
		        
				SafeUri outfile_uri = new SafeUri(CoverArtSpec.GetPath(aaid));
                Hyena.Gui.GtkWorkarounds.SavePixbufToFile(cover,
						outfile_uri.AbsolutePath,
						"jpeg");				
				CoverArtUtilities.CreateImageSizes(outfile_uri.AbsolutePath);			        
		    	}
        	}
        	
        	/// <summary>
        	/// Replaces each run of characters that are invalid in file names with one space, e.g.
        	/// "Part 1/2" becomes "Part 1 2"; which characters count depends on the platform.
        	/// </summary>
        	private string MakeValidFileName( string name )
        	{
        		string invalidFileNameChars = Regex.Escape(new string(System.IO.Path.GetInvalidFileNameChars()));
        		string invalidReStr = string.Format(@"[{0}]+",invalidFileNameChars);
        		return Regex.Replace(name,invalidReStr," ");        	
        	}

		/// <summary>
		/// On success, the name is cut at the last ".tmp", so "/v/Film.iso.tmp" gives
		/// "/v/Film.iso". The database entry and disc-ID association are made before the file is
		/// renamed. On failure, the partial file is deleted. Either way the status returns to Idle
		/// and the job field is cleared, which releases AbortRunningBackupJob.
		/// </summary>
		void OnBackupFinished(bool success)
		{
			if(success)
            {
            	string new_filename = running_backup_job.Filename;
                int location = new_filename.LastIndexOf(".tmp");
                new_filename = new_filename.Remove(location);
			    CreateDatabaseEntry(new SafeUri(new_filename), running_backup_job.Cover);
			    AssociateDiscID();
            	try
            	{
		                                // A failed rename is only logged, while the database entry
		                                // already points at the final name.
		                                File.Move(new SafeUri(running_backup_job.Filename), 
							new SafeUri(new_filename));
                }
                catch(Exception e)
                {
                	Hyena.Log.Error("Could not rename '" + running_backup_job.Filename + "'"
                                	 + " to '" + new_filename + "': " + e.Message);
                }
            }
            else
            {
            	try
                {   
                       	File.Delete(new SafeUri(running_backup_job.Filename));
                }
                catch(Exception e)
                {
                         Hyena.Log.Error("Could not remove '" + running_backup_job.Filename + "': " + e.Message);
                }			
            }

            	status = Status.Idle;			
		running_backup_job = null;
		}


		
		public void ChangeCover(Gdk.Pixbuf cover)
		{
		}
        
		/// <summary>
		/// Posts the disc ID and current video info as an automatic DVD identification, and does
		/// nothing until both exist.
		/// </summary>
		public void AssociateDiscID()
		{
			if(string.IsNullOrEmpty(disc_id) || DVDVideoInfo == null)
				return;
			
			VideoSearch.Instance.PostMediaIdIdentification(disc_id, volume_name, DVDVideoInfo,
						VideoSearch.IdentificationMethod.Automatic,
						VideoSearch.MediaSupport.DVD);
		}

		/// <summary>
		/// Called directly from GetIdJob.Run, not proxied to the main thread. An empty ID skips all
		/// lookups and leaves disc_id null. Otherwise a search by ID comes first, and a hit is
		/// expanded to extended information, or kept bare if that throws. Without a hit, a filename
		/// search on the volume name follows. The status returns to Idle in all cases.
		/// </summary>
		private void OnDiscIDRetrieved(string id)
	    	{
			if(!string.IsNullOrEmpty(id))
                        {
				disc_id = id;
				
				object res;
				try
				{
                            		res = VideoSearch.Instance.SearchById(disc_id);
				}
				catch(Exception e)
				{
				    Hyena.Log.DebugFormat("got an exception while searching id {0} : {1}", id, e.Message);
				    res = null;
				}

                            	if(res != null)
                            	{
					try
					{
		                                DVDVideoInfo = VideoSearch.Instance.SearchExtendedInformation(res);
					}
					catch(Exception e)
					{
						DVDVideoInfo = res;
						Hyena.Log.DebugFormat("got an exception while fetching extended information : {0}", e.Message);
					}
                            	}
				else
				{
					try
					{
    						res = VideoSearch.Instance.SearchFilename(@"C:/" + volume_name, true, long.MaxValue);
					}
					catch(Exception e)
                                	{
						Hyena.Log.DebugFormat("got an exception while fetching extended information : {0}", e.Message);
                                	}
					if(res != null)
					{
	                                       	DVDVideoInfo = res;
					}
                            	}
				
				// Raised for any non-empty ID, whether or not a lookup found anything.
				if(DiscIDChanged != null)
			    		DiscIDChanged(this, new EventArgs());
			}
			status = Status.Idle;
	    	}

        	public override void DoubleClick()
        	{
           		service.Play();
            		base.DoubleClick();
        	}

	        /// <summary>
	        /// The disc's track offers neither editing nor viewing of its properties.
	        /// </summary>
	        public override bool HasEditableTrackProperties
	        {
	        	get { return false; }
	        }
	        
	        public override bool HasViewableTrackProperties
	        {
	        	get { return false; }
	        }

        	#region IUnmapableSource Implementation
        	public bool CanUnmap
		{
			get{ return true; }
		}
        
		public bool ConfirmBeforeUnmap
		{
			get{ return false; }
		}
        
		/// <summary>
		/// Returns true as soon as the eject is queued; the unmount and eject themselves run on a
		/// thread-pool thread.
		/// </summary>
		public bool Unmap()
		{
			// Playback of this disc's own track is stopped before the eject.
			if(ServiceManager.PlayerEngine.CurrentTrack == TrackInfo)
				ServiceManager.PlayerEngine.Close();
			
			if(running_backup_job != null)
				AbortRunningBackupJob();           
			
			SourceMessage eject_message = new SourceMessage(this);
			eject_message.FreezeNotify();
			// The message spins and cannot be closed while the eject runs.
			eject_message.IsSpinning = true;
			eject_message.CanClose = false;
			eject_message.Text = Catalog.GetString("Ejecting DVD...");
			eject_message.ThawNotify();
			PushMessage(eject_message);
			
            		System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                		try {
                    			 volume.Unmount();
                    			 volume.Eject();
	                         // Removing the source and disposing it happen on the main thread, and
	                         // only after both unmount and eject succeeded.
	                         ThreadAssist.ProxyToMain( delegate {
						service.UnmapDiscVolume(volume.Uuid);
						Dispose();
					});
				} catch(Exception e) {
                    			// On failure the same message is reused to show the error with
                    			// spinning stopped, and the source stays mapped.
                    			ThreadAssist.ProxyToMain(delegate {
						ClearMessages();
						eject_message.IsSpinning = false;
						eject_message.SetIconName("dialog-error");
						eject_message.Text = String.Format(Catalog.GetString("Could not eject DVD: {0}"), e.Message);
						PushMessage(eject_message);
					});
                    			Log.Exception(e);
				}
			});
			
                	return true;
        	}
        
		#endregion

		#region ITrackModelSource Implementation
        	public TrackListModel TrackModel
        	{
            		get { return disc_model; }
        	}
        
		/// <summary>
		/// No album or artist models are offered, and ShowBrowser is false as well.
		/// </summary>
		public AlbumListModel AlbumModel
		{
			get { return null; }
		}
		public ArtistListModel ArtistModel
		{
			get { return null; }
		}

		public void Reload()
		{
			disc_model.Reload();
		}
        
		public void RemoveSelectedTracks()
		{
		
		}
        
		public void DeleteSelectedTracks()
		{

		}
        
		public bool CanAddTracks
		{
			get { return false; }
		}
		
		public bool CanRemoveTracks
		{
			get { return false; }
		}
		
		public bool CanDeleteTracks
		{
			get { return false; }
		}
		
		public bool ConfirmRemoveTracks
		{
			get { return false; }
		}
		
		public virtual bool CanRepeat
		{
		  get { return true; }
		}
		
		public virtual bool CanShuffle
		{
		  get { return true; }
		}
		
		public bool ShowBrowser
		{
		  get { return false; }
		}
		
		public bool HasDependencies
		{
		  get { return false; }
		}
		
		public bool Indexable
		{
		  get { return false; }
		}
		
		#endregion
	}
}
