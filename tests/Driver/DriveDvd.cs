using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Gtk;
using Hyena;
using Hyena.Widgets;
using Banshee.Collection.Database;
using Banshee.DVD;
using Banshee.Gui;
using Banshee.ServiceStack;
using Banshee.Sources.Gui;

namespace Brarodex.Tests
{
	// The driver's DVD commands: what a user does with the disc in the drive (the folder that the
	// setting hardware/disc_folder names) and its source.
	//   dvd                     the DVD source and its actions ("dvd: NAME status=STATUS covers=N
	//                           play=True backup=False eject=LABEL active=SOURCE_TYPE drive=disc",
	//                           "dvd: none ..." without a source, "drive=empty" without a disc)
	//   select-dvd              the DVD source made active, then as dvd
	//   click ACTION            an action clicked ("clicked: ACTION", or "clicked: ACTION can't be
	//                           used"); what it opens stays open
	//   answer TEXT|RESPONSE    the open message dialog whose texts hold TEXT answered with the
	//                           response (Yes, No, Close), waiting for it ("dialog: ITS TEXTS")
	//   search TITLE            the title typed in the DVD view and Find clicked
	//                           ("film: POSITION TITLE", the position as "1 / 3")
	//   forward                 the view's next result ("film: ...")
	//   save                    the view's Save clicked ("saved: SOURCE NAME")
	//   watch-backup            from now on, each new status of a backup ("backup: STATUS"), and
	//                           its end ("backup: finished STATUS PROGRESS")
	//   stop-backup             the next backup's stop button clicked at its first copied block
	//                           ("backup: stopping at STATUS, FILE exists|missing"), the copy held
	//                           there until the stop is answered
	public static partial class DriveMainWindow
	{
		static bool stop_next_backup;

		static bool RunDvd (string command, string arg)
		{
			switch (command) {
			case "dvd": PrintDvd (); break;
			case "select-dvd":
				ServiceManager.SourceManager.SetActiveSource (Dvd);
				PrintDvd ();
				break;
			case "click": Click (arg); break;
			case "answer": Answer (arg); break;
			case "search":
				Widgets<Entry> (View).First ().Text = arg;
				ClickInView (Stock.Find);
				break;
			case "forward": ClickInView (Stock.GoForward); break;
			case "save":
				Widgets<Button> (View).First (b => b.Label == Stock.Save).Click ();
				Print ("saved", Dvd.Name);
				break;
			case "watch-backup": WatchBackups (); break;
			case "stop-backup":
				stop_next_backup = true;
				Print ("stop-backup", "armed");
				break;
			default: return false;
			}
			return true;
		}

		static DVDSource Dvd {
			get { return ServiceManager.SourceManager.DeviceList.Children.OfType<DVDSource> ().FirstOrDefault (); }
		}

		static DVDWidget View {
			get { return (DVDWidget) Dvd.Properties.Get<ISourceContents> ("Nereid.SourceContents").Widget; }
		}

		static IEnumerable<T> Widgets<T> (Widget widget) where T : Widget
		{
			if (widget is T)
				yield return (T) widget;
			Container container = widget as Container;
			if (container == null)
				yield break;
			foreach (Widget child in container.AllChildren)
				foreach (T found in Widgets<T> (child))
					yield return found;
		}

		static Gtk.Action FindAction (string path)
		{
			return ServiceManager.Get<InterfaceActionService> ().FindAction (path);
		}

		static void PrintDvd ()
		{
			DVDSource source = Dvd;
			Print ("dvd", String.Format ("{0} play={1} backup={2} eject={3} active={4} drive={5}",
				source == null ? "none" : String.Format ("{0} status={1} covers={2}", source.Name, source.GetStatusString (),
					((ICollection) Field (Field (View, "video_info_widget"), "covers")).Count),
				FindAction ("DVDSourceActions.PlayAction").Sensitive, FindAction ("DVDSourceActions.BackupAction").Sensitive,
				FindAction ("Source.UnmapSourceAction").Label, ServiceManager.SourceManager.ActiveSource.GetType ().Name,
				ServiceManager.HardwareManager.GetAllCdromDevices ().Single ().Any () ? "disc" : "empty"));
		}

