/*
 * Shows a DVDSource in a DVDWidget and keeps the two in step. Edits made in the widget are written
 * to the source and posted as the disc's identification. The source's info and status events
 * refresh the widget and the Play and Backup actions. SetSource moves those event subscriptions
 * from the previous source to the new one.
 */
using System;
using Mono.Unix;
using Hyena;
using Hyena.Widgets;
using Banshee.ServiceStack;
using Banshee.Collection;
using Banshee.Sources;
using Banshee.Sources.Gui;
using Banshee.Hardware;
using Banshee.Gui;
using Banshee.MediaEngine;

using Gdk;

namespace Banshee.DVD
{
	public class DVDView : ISourceContents
	{
		DVDWidget widget;
		DVDSource current_source;

		public DVDView ()
		{
			widget = new DVDWidget ();
			widget.VideoInfoChanged += OnVideoInfoChanged;
			widget.CoverChanged += OnCoverChanged;

		}

		private void UpdateActions(DVDSource source)
		{
			if(source == current_source)
			{
				InterfaceActionService action_service = ServiceManager.Get<InterfaceActionService>("InterfaceActionService");
				Gtk.Action play = action_service.FindAction("DVDSourceActions.PlayAction");
				Gtk.Action backup = action_service.FindAction("DVDSourceActions.BackupAction");
                   
				if (source.Volume == null)
					return;                               

				// A null current URI becomes an empty string, so the comparison below simply
				// fails.
				string uri_str = ServiceManager.PlayerEngine.ActiveEngine.CurrentUri == null ? "" 
						: ServiceManager.PlayerEngine.ActiveEngine.CurrentUri.ToString();
                    
				bool current_source_playing = (uri_str == "dvd://" + source.Volume.DeviceNode)
						&& (ServiceManager.PlayerEngine.ActiveEngine.CurrentState != PlayerState.Idle);
                    
				if(play != null)
				{
					play.Sensitive = (source.status == DVDSource.Status.Idle) && (!current_source_playing);
					if(source.status != DVDSource.Status.Idle)
						play.Tooltip = String.Format(Catalog.GetString("The device {0} is currently {1}. Please wait or abort the operation."),
								source.Volume.DeviceNode, source.GetStatusString());
					else if(current_source_playing)
						play.Tooltip = Catalog.GetString("The DVD is being played");
					else
						play.Tooltip = Catalog.GetString("Start playing this DVD");

				}
                    
				if(backup != null)
				{
					backup.Sensitive = ((source.status == DVDSource.Status.Idle || source.status == DVDSource.Status.Playing) && (source.DVDVideoInfo != null));
					if(source.status != DVDSource.Status.Idle && source.status != DVDSource.Status.Playing)
						backup.Tooltip = String.Format(Catalog.GetString("The device {0} is currently {1}. Please wait or abort the operation."),
								source.Volume.DeviceNode, source.GetStatusString());
					else if(source.DVDVideoInfo == null)
						backup.Tooltip = Catalog.GetString("Backup requires that the DVD is identified first");
					else
						backup.Tooltip = Catalog.GetString("Back up this DVD onto the Video library");

				}                    
			}

		}

		/// <summary>
		/// Cover changes are forwarded to the displayed source.
		/// </summary>
		private void OnCoverChanged(System.Object o, System.EventArgs args)
		{
			if(current_source != null)
			{
				current_source.ChangeCover(widget.CurrentCover);
			}
		}
        
	    	/// <summary>
	    	/// Widget to source: the new info is stored and associated with the disc ID, and the
	    	/// actions are re-evaluated.
	    	/// </summary>
	    	private void OnVideoInfoChanged(System.Object o, System.EventArgs args)
	    	{
	    		if(current_source != null)
	    		{
				current_source.DVDVideoInfo = widget.CurrentVideoInfo;
				current_source.AssociateDiscID();
				UpdateActions(current_source);
	    		}
	    	}

		/// <summary>
		/// Source to widget: events from any source other than the displayed one are ignored.
		/// </summary>
		private void OnDVDVideoInfoChanged(System.Object o, System.EventArgs args)
		{
			DVDSource source = (o as DVDSource);
			if(current_source == source)
			{
	    			widget.CurrentVideoInfo = current_source.DVDVideoInfo;
				UpdateActions(current_source);
			}
		}

		/// <summary>
		/// UpdateActions itself checks that the sender is the displayed source.
		/// </summary>
		private void OnDVDStatusChanged(System.Object o, System.EventArgs args)
		{
			DVDSource source = (o as DVDSource);
			UpdateActions(source);
		}
                
		public Pixbuf CurrentCover
		{
			get
			{
				return widget.CurrentCover;
			}
		}
        
		public void Clear ()
		{
			widget.Clear();
		}
		/// <summary>
		/// The cast throws if the source is not a DVDSource. Unsubscribing first stops a previously
		/// shown source from updating this view.
		/// </summary>
		public bool SetSource (ISource _source)
		{
			if(current_source != null)
			{
				current_source.DVDVideoInfoChanged -= OnDVDVideoInfoChanged;
				current_source.DVDStatusChanged -= OnDVDStatusChanged;
			}
			current_source = (DVDSource)_source;
			current_source.DVDVideoInfoChanged += OnDVDVideoInfoChanged;
			current_source.DVDStatusChanged += OnDVDStatusChanged;
			if(current_source.DVDVideoInfo != null)
			{
				widget.CurrentVideoInfo = current_source.DVDVideoInfo;
			}
			else
			{
				widget.Clear();
			}
			UpdateActions(current_source);
			return true;
		}
        
		public void ResetSource ()
		{
		}
		public Gtk.Widget Widget
		{
			get
			{
				return widget;
			}
		}
                
		public ISource Source
		{
			get
			{
				return current_source;
			}
		}
	}
}
