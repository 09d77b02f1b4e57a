/*
 * Track list model backed by two parallel lists, where index i of tracks is the mapped form of
 * items[i]. Add appends to both lists and Clear empties both, always under lock(this).
 */
using System;
using System.Collections.Generic;

using Banshee.Base;
using Banshee.Collection;
using Banshee.Collection.Database;
using Banshee.Brarodex;
using Hyena.Data;
using Hyena.Data.Sqlite;

namespace Banshee.BrarodexContent
{
	public class PluginItemListModel : TrackListModel
	{
		private List<PluginItem> items;
		public List<PluginItem> Items { 
			get { return this.items; } }
		
		private List<TrackInfo> tracks;	
        private Random random = new Random();        
	
		public PluginItemListModel ()
		{
			this.items = new List<PluginItem>();
			this.tracks = new List<TrackInfo>();
		}	
		
		public void Add (PluginItem item)
		{
			lock (this) {
				this.items.Add (item);
				// The track is mapped once, when the item is added, so later changes to the
				// PluginItem do not reach the stored track.
				this.tracks.Add (item.MapItemToTrack());	
			}
		}
		
		public override int Count {
			get {
				int result = 0;
				lock (this) {
					result = this.tracks.Count;
				}
			return result;
			}
		}	

         public override TrackInfo this[int index] {
                get {
                    TrackInfo ret = null;
					lock (this) {
				    	// An out-of-range index returns null instead of throwing.
				    	ret = (index < 0 || index >= tracks.Count) 
					            ? null : this.tracks[index];
                	}
                    return ret;
                }
        }

		
		public override void Reload ()
		{
			lock (this) {
				// Only raises the reloaded notification; stored tracks are not mapped again from
				// their items.
				OnReloaded ();
			}
		}
		
		public override void Clear ()
		{
			lock (this) {
				this.items.Clear();
				this.tracks.Clear();		
			}	
		}
		
		/// <summary>
		/// Returns the first track whose title, URI string and artist all match, or -1 if none
		/// does. Both tracks must have non-null values for these fields, because Equals and
		/// ToString are called on them directly.
		/// </summary>
		public override int IndexOf (TrackInfo track)
		{
			lock (this) {
				for (int i = 0; i < this.Count; i++) 
				{
					TrackInfo current_track = this.tracks[i];
					if (current_track.TrackTitle.Equals (track.TrackTitle) && 
					  current_track.Uri.ToString().Equals (track.Uri.ToString()) && 
                   	  				current_track.ArtistName.Equals (track.ArtistName)	 )
						return i;
				}
			}
			return -1;
		}

		public override TrackInfo GetRandom (DateTime since)
		{
			if(Count == 0)
                return null;
            // Random.Next excludes its upper bound, so the index runs from 0 to Count-1. The since
            // argument is not used.
            return this[random.Next (0, Count)];
		}
	}
}
