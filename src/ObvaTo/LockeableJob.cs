using System;
using System.Collections.Generic;
using System.Threading;

using Hyena;
using Hyena.Jobs;

namespace ObvaTo
{
	/// <summary>
	/// A job that works through a queue of elements, on its own thread or on max_threads worker
	/// threads. Elements can be added while it runs; the queue is guarded by a lock, so any thread
	/// may add. Subclasses say which elements they take (IsValidElement) and what they do with
	/// each (ProcessElement), or override Run to do their own work and call OnFinished.
	/// </summary>
	public class LockeableJob : SimpleAsyncJob
	{
		/// <summary>
		/// Worker threads started by Run; 0 or less processes the elements on the job's own thread.
		/// </summary>
		protected int max_threads = 0;

		/// <summary>
		/// Workers that have found the queue empty and stopped.
		/// </summary>
		protected int finished_threads = 0;

		/// <summary>
		/// Index of the element taken last, counting from 0 in the order elements are taken.
		/// </summary>
		protected int current_index = -1;

		private readonly object queue_lock = new object ();
		private Queue<object> pending = new Queue<object> ();
		private HashSet<object> waiting = new HashSet<object> ();
		private int total_count = 0;
		private int done_count = 0;

		public LockeableJob (string text) : base (text, PriorityHints.None)
		{
		}

		public LockeableJob (List<object> elements, string text) : this (text)
		{
			if (elements != null) {
				foreach (object element in elements)
					AddElement (element, false);
			}
		}

		/// <summary>
		/// Queues an element, unless it is null or already waiting. With retry set, the element is
		/// one that failed and is queued again, counted once in the progress.
		/// </summary>
		public void AddElement (object element, bool retry)
		{
			if (element == null)
				return;

			lock (queue_lock) {
				if (waiting.Contains (element))
					return;
				if (!retry)
					total_count++;
				pending.Enqueue (element);
				waiting.Add (element);
			}
		}

		/// <summary>
		/// Sets the status line on the main thread. With update_progress, the element is counted
		/// as done and the progress moves on.
		/// </summary>
		protected void SetStatus (string status, bool update_progress)
		{
			double progress = -1;
			if (update_progress) {
				lock (queue_lock) {
					done_count++;
					if (total_count > 0)
						progress = Math.Min (1.0, (double) done_count / (double) total_count);
				}
			}

			ThreadAssist.ProxyToMain (delegate {
				Status = status;
				if (progress >= 0)
					Progress = progress;
			});
		}

		/// <summary>
		/// Elements that this job takes; others are skipped when their turn comes.
		/// </summary>
		protected virtual bool IsValidElement (object element)
		{
			return element != null;
		}

		protected virtual void ProcessElement (object element)
		{
		}

		/// <summary>
		/// Called once every worker has stopped, just before the job is marked finished.
		/// </summary>
		protected virtual void OnJobFinished ()
		{
		}

		protected override void Run ()
		{
			if (max_threads <= 0) {
				Work ();
			} else {
				List<Thread> workers = new List<Thread> ();
				for (int i = 0; i < max_threads; i++) {
					Thread worker = new Thread (Work);
					worker.IsBackground = true;
					worker.Name = String.Format ("{0} {1}", Title, i);
					workers.Add (worker);
					worker.Start ();
				}
				foreach (Thread worker in workers)
					worker.Join ();
			}

			try {
				OnJobFinished ();
			} catch (Exception e) {
				Log.Exception (String.Format ("{0}: finishing failed", Title), e);
			}
			OnFinished ();
		}

		private void Work ()
		{
			object element;
			while (TakeElement (out element)) {
				if (!IsValidElement (element))
					continue;
				try {
					ProcessElement (element);
				} catch (Exception e) {
					Log.Exception (String.Format ("{0}: an element failed", Title), e);
				}
			}

			lock (queue_lock) {
				finished_threads++;
			}
		}

		// False once there is no element, or the job was asked to stop.
		private bool TakeElement (out object element)
		{
			element = null;
			lock (queue_lock) {
				if (pending.Count == 0 || IsCancelRequested)
					return false;
				element = pending.Dequeue ();
				waiting.Remove (element);
				current_index++;
				return true;
			}
		}
	}
}
