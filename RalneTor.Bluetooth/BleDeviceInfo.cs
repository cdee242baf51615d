/*
 * Holds one BLE device's identity, pairing and connection state and UUID set, and can tell
 * subscribers that the device was removed.
 */
using RalneTor.Bluetooth.Interface;
using System;

namespace RalneTor.Bluetooth
{
    public class BleDeviceInfo
    {
       public string Name { get; set; }
        public string Id { get; set; }
        public bool IsConnected { get; set; }
        public bool IsPaired { get; set; }
        public string MacAddress { get; set; }
        public  BleUuid BleUuid { get; set; }

       public event EventHandler<BleEventArgs> Removed;

       /// <summary>
       /// Builds event args that carry this object and its Id; raising does nothing when no handler
       /// is attached.
       /// </summary>
       public void OnRemoved() {
            BleEventArgs e = new BleEventArgs();
            e.DeviceId = Id;
            e.BleDeviceInfo = this;
            Removed?.Invoke(this,e);
        }

    }
}
