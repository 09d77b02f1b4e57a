/*
 * Simple mutable implementation of IPluginItem whose constructors chain down to the three-argument
 * form. That form leaves ItemID and ItemUri null, Author empty and the media type Unknown, so a
 * bare new PluginItem() has an empty title, price 0 and parental control off. MapItemToTrack
 * converts the item into a TrackInfo for the player's list models.
 */
using System;

using Hyena;

using Banshee.Base;
using Banshee.Collection;


namespace Banshee.BrarodexContent
{
	public class PluginItem : IPluginItem
	{
		private string item_id;
		private string title;
		private string author;
		private MediaType media_type;
		private SafeUri item_uri;				
		private int price;		
		private bool parental_control_enabled;
		
		public PluginItem () 
			: this ("", 0, false)
		{}
				
		public PluginItem (string title) 
			: this (title, 0, false)
		{}
		
		public PluginItem (string title, int price, bool controlled)
		{
			this.title = title;
			this.price = price;
			this.parental_control_enabled = controlled;
				
			item_id = null;
			author = "";
			media_type = MediaType.Unknown;
			item_uri = null;
		}


		public string ItemID {
			get { return this.item_id; }
			set { this.item_id = value; }
		}
		
		public SafeUri ItemUri {
			get { return this.item_uri; }
			set { this.item_uri = value; }
		}
		
		public string Title {
			get { return this.title; }
			set { this.title = value; }
		}		
		
		public string Author {
			get { return this.author; }
			set { this.author = value; }
		}	
		
		public MediaType ItemMediaType {
			get { return this.media_type; }
			set { this.media_type = value; }
		}	
		
		public int Price {
			get { return this.price; }
			set { this.price = value; }
		}
		
		public bool ParentalControlEnabled {
			get {
				return this.parental_control_enabled; }
			set { this.parental_control_enabled = value; }		
		}
		
		/// <summary>
		/// Builds a new TrackInfo on every call, with empty album fields. Audio and Video map to
		/// the matching stream attribute, and Unknown maps to None. A null ItemUri is carried over
		/// as a null track Uri. The method is virtual so subclasses can add more fields.
		/// </summary>
		public virtual TrackInfo MapItemToTrack ()
		{
			TrackInfo track = new TrackInfo();
			track.TrackTitle = Title;
			track.ArtistName = Author;
			track.Uri = ItemUri;
			track.AlbumArtist = "";
			track.AlbumTitle = "";	
			
			switch (media_type)
			{
				case MediaType.Audio:
					track.MediaAttributes = TrackMediaAttributes.AudioStream;
					break;
				case MediaType.Video:
					track.MediaAttributes = TrackMediaAttributes.VideoStream;
					break;
				default:
					track.MediaAttributes = TrackMediaAttributes.None;
					break;						
			}
			
			return track;				
		}			
	}				
}
