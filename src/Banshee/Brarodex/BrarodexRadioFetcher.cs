/*
 * Queues the radio-station import at most once. Initialize creates and schedules a RadioFetcherJob
 * only if this instance has not already done so and the library holds no imported Xiph stations
 * yet.
 */
using Hyena;
using Banshee.Configuration.Schema;
using Banshee.RadioStationFetcher;
using Banshee.ServiceStack;

namespace Banshee.Brarodex
{
	public class BrarodexRadioFetcher 
	{
		bool initialized = false;
		
		RadioFetcherJob job;
		
		public BrarodexRadioFetcher() 
		{}
		
        public void Initialize ()
        {
	        lock (this) {
	            if (RadioFetcherJob.CanFetch () && !initialized) {
	                job = new RadioFetcherJob ();
	                ServiceManager.JobScheduler.Add (job);
		            initialized = true;
	            }
	        }
        }

        public void Dispose ()
        {
		}
    }		
}
