// Stand-in for the host framework's database track models (Banshee.Collection.Database): a primary
// source's track list, whose tracks are rows of CoreTracks, and a list of the tracks selected in it.
using System;
using System.Collections.Generic;

namespace Banshee.Collection.Database
{
	public class DatabaseTrackListModel : TrackListModel
	{
		public DatabaseTrackListModel (Func<IEnumerable<TrackInfo>> loader) : base (loader)
		{
		}
	}

	public class CachedList<T> where T : TrackInfo
	{
		private List<T> items = new List<T> ();

		// The tracks selected in the model when it is called.
		public static CachedList<T> CreateFromModelSelection (DatabaseTrackListModel model)
		{
			CachedList<T> list = new CachedList<T> ();
			foreach (TrackInfo track in model.SelectedItems) {
				T item = track as T;
				if (item != null)
					list.items.Add (item);
			}
			return list;
		}

		public int Count {
			get { return items.Count; }
		}

		public T this[int index] {
			get { return items[index]; }
		}
	}
}
