/*
 * Bit flags, so one device may list several supported protocols.
 */
using System;

namespace Banshee.AirPortExpress {
	[Flags]
	public enum AirPortExpressProtocols
	{
		None = 0,
		AirTunes1 = 1,
		AirTunes2 = 2,
		AirPlay = 4
	}
}
