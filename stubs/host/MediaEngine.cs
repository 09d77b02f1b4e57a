// Stand-in for the host framework's player engine (Banshee.MediaEngine). There is no sound device:
// the engine opens a track, raises its state-change, iterate, volume and end-of-stream events, and
// advances its position in time until the track's duration; a track that stops or ends raises
// TrackInfo.PlaybackFinished.
using System;
using System.Collections.Generic;

using Hyena;

using Banshee.Collection;
using Banshee.ServiceStack;

namespace Banshee.MediaEngine
{
	public enum PlayerState
	{
		Idle,
		Loading,
		Loaded,
		Playing,
		Paused
	}

	[Flags]
	public enum PlayerEvent
	{
		Iterate = 1,
		StateChange = 2,
		EndOfStream = 8,
		Error = 64,
		VolumeChanged = 128
	}

	public class PlayerEventArgs : EventArgs
	{
		public PlayerEventArgs (PlayerEvent @event)
		{
			Event = @event;
		}

		public PlayerEvent Event { get; private set; }
	}

	public class PlayerEventStateChangeArgs : PlayerEventArgs
	{
		public PlayerEventStateChangeArgs (PlayerState current) : base (PlayerEvent.StateChange)
		{
			Current = current;
		}

		public PlayerState Current { get; private set; }
	}

	public delegate void PlayerEventHandler (PlayerEventArgs args);

	// The engine: one open track, its state and a position that runs with the clock.
	public class PlayerEngine
	{
		private PlayerEngineService service;
		private PlayerState state = PlayerState.Idle;
		private DateTime started_at;
		private TimeSpan position_at_start;

		internal PlayerEngine (PlayerEngineService service)
		{
			this.service = service;
		}

		public TrackInfo CurrentTrack { get; private set; }

		public SafeUri CurrentUri {
			get { return CurrentTrack == null ? null : CurrentTrack.Uri; }
		}

		public PlayerState CurrentState {
			get { return state; }
		}

		public TimeSpan Length {
			get { return CurrentTrack == null ? TimeSpan.Zero : CurrentTrack.Duration; }
		}

		public uint Position {
			get {
				TimeSpan position = position_at_start;
				if (state == PlayerState.Playing)
					position += DateTime.Now - started_at;
				if (Length > TimeSpan.Zero && position > Length)
					position = Length;
				return (uint) position.TotalMilliseconds;
			}
			set {
				position_at_start = TimeSpan.FromMilliseconds (value);
				started_at = DateTime.Now;
			}
		}

		internal void Open (TrackInfo track)
		{
			// A local file that isn't there fails to open, as in an engine.
			if (track.Uri != null && track.Uri.IsLocalPath && !System.IO.File.Exists (track.Uri.LocalPath)) {
				service.RaiseEvent (new PlayerEventArgs (PlayerEvent.Error));
				return;
			}
			CurrentTrack = track;
			position_at_start = TimeSpan.Zero;
			if (track.Duration == TimeSpan.Zero)
				track.Duration = ReadDuration (track.Uri);
			SetState (PlayerState.Loading);
			SetState (PlayerState.Loaded);
		}

		// What the stream itself says of its length, for a local file that taglib reads.
		private static TimeSpan ReadDuration (SafeUri uri)
		{
			try {
				if (uri != null && uri.IsLocalPath) {
					using (TagLib.File file = TagLib.File.Create (uri.LocalPath))
						return file.Properties.Duration;
				}
			} catch (Exception e) {
				Log.DebugFormat ("No duration for {0}: {1}", uri, e.Message);
			}
			return TimeSpan.Zero;
		}

		internal void Play ()
		{
			if (CurrentTrack == null || state == PlayerState.Playing)
				return;
			started_at = DateTime.Now;
			SetState (PlayerState.Playing);
		}

		internal void Pause ()
		{
			if (state != PlayerState.Playing)
				return;
			position_at_start = TimeSpan.FromMilliseconds (Position);
			SetState (PlayerState.Paused);
		}

		internal void Close ()
		{
			if (CurrentTrack == null && state == PlayerState.Idle)
				return;
			// The track stops or has ended: its playback is finished, with the part of it played.
			if (CurrentTrack != null)
				TrackInfo.OnPlaybackFinished (CurrentTrack, Length > TimeSpan.Zero ? Position / Length.TotalMilliseconds : 0);
			position_at_start = TimeSpan.Zero;
			SetState (PlayerState.Idle);
			CurrentTrack = null;
		}

