// Stand-in for Windows' Bluetooth LE API: plays one device for the example and the tests. It is
// not the product.
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;

namespace Windows.Devices.Bluetooth
{
    public class SimulatedDevice
    {
        private static readonly Dictionary<string, SimulatedDevice> inRange = new Dictionary<string, SimulatedDevice>();
        private readonly string macAddress;
        internal readonly BluetoothLEDevice Device;
        internal readonly List<GattDeviceService> Services = new List<GattDeviceService>();

        public SimulatedDevice(string id, string name, string macAddress, bool isPaired, bool isConnected)
        {
            Id = id;
            Name = name;
            IsPaired = isPaired;
            this.macAddress = macAddress;
            Device = new BluetoothLEDevice(this);
            if (isConnected)
            {
                Device.SetConnectionStatus(BluetoothConnectionStatus.Connected);
            }
        }

        public string Id { get; }
        public string Name { get; }
        public bool IsPaired { get; }

        /// <summary>
        /// Gives the device a characteristic, in the service with that uuid (made on first use).
        /// </summary>
        public SimulatedDevice AddCharacteristic(Guid serviceUuid, Guid characteristicUuid, GattCharacteristicProperties properties)
        {
            GattDeviceService service = Services.Find(s => s.Uuid == serviceUuid);
            if (service == null)
            {
                service = new GattDeviceService(Device, Id, serviceUuid);
                Services.Add(service);
            }
            service.Characteristics.Add(new GattCharacteristic(service, characteristicUuid, properties));
            return this;
        }

        public void EnterRange()
        {
            lock (inRange)
            {
                inRange[Id] = this;
            }
            DeviceWatcher.ReportToStarted(this, true);
        }

        public void LeaveRange()
        {
            lock (inRange)
            {
                inRange.Remove(Id);
            }
            DeviceWatcher.ReportToStarted(this, false);
        }

        public void Connect()
        {
            Device.SetConnectionStatus(BluetoothConnectionStatus.Connected);
        }

        public void Disconnect()
        {
            Device.SetConnectionStatus(BluetoothConnectionStatus.Disconnected);
        }

        /// <summary>
        /// Sends a notification; it reaches the client only once it has asked for notifications.
        /// </summary>
        public void Notify(Guid characteristicUuid, byte[] data)
        {
            Characteristic(characteristicUuid).Notify(data);
        }

        /// <summary>
        /// The last value written to the characteristic, or null.
        /// </summary>
        public byte[] Received(Guid characteristicUuid)
        {
            return Characteristic(characteristicUuid).Written;
        }

        internal static SimulatedDevice Find(string id)
        {
            lock (inRange)
            {
                return inRange.TryGetValue(id, out SimulatedDevice device) ? device : null;
            }
        }

        internal static SimulatedDevice[] InRange()
        {
            lock (inRange)
            {
                return inRange.Values.ToArray();
            }
        }

        internal DeviceInformation Information()
        {
            return new DeviceInformation
            {
                Id = Id,
                Name = Name,
                Pairing = new DeviceInformationPairing { IsPaired = IsPaired },
                Properties = new Dictionary<string, object>
                {
                    { "System.Devices.Aep.DeviceAddress", macAddress },
                    { "System.Devices.Aep.IsConnected", Device.ConnectionStatus == BluetoothConnectionStatus.Connected }
                }
            };
        }

        private GattCharacteristic Characteristic(Guid uuid)
        {
            return Services.SelectMany(s => s.Characteristics).First(c => c.Uuid == uuid);
        }
    }
}
