/*
 * Callback signature for device events, taking a sender and DeviceArgs.
 */
namespace Banshee.AirPortExpress {
	public delegate void DeviceHandler (object o, DeviceArgs args);
}
