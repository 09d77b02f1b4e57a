/*
 * Declares the media-type enum, the row-activation hook for list views and the delegate for
 * item-activated events.
 */
using Banshee.Base;
using Banshee.Collection;
using System;
namespace Banshee.BrarodexContent
{
	public enum MediaType
	{
		Video,
		Audio,
		Unknown
	}

	public interface IPluginSimpleListView
	{
    	void OnRowActivated(object obj, EventArgs args);	
	}
	
	public delegate void PluginItemActivatedEventHandler (object sender, PluginItemEventArgs e);
	
}
