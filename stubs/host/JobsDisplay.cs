// Stand-in for the host framework's job status area (Banshee.Gui.Widgets' task status): each
// running job of the scheduler that isn't a background one shows its title, status and progress,
// with a button to stop it when it can be cancelled (asking first when the job has a cancel
// message).
using System;
using System.Collections.Generic;

using Gtk;
using Mono.Unix;

using Hyena;
using Hyena.Jobs;
using Hyena.Widgets;

using Banshee.ServiceStack;

namespace Banshee.Gui
{
	public class JobsDisplay : VBox
	{
		private class JobRow : HBox
		{
			private Label label = new Label ();
			private ProgressBar progress = new ProgressBar ();

			public JobRow (Job job) : base (false, 4)
			{
				Job = job;
				label.Xalign = 0;
				label.Ellipsize = Pango.EllipsizeMode.End;
				VBox box = new VBox (false, 2);
				box.PackStart (label, false, false, 0);
				box.PackStart (progress, false, false, 0);
				PackStart (box, true, true, 0);
				if (job.CanCancel) {
					Button cancel = new Button (new Image (Stock.Stop, IconSize.Menu));
					cancel.Relief = ReliefStyle.None;
					cancel.TooltipText = Catalog.GetString ("Stop");
					cancel.Clicked += OnCancelClicked;
					PackStart (cancel, false, false, 0);
				}
				Refresh ();
				ShowAll ();
			}

			public Job Job { get; private set; }

			public void Refresh ()
			{
				label.Text = String.IsNullOrEmpty (Job.Status) ? Job.Title : Job.Title + ": " + Job.Status;
				progress.Fraction = Math.Max (0.0, Math.Min (1.0, Job.Progress));
			}

			private void OnCancelClicked (object o, EventArgs args)
			{
				if (!String.IsNullOrEmpty (Job.CancelMessage)) {
					HigMessageDialog dialog = new HigMessageDialog (ServiceManager.Get<GtkElementsService> ().PrimaryWindow,
						DialogFlags.Modal, MessageType.Question, ButtonsType.YesNo,
						String.Format (Catalog.GetString ("Stop {0}?"), Job.Title), Job.CancelMessage);
					ResponseType response = (ResponseType) dialog.Run ();
					dialog.Destroy ();
					if (response != ResponseType.Yes)
						return;
				}
				Log.InformationFormat ("Job {0} cancelled", Job.Title);
				ServiceManager.JobScheduler.Cancel (Job);
			}
		}

		private List<JobRow> rows = new List<JobRow> ();

		public JobsDisplay () : base (false, 4)
		{
			Scheduler scheduler = ServiceManager.JobScheduler;
			scheduler.JobAdded += delegate (Job job) { ThreadAssist.ProxyToMain (delegate { AddJob (job); }); };
			scheduler.JobRemoved += delegate (Job job) { ThreadAssist.ProxyToMain (delegate { RemoveJob (job); }); };
			foreach (Job job in scheduler.Jobs)
				AddJob (job);
		}

		private void AddJob (Job job)
		{
			if (job.IsBackground || job.IsFinished || rows.Exists (r => r.Job == job))
				return;
			JobRow row = new JobRow (job);
			rows.Add (row);
			PackStart (row, false, false, 0);
			job.Updated += delegate { ThreadAssist.ProxyToMain (row.Refresh); };
			Log.InformationFormat ("Job shown: {0}", job.Title);
		}

		private void RemoveJob (Job job)
		{
			JobRow row = rows.Find (r => r.Job == job);
			if (row == null)
				return;
			rows.Remove (row);
			Remove (row);
			row.Destroy ();
		}
	}
}
