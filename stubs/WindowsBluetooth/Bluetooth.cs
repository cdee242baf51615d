// Stand-in for Windows' Bluetooth LE API (Windows.Devices.Bluetooth): each device object answers
// for a device played with SimulatedDevice.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothConnectionStatus
    {
        Disconnected = 0,
        Connected = 1
    }

    public enum BluetoothCacheMode
    {
        Uncached = 1
    }

    public class BluetoothLEDevice
    {
        private readonly SimulatedDevice played;

        internal BluetoothLEDevice(SimulatedDevice played)
        {
            this.played = played;
        }

        public BluetoothConnectionStatus ConnectionStatus
        {
            get { return played.Status; }
        }

        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        public static string GetDeviceSelectorFromPairingState(bool pairingState)
        {
            return "System.Devices.Aep.IsPaired:=" + pairingState;
        }

        /// <summary>
        /// A new device object for that id on each call, or null when no device with that id is in
        /// range.
        /// </summary>
        public static Task<BluetoothLEDevice> FromIdAsync(string deviceId)
        {
            return Task.FromResult(SimulatedDevice.Find(deviceId)?.Open());
        }

        /// <summary>
        /// New service objects on each call, each with its own characteristic objects.
        /// </summary>
        public Task<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid, BluetoothCacheMode cacheMode)
        {
            GattCommunicationStatus status = played.GattStatus();
            List<GattDeviceService> services = new List<GattDeviceService>();
            if (status == GattCommunicationStatus.Success && played.Characteristics.Exists(c => c.Service == serviceUuid))
            {
                services.Add(new GattDeviceService(played, serviceUuid));
            }
            return Task.FromResult(new GattDeviceServicesResult { Status = status, Services = services });
        }

        /// <summary>
        /// Releases this object: it reports no more status changes.
        /// </summary>
        public void Dispose()
        {
            played.Close(this);
        }

        internal void ReportConnectionStatus()
        {
            ConnectionStatusChanged?.Invoke(this, null);
        }
    }
}
