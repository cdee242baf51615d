// Stand-in for Windows' Bluetooth LE API (Windows.Devices.Bluetooth.GenericAttributeProfile): the
// GATT services and characteristics of a device played with SimulatedDevice.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        Success = 0,
        Unreachable = 1
    }

    [Flags]
    public enum GattCharacteristicProperties : uint
    {
        Write = 8,
        Notify = 16
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        Notify = 1
    }

    public class GattDeviceServicesResult
    {
        public GattCommunicationStatus Status { get; internal set; }
        public IReadOnlyList<GattDeviceService> Services { get; internal set; }
    }

    public class GattCharacteristicsResult
    {
        public GattCommunicationStatus Status { get; internal set; }
        public IReadOnlyList<GattCharacteristic> Characteristics { get; internal set; }
    }

    public class GattDeviceService
    {
        internal readonly SimulatedDevice Played;
        internal readonly List<GattCharacteristic> Characteristics = new List<GattCharacteristic>();
        internal bool Released;

        internal GattDeviceService(SimulatedDevice played, Guid uuid)
        {
            Played = played;
            DeviceId = played.Id;
            foreach (var c in played.Characteristics.FindAll(c => c.Service == uuid))
            {
                Characteristics.Add(new GattCharacteristic(this, c.Characteristic, c.Properties));
            }
        }

        public string DeviceId { get; }

        /// <summary>
        /// The cache mode is ignored and the answer comes from the characteristic objects built
        /// together with the service, whereas Windows with Uncached asks the device again.
        /// </summary>
        public Task<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid, BluetoothCacheMode cacheMode)
        {
            GattCommunicationStatus status = Played.GattStatus();
            List<GattCharacteristic> characteristics = Characteristics.FindAll(c => status == GattCommunicationStatus.Success && c.Uuid == characteristicUuid);
            return Task.FromResult(new GattCharacteristicsResult { Status = status, Characteristics = characteristics });
        }

        /// <summary>
        /// Releases the service: its characteristics send no more notifications.
        /// </summary>
        public void Dispose()
        {
            Released = true;
        }
    }

    public class GattCharacteristic
    {
        private readonly GattDeviceService service;
        internal readonly Guid Uuid;

        internal GattCharacteristic(GattDeviceService service, Guid uuid, GattCharacteristicProperties properties)
        {
            this.service = service;
            Uuid = uuid;
            CharacteristicProperties = properties;
        }

        public GattCharacteristicProperties CharacteristicProperties { get; }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        /// <summary>
        /// Only the Notify value exists here and nothing ever removes a subscription; in Windows,
        /// writing None to the descriptor stops the notifications.
        /// </summary>
        public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            GattCommunicationStatus status = service.Played.GattStatus();
            if (status == GattCommunicationStatus.Success && clientCharacteristicConfigurationDescriptorValue == GattClientCharacteristicConfigurationDescriptorValue.Notify)
            {
                service.Played.Subscribe(this);
            }
            return Task.FromResult(status);
        }

        public Task<GattCommunicationStatus> WriteValueAsync(IBuffer value)
        {
            GattCommunicationStatus status = service.Played.GattStatus();
            if (status == GattCommunicationStatus.Success)
            {
                byte[] written = new byte[value.Length];
                DataReader.FromBuffer(value).ReadBytes(written);
                service.Played.Written[Uuid] = written;
            }
            return Task.FromResult(status);
        }

        internal void Notify(byte[] data)
        {
            if (!service.Released && service.Played.GattStatus() == GattCommunicationStatus.Success)
            {
                DataWriter writer = new DataWriter();
                writer.WriteBytes(data);
                ValueChanged?.Invoke(this, new GattValueChangedEventArgs { CharacteristicValue = writer.DetachBuffer() });
            }
        }
    }

    public class GattValueChangedEventArgs
    {
        public IBuffer CharacteristicValue { get; internal set; }
    }
}
