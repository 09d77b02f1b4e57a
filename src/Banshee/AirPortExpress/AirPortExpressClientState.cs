/*
 * Client connection stages; Connect moves to Setup, Prepare to Record.
 */
namespace Banshee.AirPortExpress {
	public enum AirPortExpressClientState
	{
		Idle = 0,
		Setup = 1,
		Record = 2
	}
}
