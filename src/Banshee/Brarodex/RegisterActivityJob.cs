/*
 * Runs as a background job that first registers activity through BrarodexService.Activity and,
 * only if that succeeds, sends pending statistics through BrarodexService.Stats. Each step updates
 * the job's Status text. On failure it logs the error and waits three seconds with a failure
 * status before the job reports itself finished. Cancelling the job aborts its thread.
 */
using System;
using System.Threading;
using System.Net;

using Banshee.ServiceStack;
using Hyena;
using Hyena.Data;
using Hyena.Jobs;

namespace Banshee.Brarodex
{
    public class RegisterActivityJob : Hyena.Jobs.SimpleAsyncJob
    {
        public RegisterActivityJob () : base ()
        {
            Title = Mono.Unix.Catalog.GetString ("Brarodex Account");
            CancelRequested += OnCancelRequested;
        }
        /// <summary>
        /// OnFinished is called on every path, including when registration fails and statistics are
        /// skipped.
        /// </summary>
        protected override void Run ()
        {
            if (RegisterActivity())
                SendStatistics();
            OnFinished ();
        }
        private void OnCancelRequested (object o, EventArgs args)
        {
            AbortThread ();
        }

        /// <summary>
        /// Both catch branches log, set the same failure status and sleep, so a failed sync never
        /// propagates out of Run.
        /// </summary>
        private void SendStatistics()
        {
            Status = Mono.Unix.Catalog.GetString ("Synchronizing activity");
            try
            {
                CollectAndProcessStats();
            } catch (WebException e)
            {
                Hyena.Log.ErrorFormat("Registering Activity failed: {0}", e.Message);
                Status = Mono.Unix.Catalog.GetString("Synchronizing unsuccessful");
                Thread.Sleep (3000);
            } catch (Exception e) {
                Hyena.Log.ErrorFormat("Synchronizing unsuccessful: {0}", e.Message);
                Status = Mono.Unix.Catalog.GetString("Synchronizing unsuccessful");
                Thread.Sleep (3000);
            }
        }
        /// <summary>
        /// Returns false both when an exception is caught and when the registration call itself
        /// returns false. In either case the failure status is shown and the thread sleeps three
        /// seconds first.
        /// </summary>
        private bool RegisterActivity()
        {
            Status = Mono.Unix.Catalog.GetString ("Registering activity");
            try {
                if(BrarodexService.Activity.RegisterActivity())
                {
                    return true;
                }
            } catch (WebException e) {
                Hyena.Log.ErrorFormat("Registering Activity failed: {0}", e.Message);
            } catch (Exception e) {
                Hyena.Log.ErrorFormat("Registering Activity failed: {0}", e.Message);
            }
            Status = Mono.Unix.Catalog.GetString ("Registering of activity unsuccessful!");
            Thread.Sleep (3000);
            return false;
        }
        /// <summary>
        /// The count returned here is ignored by SendStatistics.
        /// </summary>
        private int CollectAndProcessStats()
        {
            return BrarodexService.Stats.SendPendingStatistics();
        }


    }
}
