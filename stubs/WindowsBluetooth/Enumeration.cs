// Stand-in for Windows' Bluetooth LE API (Windows.Devices.Enumeration): a watcher reports the
// devices played with SimulatedDevice.
using System.Collections.Generic;
using Windows.Devices.Bluetooth;
using Windows.Foundation;

namespace Windows.Devices.Enumeration
{
    public enum DeviceInformationKind
    {
        AssociationEndpoint = 5
    }

    public class DeviceInformationPairing
    {
        public bool IsPaired { get; internal set; }
    }

    public class DeviceInformation
    {
        public string Id { get; internal set; }
        public string Name { get; internal set; }
        public DeviceInformationPairing Pairing { get; internal set; }
        public IReadOnlyDictionary<string, object> Properties { get; internal set; }

        public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind)
        {
            // The extra properties and the kind are dropped here, while Windows uses them to
            // decide what the watcher enumerates.
            return new DeviceWatcher(aqsFilter);
        }
    }

    public class DeviceInformationUpdate
    {
        public string Id { get; internal set; }
    }

    /// <summary>
    /// Start reports each device in range that its selector admits, then EnumerationCompleted; until
    /// Stop it reports devices that come into range or leave it. Stop raises Stopped.
    /// </summary>
    public class DeviceWatcher
    {
        private static readonly List<DeviceWatcher> started = new List<DeviceWatcher>();
        private readonly string aqsFilter;

        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
#pragma warning disable CS0067 // this stand-in reports no property changes
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;
#pragma warning restore CS0067
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;
        public event TypedEventHandler<DeviceWatcher, object> EnumerationCompleted;
        public event TypedEventHandler<DeviceWatcher, object> Stopped;

        internal DeviceWatcher(string aqsFilter)
        {
            this.aqsFilter = aqsFilter;
        }

        public void Start()
        {
            lock (started)
            {
                if (started.Contains(this))
                {
                    return;
                }
                started.Add(this);
            }
            foreach (SimulatedDevice device in SimulatedDevice.InRange())
            {
                Report(device, true);
            }
            EnumerationCompleted?.Invoke(this, null);
        }

        public void Stop()
        {
            lock (started)
            {
                if (!started.Remove(this))
                {
                    return;
                }
            }
            Stopped?.Invoke(this, null);
        }

        internal static void ReportToStarted(SimulatedDevice device, bool inRange)
        {
            DeviceWatcher[] watchers;
            lock (started)
            {
                watchers = started.ToArray();
            }
            foreach (DeviceWatcher watcher in watchers)
            {
                watcher.Report(device, inRange);
            }
        }

        private void Report(SimulatedDevice device, bool inRange)
        {
            // A device is admitted only when its pairing selector string is exactly equal to the
            // filter text; Windows instead parses the filter as an AQS query.
            if (BluetoothLEDevice.GetDeviceSelectorFromPairingState(device.IsPaired) != aqsFilter)
            {
                return;
            }
            if (inRange)
            {
                Added?.Invoke(this, device.Information());
            }
            else
            {
                Removed?.Invoke(this, new DeviceInformationUpdate { Id = device.Id });
            }
        }
    }
}
