/*
 * Output jack kind; any reported type except digital becomes Analogic.
 */
namespace Banshee.AirPortExpress {
	public enum JackType
	{
		Analogic = 0,
		Digital = 1
	}
}
