// Stand-in for the host framework's playback controller (Banshee.PlaybackController): steps
// through the active source's tracks and goes on to the next one when a track ends.
using Banshee.Collection;
using Banshee.MediaEngine;
using Banshee.ServiceStack;
using Banshee.Sources;

namespace Banshee.PlaybackController
{
	public class PlaybackControllerService : IService
	{
		public PlaybackControllerService ()
		{
			ServiceManager.PlayerEngine.ConnectEvent (delegate { Next (); }, PlayerEvent.EndOfStream, true);
		}

		public void Next ()
		{
			Step (1);
		}

		public void Previous ()
		{
			Step (-1);
		}

		private void Step (int direction)
		{
			Source source = ServiceManager.SourceManager.ActiveSource;
			TrackInfo current = ServiceManager.PlayerEngine.CurrentTrack;
			if (source == null || current == null)
				return;
			TrackListModel model = source.TrackModel;
			int index = model.IndexOf (current);
			if (index < 0)
				return;
			TrackInfo next = model[index + direction];
			if (next != null)
				ServiceManager.PlayerEngine.OpenPlay (next);
		}

		string IService.ServiceName {
			get { return "PlaybackController"; }
		}
	}
}