		// Off the main loop: the action runs there after its line is printed.
		static void Click (string path)
		{
			Gtk.Action action = null;
			ThreadAssist.BlockingProxyToMain (delegate {
				action = FindAction (path);
				if (!action.Sensitive || !action.Visible)
					action = null;
			});
			Print ("clicked", action == null ? path + " can't be used" : path);
			if (action != null)
				ThreadAssist.ProxyToMain (action.Activate);
		}

		// Off the main loop, looking on it for the dialog.
		static void Answer (string arg)
		{
			int bar = arg.LastIndexOf ('|');
			string text = arg.Substring (0, bar);
			ResponseType response = (ResponseType) Enum.Parse (typeof (ResponseType), arg.Substring (bar + 1));
			bool answered = false;
			for (DateTime until = DateTime.Now.AddSeconds (30); !answered && DateTime.Now < until; Thread.Sleep (100)) {
				ThreadAssist.BlockingProxyToMain (delegate {
					foreach (HigMessageDialog dialog in Gtk.Window.ListToplevels ().OfType<HigMessageDialog> ().Where (d => d.Visible)) {
						string texts = String.Join (" | ", Widgets<Label> (dialog).Select (l => l.Text.Replace ('\n', ' ')));
						if (texts.Contains (text)) {
							Print ("dialog", texts);
							dialog.Respond (response);
							answered = true;
							return;
						}
					}
				});
			}
			if (!answered)
				Print ("dialog", "none holding " + text);
		}

		static void ClickInView (string stock)
		{
			Widgets<Button> (View).First (b => b.Label == stock).Click ();
			DatabaseFilmInfo film = View.CurrentVideoInfo as DatabaseFilmInfo;
			Print ("film", ((Label) Field (View, "navigate_label")).Text + " " + (film == null ? "" : film.Title));
		}

		static void WatchBackups ()
		{
			ServiceManager.JobScheduler.JobAdded += job => {
				BackupJob backup = job as BackupJob;
				if (backup == null)
					return;
				string status = null;
				bool stop = stop_next_backup;
				stop_next_backup = false;
				backup.Updated += delegate {
					if (backup.Status != status)
						Print ("backup", status = backup.Status);
					if (stop && backup.Progress > 0 && backup.Progress < 1) {
						stop = false;
						StopAt (backup);
					}
				};
				// Once, also for a short copy that ended before the job was announced.
				int finished = 0;
				EventHandler print_finished = delegate {
					if (Interlocked.Exchange (ref finished, 1) == 0)
						Print ("backup", "finished " + backup.Status + " " + backup.Progress);
				};
				backup.Finished += print_finished;
				if (backup.IsFinished)
					print_finished (backup, EventArgs.Empty);
			};
			Print ("watching", "backups");
		}

		// On the copy's thread: the job's stop button clicked on the main loop, and the copy held
		// until the stop is answered (or for 30 s).
		static void StopAt (BackupJob backup)
		{
			ManualResetEvent answered = new ManualResetEvent (false);
			backup.CancelRequested += delegate { answered.Set (); };
			Print ("backup", "stopping at " + backup.Status + ", " + backup.Filename + (File.Exists (backup.Filename) ? " exists" : " missing"));
			ThreadAssist.ProxyToMain (delegate {
				foreach (Widget row in Gtk.Window.ListToplevels ().SelectMany (w => Widgets<JobsDisplay> (w)).SelectMany (d => d.Children)) {
					if (row.GetType ().GetProperty ("Job").GetValue (row, null) == backup)
						Widgets<Button> (row).Single ().Click ();
				}
			});
			answered.WaitOne (30000);
		}
	}
}
