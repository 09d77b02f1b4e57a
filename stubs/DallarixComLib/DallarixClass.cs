// Stand-in for the ad control's COM library (DallarixComLib): the ad service that the banner asks
// for an offer and tells of clicks. It offers its own local banner page and records each click in
// a file; it never reaches a network. Its folder is the user's config folder's "dallarix":
// banner_FORMAT.html (the offer's page), offers.log and clicks.log ("ID FORMAT TIME" lines).
using System;
using System.IO;

namespace DallarixComLib
{
	public class DallarixClass
	{
		private static uint last_offer_id;
		private string folder;

		public static string Folder {
			get { return Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.ApplicationData), "dallarix"); }
		}

		public void Initialize ()
		{
			folder = Folder;
			Directory.CreateDirectory (folder);
		}

		// The offer for a banner format ("banner_300_250"): a new id, never 0, and the address of
		// the local page that shows it.
		public void GetOffer (string format, ref uint offer_id, ref string url)
		{
			string [] size = format.Split ('_');
			string page = Path.Combine (folder, format + ".html");
			File.WriteAllText (page, String.Format (
				"<html><body style=\"margin:0\"><a href=\"{0}\" target=\"_blank\"><div style=\"width:{1}px;height:{2}px;" +
				"background:#2a5db0;color:white;font:bold 20px sans-serif;text-align:center\"><br><br>Brarodex<br>" +
				"<small>the ad service's own banner</small></div></a></body></html>",
				new Uri (page).AbsoluteUri, size.Length > 1 ? size[1] : "300", size.Length > 2 ? size[2] : "250"));
			lock (typeof (DallarixClass)) {
				offer_id = ++last_offer_id;
			}
			url = new Uri (page).AbsoluteUri;
			Record ("offers.log", offer_id, format);
		}

		public void RecordClick (uint offer_id)
		{
			Record ("clicks.log", offer_id, "");
		}

		private void Record (string log, uint offer_id, string format)
		{
			lock (typeof (DallarixClass)) {
				File.AppendAllText (Path.Combine (folder, log),
					String.Format ("{0} {1} {2:s}\n", offer_id, format, DateTime.Now));
			}
		}
	}
}
