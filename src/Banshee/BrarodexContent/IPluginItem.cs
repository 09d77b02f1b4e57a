/*
 * Contract for a content item that can be shown in a list and converted into a TrackInfo for
 * playback; Title, Author and ItemUri are read-only here.
 */
using Hyena;
using Banshee.Base;
using Banshee.Collection;

namespace Banshee.BrarodexContent
{
	public interface IPluginItem
	{
		string ItemID {
			get; set;
		}
		
		string Title {
			get;
		}		
		
		string Author {
			get;
		}
		
		SafeUri ItemUri {
			get;
		}		
		
		int Price {
			get; set;
		}
		
		bool ParentalControlEnabled {
			get; set;
		}
		
		MediaType ItemMediaType {
			get; set;
		}		
		
		TrackInfo MapItemToTrack ();	
	}
}
