using System;
using System.Collections.Generic;

using Hyena;
using Hyena.Jobs;

using Banshee.ServiceStack;

namespace Banshee.Brarodex
{
    // Watches what scans the database: the library import and the identification jobs that the
    // job scheduler runs. Status tells what runs now, empty when nothing does.
    public class ScannerMonitor
    {
        private List<Job> jobs = new List<Job> ();
        private string status = String.Empty;

        public event EventHandler StatusChanged;

        public ScannerMonitor ()
        {
            Scheduler scheduler = ServiceManager.JobScheduler;
            scheduler.JobAdded += OnJobAdded;
            scheduler.JobRemoved += OnJobRemoved;
            foreach (Job job in scheduler.Jobs)
                OnJobAdded (job);
        }

        public string Status {
            get { lock (jobs) { return status; } }
        }

        private void OnJobAdded (Job job)
        {
            lock (jobs) {
                // A job that ends at once has finished, and been removed, before it is announced.
                if (job.IsFinished)
                    return;
                jobs.Add (job);
            }
            job.Updated += OnJobUpdated;
            Update ();
        }

        private void OnJobRemoved (Job job)
        {
            lock (jobs) {
                jobs.Remove (job);
            }
            job.Updated -= OnJobUpdated;
            Update ();
        }

        private void OnJobUpdated (object o, EventArgs args)
        {
            Update ();
        }

        private void Update ()
        {
            string text = String.Empty;
            lock (jobs) {
                if (jobs.Count > 0) {
                    Job job = jobs[0];
                    text = String.IsNullOrEmpty (job.Status) ? job.Title : String.Format ("{0}: {1}", job.Title, job.Status);
                    if (jobs.Count > 1)
                        text = String.Format ("{0} (+{1})", text, jobs.Count - 1);
                }
                if (text == status)
                    return;
                status = text;
            }
            EventHandler handler = StatusChanged;
            if (handler != null)
                handler (this, EventArgs.Empty);
        }
    }
}
