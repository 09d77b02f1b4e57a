// Stand-in for the host framework's artwork widgets and service (Banshee.Collection.Gui): the
// artwork manager reads a cover from the cover art cache at a size, and the cover art editor holds
// a cover's image and takes an image file dropped on it as the track's cover.
using System;
using System.IO;

using Gtk;

using Hyena;

using Banshee.Base;
using Banshee.ServiceStack;

namespace Banshee.Collection.Gui
{
	public class ArtworkManager : IService
	{
		string IService.ServiceName {
			get { return "ArtworkManager"; }
		}

		// The cover of that id scaled to size pixels square, null when the cache has none.
		public Gdk.Pixbuf LookupScalePixbuf (string id, int size)
		{
			if (id == null || !File.Exists (CoverArtSpec.GetPath (id)))
				return null;
			try {
				return new Gdk.Pixbuf (CoverArtSpec.GetPath (id), size, size, true);
			} catch (GLib.GException) {
				return null;
			}
		}
	}

	public static class CoverArtEditor
	{
		// The image in a box that takes a dropped image file (a file:// URI) as the cover of the
		// track get_track gives, where can_drop allows it, and then calls changed.
		public static Widget For (Image image, Func<int, int, bool> can_drop, Func<TrackInfo> get_track, System.Action changed)
		{
			EventBox box = new EventBox ();
			box.Add (image);
			Drag.DestSet (box, DestDefaults.All, new TargetEntry [] { new TargetEntry ("text/uri-list", 0, 0) }, Gdk.DragAction.Copy);
			box.DragDataReceived += delegate (object o, DragDataReceivedArgs args) {
				TrackInfo track = get_track ();
				string [] uris = args.SelectionData.Text == null ? new string [0] : args.SelectionData.Text.Split ('\r', '\n');
				if (track == null || track.ArtworkId == null || uris.Length == 0 || !can_drop (args.X, args.Y))
					return;
				SafeUri uri = new SafeUri (uris[0].Trim ());
				try {
					string path = CoverArtSpec.GetPath (track.ArtworkId);
					Directory.CreateDirectory (Path.GetDirectoryName (path));
					new Gdk.Pixbuf (uri.LocalPath).Save (path, "jpeg");
				} catch (Exception e) {
					Log.Exception (e);
					return;
				}
				changed ();
			};
			return box;
		}
	}
}
