// Part of the web services stand-in (see Server.cs): the update server (downloads.example), from
// the update set. Its manifests are the XML files of data/update/; the files they name are built
// with the stand-in into update/ beside it: the cabinets from the folders of data/update/cabs/
// (by gcab) and the installer from data/update/installer/.
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace WebServices
{
	public static class Updates
	{
		// GET /media/download/versions/MANIFEST.xml            a module's manifest
		// GET /media/download/versions/TYPE_LANG_FILE          a file that a manifest names, e.g.
		//                                                      Update_en_brarodexcore_2.1.0.1.cab
		// The update set is in English only: another language is not found.
		public static Reply Handle (Request request)
		{
			string name = request.Path.Substring ("/media/download/versions/".Length);
			if (name == "" || name.Contains ("/") || name.Contains ("\\") || name.StartsWith ("."))
				return null;

			string manifest = Path.Combine (Program.DataDir, "update", name);
			if (name.EndsWith (".xml") && File.Exists (manifest))
				return Reply.Bytes ("text/xml", File.ReadAllBytes (manifest));

			Match download = Regex.Match (name, @"^[A-Za-z]+_([a-z]{2})_(.+)$");
			if (!download.Success || download.Groups[1].Value != "en")
				return null;
			string file = Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "update", download.Groups[2].Value);
			if (!File.Exists (file))
				return null;
			return Reply.Bytes (file.EndsWith (".cab") ? "application/vnd.ms-cab-compressed" : "application/octet-stream",
				File.ReadAllBytes (file));
		}
	}
}
