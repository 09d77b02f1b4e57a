/*
 * Runs background jobs over library tracks that identify video files, clear their identification,
 * or measure how accurate identification is against a test file. VideoIdentifierJobExt accepts
 * only video tracks whose file name passes a blacklist. It hands each track to the service for
 * automatic identification and re-queues any track that throws. It refreshes the service's tracks
 * whenever current_index is one below a multiple of 20, and when the job finishes it clears the
 * search caches, resets the online check and updates all tracks. CleanVideoIdentificationJob
 * follows the same flow but clears the identification of every video track instead.
 * VideoIdentifierJobUnitTest searches "uri|expected" pairs loaded from a file, tallies the
 * outcomes under a lock and writes them to a result file; a static helper scrapes search-result
 * pages into candidate test lines.
 */
using System;
using System.IO;
using System.Net;

using System.Threading;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Generic;

using Mono.Unix;
using Gdk;
using Gtk;

using Banshee.ServiceStack;
using Banshee.Collection;
using Banshee.Collection.Database;
using Hyena;
using Hyena.Jobs;
using Hyena.Gui.Dialogs;


using ObvaTo;



namespace Banshee.VideoIdentifier
{
	public class VideoIdentifierJobExt : LockeableJob
	{
		/// <summary>
		/// Service that does the identification, clearing and track updates; every subclass calls
		/// it from its ProcessElement.
		/// </summary>
		protected VideoIdentifierService service;

		/// <summary>
		/// A null text falls back to the localized "Identifying videos" label.
		/// </summary>
		public VideoIdentifierJobExt (VideoIdentifierService service, string text) : base (text != null ? text : Catalog.GetString ("Identifying videos"))
		{
			this.service = service;

			// Declares the CPU, disk and database as the resources this job uses.
			SetResources (Resource.Cpu, Resource.Disk, Resource.Database);
			max_threads = 8;
		}

		/// <summary>
		/// Same as the other constructor, but passes an initial list of elements to the base job.
		/// </summary>
		public VideoIdentifierJobExt (List<object> tracks, VideoIdentifierService service, string text) : base (tracks, text != null ? text : Catalog.GetString ("Identifying videos"))
		{
			this.service = service;

			SetResources (Resource.Cpu, Resource.Disk, Resource.Database);
			max_threads = 8;
		}

		protected override void OnJobFinished()
		{
			base.OnJobFinished();

			// clear the search caches to ensure we got no stuff from previous looks
			VideoSearch.Instance.ClearSearchCaches();

			// re-check if we are online
			service.ClearOnlineCheck();

			// update the tracks to update the friendly name
			service.UpdateAllTracks();
		}

		/// <summary>
		/// Called once per queued element, possibly from several threads at once, so shared work
		/// below is done inside lock(this).
		/// </summary>
		protected override void ProcessElement (object element)
		{
			DatabaseTrackInfo track = element as DatabaseTrackInfo;

			if (track != null) {
				try {
					// The file name is shown with the false flag before identification only while
					// finished_threads is zero.
					if (finished_threads == 0) {
						SetStatus(System.IO.Path.GetFileName(track.Uri.AbsolutePath), false);
					}

					// identify the file
					service.AutomaticIdentifyTrack(track);

					// The online state is read after identification, so a lost connection shows up
					// as "Not connected!" instead of the file name.
					if (!service.IsOnline()) {
						SetStatus("Not connected!", false);
					}
					else {
						SetStatus(System.IO.Path.GetFileName(track.Uri.AbsolutePath), true);
					}
				}
				catch (Exception e) {
                    // Holding the same lock as the other console writes keeps a message and its
                    // stack trace together when several threads fail at once.
                    lock (this) {
                        Console.WriteLine(e.Message);
                        Console.WriteLine(e.StackTrace);
                    }

					// Re-Add the job if an exception is found
					AddElement(track, true);
				}

                // force an update of the tracks
                lock (this) {
	                // Runs at current_index 19, 39, 59 and so on, so the service refreshes its
	                // tracks about once every 20 elements instead of after each one.
	                if ((current_index % 20) == (20 - 1)) {
						service.UpdateAllTracks();
					}	
                }
                
			}
		}

