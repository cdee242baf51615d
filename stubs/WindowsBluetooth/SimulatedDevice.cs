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
        private readonly List<BluetoothLEDevice> opened = new List<BluetoothLEDevice>();
        private readonly List<GattCharacteristic> subscribed = new List<GattCharacteristic>();
        internal readonly List<(Guid Service, Guid Characteristic, GattCharacteristicProperties Properties)> Characteristics = new List<(Guid, Guid, GattCharacteristicProperties)>();
        internal readonly Dictionary<Guid, byte[]> Written = new Dictionary<Guid, byte[]>();

        public SimulatedDevice(string id, string name, string macAddress, bool isPaired, bool isConnected)
        {
            Id = id;
            Name = name;
            IsPaired = isPaired;
            this.macAddress = macAddress;
            Status = isConnected ? BluetoothConnectionStatus.Connected : BluetoothConnectionStatus.Disconnected;
        }

        public string Id { get; }
        public string Name { get; }
        public bool IsPaired { get; }
        internal BluetoothConnectionStatus Status { get; private set; }

        /// <summary>
        /// Gives the device a characteristic, in the service with that uuid.
        /// </summary>
        public SimulatedDevice AddCharacteristic(Guid serviceUuid, Guid characteristicUuid, GattCharacteristicProperties properties)
        {
            Characteristics.Add((serviceUuid, characteristicUuid, properties));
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
            SetStatus(BluetoothConnectionStatus.Connected);
        }

        public void Disconnect()
        {
            SetStatus(BluetoothConnectionStatus.Disconnected);
        }

        /// <summary>
        /// Sends a notification to each characteristic object that has asked for notifications.
        /// </summary>
        public void Notify(Guid characteristicUuid, byte[] data)
        {
            GattCharacteristic[] characteristics;
            lock (subscribed)
            {
                characteristics = subscribed.FindAll(c => c.Uuid == characteristicUuid).ToArray();
            }
            foreach (GattCharacteristic characteristic in characteristics)
            {
                characteristic.Notify(data);
            }
        }

        /// <summary>
        /// The last value written to the characteristic, or null.
        /// </summary>
        public byte[] Received(Guid characteristicUuid)
        {
            return Written.TryGetValue(characteristicUuid, out byte[] data) ? data : null;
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

        internal BluetoothLEDevice Open()
        {
            BluetoothLEDevice device = new BluetoothLEDevice(this);
            lock (opened)
            {
                opened.Add(device);
            }
            return device;
        }

        internal void Close(BluetoothLEDevice device)
        {
            lock (opened)
            {
                opened.Remove(device);
            }
        }

        internal void Subscribe(GattCharacteristic characteristic)
        {
            lock (subscribed)
            {
                if (!subscribed.Contains(characteristic))
                {
                    subscribed.Add(characteristic);
                }
            }
        }

        /// <summary>
        /// GATT requests reach the device only while it is connected.
        /// </summary>
        internal GattCommunicationStatus GattStatus()
        {
            // When a GATT request finds the device disconnected, Windows tries to open a
            // connection; here the request fails at once with Unreachable.
            return Status == BluetoothConnectionStatus.Connected ? GattCommunicationStatus.Success : GattCommunicationStatus.Unreachable;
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
                    { "System.Devices.Aep.IsConnected", Status == BluetoothConnectionStatus.Connected }
                }
            };
        }

        /// <summary>
        /// Each open device object reports the change.
        /// </summary>
        private void SetStatus(BluetoothConnectionStatus status)
        {
            BluetoothLEDevice[] devices;
            Status = status;
            lock (opened)
            {
                devices = opened.ToArray();
            }
            foreach (BluetoothLEDevice device in devices)
            {
                device.ReportConnectionStatus();
            }
        }
    }
}
