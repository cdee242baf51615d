/*
 * Payload for BleDeviceInfo.Removed: the device id and its info object.
 */
namespace RalneTor.Bluetooth
{
    public class BleEventArgs
    {
        public string DeviceId { get; set; }
        public BleDeviceInfo BleDeviceInfo{ get; set; }
    }
}
