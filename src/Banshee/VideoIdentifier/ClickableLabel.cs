/*
 * Declares the recategorize handler signature and VideoNature, whose member order is the index
 * into the VideoNatureUtilities string arrays.
 */
using Banshee.VideoIdentifier;
using Gdk;
using Gtk;
using Mono.Unix;

namespace Banshee.VideoIdentifier
{
	public delegate void RecategorizeHandler(object sender, RecategorizeEventArgs args);
	
	public enum VideoNature {Uncategorized, Film, TVEpisode};
	
}
