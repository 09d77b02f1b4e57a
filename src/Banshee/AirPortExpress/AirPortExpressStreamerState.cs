/*
 * Lifecycle stages of a streamer, from stopped through started to running.
 */
namespace Banshee.AirPortExpress {
	internal enum AirPortExpressStreamerState
	{
		StreamerStopped = 0,
		StreamerStarted = 1,
		StreamerRunning = 2
	}
}