		// Called on each tick of the main loop's timer while playing.
		internal void Iterate ()
		{
			if (state != PlayerState.Playing)
				return;
			service.RaiseEvent (new PlayerEventArgs (PlayerEvent.Iterate));
			if (Length > TimeSpan.Zero && Position >= (uint) Length.TotalMilliseconds) {
				// The handlers see the ended track; the one connected after them (the playback
				// controller) may open the next one, which stays open.
				TrackInfo ended = CurrentTrack;
				service.RaiseEvent (new PlayerEventArgs (PlayerEvent.EndOfStream));
				if (CurrentTrack == ended)
					Close ();
			}
		}

		private void SetState (PlayerState new_state)
		{
			if (state == new_state)
				return;
			state = new_state;
			service.RaiseEvent (new PlayerEventStateChangeArgs (state));
		}
	}

	public class PlayerEngineService : IService, IDisposable
	{
		private class Subscription
		{
			public PlayerEventHandler Handler;
			public PlayerEvent Mask;
			public bool After;
		}

		private List<Subscription> subscriptions = new List<Subscription> ();
		private PlayerEngine engine;
		public static readonly Banshee.Configuration.SchemaEntry<int> VolumeSchema = new Banshee.Configuration.SchemaEntry<int> (
			"player_engine", "volume", 80, 0, 100, "Volume", "Volume of playback relative to mixer output");

		private ushort volume = (ushort) VolumeSchema.Get ();
		private uint timer;

		public PlayerEngineService ()
		{
			engine = new PlayerEngine (this);
			timer = GLib.Timeout.Add (500, delegate {
				engine.Iterate ();
				return true;
			});
		}

		public PlayerEngine ActiveEngine {
			get { return engine; }
		}

		public TrackInfo CurrentTrack {
			get { return engine.CurrentTrack; }
		}

		public PlayerState CurrentState {
			get { return engine.CurrentState; }
		}

		public uint Position {
			get { return engine.Position; }
			set { engine.Position = value; }
		}

		public ushort Volume {
			get { return volume; }
			set {
				volume = Math.Min (value, (ushort) 100);
				VolumeSchema.Set (volume);
				RaiseEvent (new PlayerEventArgs (PlayerEvent.VolumeChanged));
			}
		}

		public void OpenPlay (TrackInfo track)
		{
			if (track == null)
				return;
			engine.Close ();
			engine.Open (track);
			engine.Play ();
		}

		public void Pause ()
		{
			engine.Pause ();
		}

		public void TogglePlaying ()
		{
			if (CurrentState == PlayerState.Playing)
				engine.Pause ();
			else
				engine.Play ();
		}

		public void Close ()
		{
			Close (false);
		}

		public void Close (bool full_shutdown)
		{
			engine.Close ();
		}

		public void TrackInfoUpdated ()
		{
		}

		public void ConnectEvent (PlayerEventHandler handler, PlayerEvent event_mask)
		{
			ConnectEvent (handler, event_mask, false);
		}

		public void ConnectEvent (PlayerEventHandler handler, PlayerEvent event_mask, bool connect_after)
		{
			lock (subscriptions) {
				Subscription subscription = new Subscription ();
				subscription.Handler = handler;
				subscription.Mask = event_mask;
				subscription.After = connect_after;
				// Handlers connected after run after all the others.
				subscriptions.Insert (connect_after ? subscriptions.Count : subscriptions.FindAll (s => !s.After).Count, subscription);
			}
		}

		public void DisconnectEvent (PlayerEventHandler handler)
		{
			lock (subscriptions) {
				subscriptions.RemoveAll (delegate (Subscription s) { return s.Handler == handler; });
			}
		}

		internal void RaiseEvent (PlayerEventArgs args)
		{
			List<Subscription> current;
			lock (subscriptions) {
				current = new List<Subscription> (subscriptions);
			}
			foreach (Subscription subscription in current) {
				if ((subscription.Mask & args.Event) == 0)
					continue;
				try {
					subscription.Handler (args);
				} catch (Exception e) {
					Log.Exception (e);
				}
			}
		}

		public void Dispose ()
		{
			engine.Close ();
			if (timer != 0)
				GLib.Source.Remove (timer);
			timer = 0;
		}

		string IService.ServiceName {
			get { return "PlayerEngine"; }
		}
	}
}
