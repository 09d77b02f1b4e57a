/*
 * Runs the radio-station import as a cancellable background job. Run imports from the Xiph
 * directory, and Fetch walks its genre list and saves each returned station as a library track
 * tagged with a "<source> Radio Station" Conductor and that genre. CanFetch checks for such tracks
 * so the import is not repeated. Status and title updates are marshalled to the main thread, while
 * the cancel flag is set by the cancel event and polled after each saved station.
 */
using System;

using Banshee;
using Banshee.Gui;
using Banshee.Sources;
using Banshee.Configuration.Schema;
using Banshee.RadioStationFetcher;
using Hyena;
using Hyena.Gui;

using Banshee.Database;
using Banshee.Collection.Database;
using Banshee.Collection;
using Banshee.ServiceStack;

namespace Banshee.Brarodex
{
	public class RadioFetcherJob : Hyena.Jobs.SimpleAsyncJob 
	{
		bool cancelled;
		
		FetcherDialog shoutcast = new Shoutcast();
		FetcherDialog xiph = new Xiph();
		
		public RadioFetcherJob()
		{
			Title = "";
			PriorityHints = Hyena.Jobs.PriorityHints.SpeedSensitive;
			CanCancel = true;
			
			CancelRequested += OnCancelRequested;
		}
		
		private void OnCancelRequested(object o, EventArgs args)
		{
			// cancelled is only ever set to true; SetStatus and Fetch read it to stop early.
			lock (this) {
				cancelled = true;
			}
		}
		
	    public void SetStatus (string text, int index, int max_index)
	    {
	        ThreadAssist.ProxyToMain (delegate {
        		if (cancelled) {
        			Status = "Cancelling task";
            		return;
        		}
        		
	            Status = text;
	            // Progress is the share of genres done: genre index 3 of 12 gives 0.25, and a zero
	            // index or count shows 0.
	            if (index > 0 && max_index > 0) {
	                Progress = (double) index / (double) max_index;
	            } else {
	                Progress = 0;
	            }
	        });
	    }
		
		private void SetTitle(string title)
		{
			ThreadAssist.ProxyToMain (delegate {
				Title = title;
			});
		}
		
	    protected override void Run ()
	    {
	    	// Any exception from the fetch is swallowed so that OnFinished is still reached.
	    	try {
	    		SetTitle("Importing stations");
	        	Fetch (xiph, "Xiph");
			} catch (Exception) {
				// nothing
			}
	    	OnFinished();
	    }
	    
        public static bool CanFetch ()
        {
            // Counts tracks whose Conductor is "Xiph Radio Station", the value Fetch writes;
            // fetching is allowed only when there are none.
            return ServiceManager.DbConnection.Query<int>(
                String.Format("select count(*) from CoreTracks where CoreTracks.Conductor='{0} Radio Station'", "Xiph")
            ) == 0;
        }
        
	    private void Fetch (FetcherDialog source, string source_name)
	    {
	        SetStatus ("Reading stations", 0, 0);
	        
	        source.FillGenreList ();
	        int i = 0;
	        
	        foreach (string genre in source.genre_list) {
	            // The source must implement IGenreSearchable; otherwise the as-cast yields null
	            // and the call throws, which Run swallows.
	            var stations = (source as IGenreSearchable).FetchStationsByGenre (genre);
	            
	            if (stations != null && stations.Count > 0) {
	                foreach (var station in stations) {
	                	station.Conductor = source_name + " Radio Station";
	                	station.Genre = genre;
	                    station.Save (false);

	                    SetStatus ("Station: " + station.TrackTitle, i, source.genre_list.Count);
	                    
						// On cancel, the stations saved so far stay in the library, and the source
						// is still told its tracks changed before returning.
						if (cancelled) {
							source.GetInternetRadioSource().NotifyTracksChanged();
							return;
						}
	                }
	                // NotifyTracksChanged runs once per genre that returned stations, after all of
	                // them are saved.
	                source.GetInternetRadioSource().NotifyTracksChanged();
	            }
	            
	            i += 1;
	        }
	    }
	}
}