		/// <summary>
		/// An element passes only if it is a DatabaseTrackInfo flagged with a video stream, its
		/// path is accepted by the FileInfo constructor, and its name is not blacklisted.
		/// </summary>
		protected override bool IsValidElement(object element)
		{
			DatabaseTrackInfo track = element as DatabaseTrackInfo;

			if (track != null) {
				if ((track.MediaAttributes & TrackMediaAttributes.VideoStream) != TrackMediaAttributes.VideoStream) {
					return false;
				}

				try {
					// The FileInfo object is thrown away; building it only serves as a test of the
					// path, and any exception it throws rejects the track.
					new System.IO.FileInfo (track.Uri.AbsolutePath);
				}
				catch (Exception) {
					return false;
				}

				if (IsInBlackList(track) == false) {
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// The test uses the lower-cased file name without its extension, so "Thumbs.db" is checked
		/// as "thumbs".
		/// </summary>
		protected bool IsInBlackList (TrackInfo track)
		{
			string track_name = System.IO.Path.GetFileNameWithoutExtension(track.Uri.AbsolutePath) .ToLower();

			// known file names attributed to other programs like p2p caches, etc...
			string[] blacklist_files = { "cache", "index", "thumbs" };

			// known file names attributed to other programs like p2p caches, etc using regex
			string[] blacklist_files_regexp = { @"p\d{3,}",
                                                 @"sany\d{3,}",
                                                 @"clip[-\s]\d{2,4}(-\d\d){1,2}" };

			// Array.BinarySearch needs the array in sorted order, which "cache", "index", "thumbs"
			// already are; any new entry must keep that order.
			if (Array.BinarySearch (blacklist_files, track_name) >= 0) {
				return true;
			}
			else {
				// The patterns are not anchored, so they match anywhere in the name: "sany0042"
				// matches the second one and "clip 2010-05-12" matches the third.
				foreach (string element in blacklist_files_regexp) {
					Match m = Regex.Match(track_name , element);
					if (m.Success) {
						return true;
					}
				}
			}

			return false;
		}
	}
    
    
    /// <summary>
    /// Test job whose elements are string arrays of a relative path and an expected value rather
    /// than tracks.
    /// </summary>
    public class VideoIdentifierJobUnitTest : VideoIdentifierJobExt
    {
        /// <summary>
        /// These tallies are changed only inside lock(this) in ProcessElement and are read by
        /// DoUnitTest once the job has finished.
        /// </summary>
        public int found;
        public int false_positives;
        public int perfect_matches;
        /// <summary>
        /// Number of test lines, set by DoUnitTest; it is the divisor for the progress display and
        /// for the final percentages.
        /// </summary>
        public int count;
        public int start;
        public int not_found;
        
        /// <summary>
        /// Result writer shared by all worker threads and set before the job is scheduled;
        /// ProcessElement writes to it only while holding the lock.
        /// </summary>
        public TextWriter tw;
        
        public VideoIdentifierJobUnitTest (List<object> tracks,  VideoIdentifierService service) : base (tracks, service, null)
        {
        }
        
        /// <summary>
        /// Every element is accepted because the elements are string arrays, which the base check
        /// would reject since they are not tracks.
        /// </summary>
        protected override bool IsValidElement(object element)
	    {
            return true;
        }

		protected override void ProcessElement (object element)
		{
			string[] fields = element as string[];
            string uri = fields[0];
            string expectedsearch = fields[1];
            
			try {
                DatabaseVideosIdentified video_id = new DatabaseVideosIdentified();
                // The test path is turned into a URI by putting "H:/" in front of it.
                video_id.Uri = new Hyena.SafeUri("H:/" + uri);
                
                object result = VideoSearch.Instance.SearchByUri(video_id.Uri, false, -1L);
                
                DatabaseFilmInfo film = result as DatabaseFilmInfo;
                DatabaseTVSerieInfo serie = result as DatabaseTVSerieInfo;
                
                string searchtitle = "";
                string imdbid = "";
                int year;
                
                // A film's label is its title followed by the year in parentheses when a positive
                // year can be read from the release date, e.g. "Title (1999)".
                if (film!=null)
                {
                    searchtitle = film.Title;
                    year = FilmInfoUtilities.GetYearFromString (film.ReleaseDate);
                    if (year > 0) {
                        searchtitle = searchtitle + " (" + year + ")";
                    }
                    imdbid = film.ImdbId;
                }
                
                if (serie != null)
                {
                    // A series is labelled "Name - SxE (release date)", using the season and
                    // episode numbers held on video_id.
                    searchtitle = serie.Name + " - " + video_id.SeasonNo + "x" + video_id.EpisodeNo;
                    searchtitle = searchtitle + " (" + serie.ReleaseDate + ")";
                    imdbid = serie.IMDBID;
                }
                
                
                lock (this) {
                    Console.Write (((current_index*100) / count).ToString() +"% - ");
                    // Outcomes are checked in order: no result, then "/0" (no expected id, so any
                    // result counts as found), then a case-insensitive match of the id against the
                    // expected value without its first character ("/ABC1" matches "abc1"), and
                    // anything else is a false positive.
                    if ((film == null)&&(serie==null))
                    {
                        not_found = not_found + 1;
                        
                        PrintResult(tw, uri + "||| Not Found");
                    }
                    else if (expectedsearch == "/0")
                    {
                        found = found + 1;
                        
                        PrintResult(tw,uri + "|" + searchtitle + "|" + imdbid + "|Found");
                    }
                    else if (imdbid.ToUpper() == expectedsearch.Substring(1).ToUpper())
                    {
                        found = found + 1;
                        perfect_matches  = perfect_matches + 1;
                        
                        PrintResult(tw, uri + "|" + searchtitle + "|" + imdbid + "|Perfect Match");
                    }
                    else
                    {
                        false_positives = false_positives + 1;
                        
                        PrintResult(tw, uri + "|" + searchtitle + "|" + imdbid + "|False Positive");
                    }
                }
                
			}
			catch (Exception ex) {
                lock (this) {
                    Console.WriteLine(uri);
                    Console.WriteLine(ex.Message);
                    Console.WriteLine(ex.StackTrace);
                }
			}
		}
        
        /// <summary>
        /// Runs the test on the fixed relative file problems.txt.
        /// </summary>
        public static void AutomaticIdentificationUnitTest (List<TrackInfo> tracks, bool clear_tracks)
        {
            DoUnitTest ("../tests/VideoIdentified_unit_tests/problems.txt");
        }
        
        /// <summary>
        /// Blocks the calling thread until the scheduled job finishes, then appends the totals,
        /// percentages and elapsed minutes to the result file.
        /// </summary>
        public static void DoUnitTest (string filename)
        {
            ArrayList problems = new ArrayList();
            problems = LoadUnitTestFile(filename);
            
            List<object> elements = new List<object>();
            
            for(int i =0;i<problems.Count;i++)
            {
                // Each stored entry has the form "path|expected", so the split gives the two
                // fields that ProcessElement reads.
                string[] fields = problems[i].ToString().Split(new char[]{'|'});
                elements.Add(fields);
            }
            
            DateTime before_unit_test = DateTime.Now;
            
            // The running service, which OnJobFinished in the base class calls.
            VideoIdentifierJobUnitTest job = new VideoIdentifierJobUnitTest (elements, ServiceManager.Get<VideoIdentifierService> ());
            
            job.count = problems.Count;
            
            // The result goes next to the input file, e.g. ".../problems.txt" produces
            // ".../problems_result.txt".
            TextWriter tw = new StreamWriter (System.IO.Path.GetDirectoryName(filename) + "/" + System.IO.Path.GetFileNameWithoutExtension(filename)  + "_result.txt");
            
            job.tw = tw;
            
            
            
            
            ServiceManager.JobScheduler.Add(job);
            
            
            
            // Polls once a second, since the job runs on the scheduler's threads.
            while(!job.IsFinished)
            {
                System.Threading.Thread.Sleep(1000);
            }
            
            PrintResult(tw,  "Total:" + job.count.ToString());
            
            // Rounded percentage: adding count/2 rounds to nearest, e.g. 7 of 9 gives (700+4)/9 =
            // 78%. An empty test file (count zero) has no percentages.
            if (job.count > 0) {
                PrintResult(tw,  "Found: "  + job.found.ToString() + " ("+ ((job.found*100 + job.count/2)/job.count)  + "%)");
                PrintResult(tw,  "Perfect: "  + job.perfect_matches.ToString() + " ("+ ((job.perfect_matches*100 + job.count/2)/job.count)  + "%)");
                PrintResult(tw,  "Not Found: "  + job.not_found.ToString() + " ("+ ((job.not_found*100 + job.count/2)/job.count)  + "%)");
            
                PrintResult(tw, "False:" + job.false_positives.ToString() + " ("+ ((job.false_positives*100 + job.count/2)/job.count)  + "%)");
            }
            
            
            PrintResult(tw,  "Total Time: " + (DateTime.Now - before_unit_test).TotalMinutes + " minutes");
            
            tw.Close();
        }

        /// <summary>
        /// Echoes each result line to the console as well as to the file.
        /// </summary>
        public static void PrintResult (TextWriter tw, string text)
        {
            Console.WriteLine(text);
            tw.WriteLine(text);
        }
        
        /// <summary>
        /// Keeps only lines with exactly four '|'-separated fields and stores the first and fourth
        /// as "path|expected"; on an exception it prints the number of lines read and returns
        /// whatever was collected up to that point.
        /// </summary>
        public static ArrayList LoadUnitTestFile (string file_name)
        {
            int line = 0;
            ArrayList results = new ArrayList();
            try {
                StreamReader reader = new StreamReader (file_name);
    			string text = null;
    			string[] unit_test = new string[4];
    			while ((text = reader.ReadLine ()) != null) {
                    line++;
                    string[] parsed_line = text.Split ('|');
                    
                    if (parsed_line.Length == 4) {
                        unit_test[0] = parsed_line[0]; 
                        unit_test[1] = parsed_line[1];
                        unit_test[2] = parsed_line[2];
                        unit_test[3] = parsed_line[3];

                        results.Add(unit_test[0] + "|" + unit_test[3]);
                    }
    			}
                
                Console.WriteLine("Lines Read : " + line.ToString());
    			reader.Close();
    		}
    		catch (Exception e) {
    			Console.WriteLine("err: " + e.Message + " Line: " + line.ToString());
    		}
            
            return results;
        }

        /// <summary>
        /// Fetches npages result pages for the search term and writes each extracted title as
        /// "title|/0" to "output/search_N_pages.txt".
        /// </summary>
        public static void ExtractUnitTests (string search, string output_directory, int npages)
        {
            TextWriter tw = new StreamWriter (output_directory + "/" + search + "_" + npages.ToString() + "_pages.txt");
        	for (int i = 0; i < npages; i++) {        
                string url_request = string.Format("http://www.torrentz.com/search?q={0}&p={1}", search, i);
                HttpWebRequest request = HttpWebRequest.Create(url_request) as HttpWebRequest;
            	request.Method = "GET";
                      
                try
				{
					string result = string.Empty;

					HttpWebResponse response = request.GetResponse() as HttpWebResponse;

					using (StreamReader sr = new StreamReader(response.GetResponseStream()))
					{ result = sr.ReadToEnd(); }
					
					string start_part = "<b>titles</b></h3><dl><dt style=\"background: transparent url('/img/accept.png') no-repeat right center\" title=\"Verified Source\">";
                    string end_part = "</dd></dl><p><span>";
                    
                    // Only the first page uses the longer start marker that includes the
                    // verified-source header; later pages use just "<b>titles</b>".
                    if(i > 0)
                    {
                        start_part = "<b>titles</b>";
                    }
                    
                    int start_pos = result.IndexOf(start_part);
                    int end_pos = result.IndexOf(end_part);
                    
                    // Both markers must be present and the start must not sit at offset 0;
                    // otherwise the page adds nothing to the output.
                    if(start_pos > 0 && end_pos > 0)
                    {
                        // The text between the two markers.
                        result = result.Substring(start_pos + start_part.Length, end_pos - start_pos - start_part.Length);
                        // Each link opening becomes "##", so the later split on '#' breaks the
                        // text into one piece per entry.
                        result = Regex.Replace(result, @"<a href=""[^""]*"">", @"##");
                        result = Regex.Replace(result, @"^[^|#]", "");
                        result = Regex.Replace(result, @"</a>[^""]*""a""[^""]*""[^""]*""[^""]*""[^""]*"">", "|");
                        
                        result = Regex.Replace(result, @"</dd></dl><p><span><span>&laquo; Previous</span>[^$]*", "");
                        result = Regex.Replace(result, @"</span> <span class=""d"">", @"|");
                        result = Regex.Replace(result, @"</span> <span class=""u"">", @"|");
                        result = Regex.Replace(result, @"</span>[^#]*", "");
                        // Removes each '|' together with the text up to and including the next
                        // '#', so only the title text is left between entries.
                        result = Regex.Replace(result, @"[|][^|#]*#", "");
                                                                       
                        string[] resultados = result.Split('#');
                        
                        for(int j =0;j<resultados.Length;j++)
                        {
                            // Consecutive '#' characters produce empty pieces, and these are
                            // skipped.
                            if (resultados[j].Length > 0)
                            {
                                tw.WriteLine(resultados[j] + "|/0");
                            }
                        }
                    }
				}
				catch (WebException webEx)
				{
					Console.WriteLine(webEx.Message, "HttpPost: Request error");
				}
            }
            
            tw.Close();
        }       
    }
    
    
    /// <summary>
    /// Job that clears the identification of video tracks, reusing the base flow of re-queuing
    /// failures and refreshing tracks every 20 elements.
    /// </summary>
    public class CleanVideoIdentificationJob : VideoIdentifierJobExt
    {
        public CleanVideoIdentificationJob (List<object> tracks,  VideoIdentifierService service, string text) : base (tracks, service,  text != null ? text : Catalog.GetString ("Clean Identification"))
        {
            // Replaces the value 8 that the base constructor has already set.
            max_threads = 0;
        }
        
        protected override void ProcessElement (object element)
		{
			DatabaseTrackInfo track = element as DatabaseTrackInfo;
			
			if (track != null) {
                try {
                    SetStatus(System.IO.Path.GetFileName(track.Uri.AbsolutePath), true);
                    
					service.ClearTrackIdentification(track);
                }
                catch (Exception e) {
                    lock (this) {
                        Log.Exception (String.Format ("Failed to Process Cleaning Identification."), e);
                    }

                    AddElement(track, true);
                }

                // force an update of the tracks
                lock (this) {
	                if ((current_index % 20) == (20 - 1)) {
						service.UpdateAllTracks();
					}	
                }
                
			}
		}

		/// <summary>
		/// Checks only for a video stream, so tracks whose names are blacklisted or whose paths
		/// fail the FileInfo test are still cleared.
		/// </summary>
		protected override bool IsValidElement(object element)
	    {
			DatabaseTrackInfo track = element as DatabaseTrackInfo;
			
			if (track != null) {
				if ((track.MediaAttributes & TrackMediaAttributes.VideoStream) != TrackMediaAttributes.VideoStream) {
					return false;
				}
				
				return true;
			}
			
			return false;
        }
    }
    
    
}
