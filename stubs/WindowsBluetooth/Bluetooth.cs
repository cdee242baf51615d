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

        public BluetoothConnectionStatus ConnectionStatus { get; private set; }

        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        public static string GetDeviceSelectorFromPairingState(bool pairingState)
        {
            return "System.Devices.Aep.IsPaired:=" + pairingState;
        }

        /// <summary>
        /// The one device object for that id, or null when no device with that id is in range.
        /// </summary>
        public static Task<BluetoothLEDevice> FromIdAsync(string deviceId)
        {
            return Task.FromResult(SimulatedDevice.Find(deviceId)?.Device);
        }

        public Task<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid, BluetoothCacheMode cacheMode)
        {
            GattCommunicationStatus status = GattStatus();
            List<GattDeviceService> services = played.Services.FindAll(s => status == GattCommunicationStatus.Success && s.Uuid == serviceUuid);
            return Task.FromResult(new GattDeviceServicesResult { Status = status, Services = services });
        }

        /// <summary>
        /// GATT requests reach the device only while it is connected.
        /// </summary>
        internal GattCommunicationStatus GattStatus()
        {
            return ConnectionStatus == BluetoothConnectionStatus.Connected ? GattCommunicationStatus.Success : GattCommunicationStatus.Unreachable;
        }

        internal void SetConnectionStatus(BluetoothConnectionStatus status)
        {
            ConnectionStatus = status;
            ConnectionStatusChanged?.Invoke(this, null);
        }
    }
}
