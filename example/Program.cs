using RalneTor.Bluetooth;
using RalneTor.Bluetooth.Adapter;
using System;
using System.Threading;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace RalneTor.Bluetooth.Example
{
    /// <summary>
    /// Plays two devices on the stand-in for Windows' Bluetooth LE API (stubs/) and uses them
    /// through RalneTorBleManager only.
    /// </summary>
    internal class Program : IRalneTorBleListener
    {
        /// <summary>
        /// Starts at 2, one signal per expected device; Main's Wait returns true once both
        /// OnDeviceFind calls have come in.
        /// </summary>
        private static readonly CountdownEvent found = new CountdownEvent(2);
        private static readonly ManualResetEventSlim received = new ManualResetEventSlim();

        public void OnDeviceFind(string deviceId)
        {
            Console.WriteLine("listener | OnDeviceFind {0}", deviceId);
            // Each find takes one off the count that Main waits on.
            found.Signal();
        }

        public void OnConnect(string deviceId)
        {
            Console.WriteLine("listener | OnConnect {0}", deviceId);
        }

        public void OnDisconnect(string deviceId)
        {
            Console.WriteLine("listener | OnDisconnect {0}", deviceId);
        }

        public void OnDataReceive(string deviceId, byte[] data)
        {
            Console.WriteLine("listener | OnDataReceive {0} {1}", deviceId, BitConverter.ToString(data));
            received.Set();
        }

        public void OnRemove(string deviceId)
        {
            Console.WriteLine("listener | OnRemove {0}", deviceId);
        }

        private static void Main()
        {
            // KD101 has its Tx and Rx in the single Primary service, while M211(01) has them in
            // two separate old-mouse services, so each write below lands on a different
            // characteristic uuid.
            SimulatedDevice kd101 = new SimulatedDevice("BluetoothLE#kd101", "lorriRo KD101", "c0:11:22:33:44:01", true, true)
                .AddCharacteristic(Constants.PrimaryGattServiceUuid, Constants.PrimaryTxCharacteristicsUuid, GattCharacteristicProperties.Write)
                .AddCharacteristic(Constants.PrimaryGattServiceUuid, Constants.PrimaryRxCharacteristicsUuid, GattCharacteristicProperties.Notify);
            SimulatedDevice m211 = new SimulatedDevice("BluetoothLE#m211", "M211(01)", "c0:11:22:33:44:02", true, true)
                .AddCharacteristic(Constants.OldMouseTxGattServiceUuid, Constants.OldMouseTxCharacteristicsUuid, GattCharacteristicProperties.Write)
                .AddCharacteristic(Constants.OldMouseRxGattServiceUuid, Constants.OldMouseRxCharacteristicsUuid, GattCharacteristicProperties.Notify);
            // Both devices are in range before the scan starts, so the watcher reports them during
            // its first enumeration rather than as later arrivals.
            kd101.EnterRange();
            m211.EnterRange();

            RalneTorBleManager.Init(new Program());
            // Names are separated by '|'; the tests show that a listed name also matches a name
            // with a suffix, so "M211" covers "M211(01)".
            RalneTorBleManager.StartScan("lorriRo KD101|M211");
            // Prints false if 30 s pass first, and the program goes on either way.
            Console.WriteLine("example | both found: {0}", found.Wait(TimeSpan.FromSeconds(30)));
            foreach (string device in RalneTorBleManager.GetDevices())
            {
                Console.WriteLine("example | GetDevices {0}", device);
            }

            // The tests show 1 for a write that was sent, 0 for a disconnected device and -1 for
            // an unknown id; Received then reads back the bytes the device stored for its Tx
            // characteristic.
            int code = RalneTorBleManager.Write(kd101.Id, new byte[] { 0x01, 0x02, 0x03 });
            Console.WriteLine("example | Write {0} = {1}, device got {2}", kd101.Id, code, BitConverter.ToString(kd101.Received(Constants.PrimaryTxCharacteristicsUuid)));
            code = RalneTorBleManager.Write(m211.Id, new byte[] { 0x0a, 0x0b });
            Console.WriteLine("example | Write {0} = {1}, device got {2}", m211.Id, code, BitConverter.ToString(m211.Received(Constants.OldMouseTxCharacteristicsUuid)));

            // This reaches OnDataReceive only through the manager's subscription to the old-mouse
            // Rx characteristic.
            m211.Notify(Constants.OldMouseRxCharacteristicsUuid, new byte[] { 0x55, 0xaa });
            // The result of the wait is ignored; after 5 s the program shuts down regardless.
            received.Wait(TimeSpan.FromSeconds(5));

            RalneTorBleManager.StopScan();
            RalneTorBleManager.UnInit();
            // After UnInit the manager keeps no device list, so GetDevices gives null rather than
            // an empty array.
            Console.WriteLine("example | after UnInit, GetDevices is null: {0}", RalneTorBleManager.GetDevices() == null);
        }
    }
}
