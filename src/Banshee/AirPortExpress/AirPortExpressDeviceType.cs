/*
 * Kinds of receiver; only AirPortExpress gets its audio payload encrypted.
 */
namespace Banshee.AirPortExpress {
	public enum AirPortExpressDeviceType
	{
		Unknown = 0,
		AirPortExpress = 1,
		AppleTV1 = 2,
		AppleTV2 = 3
	}
}
