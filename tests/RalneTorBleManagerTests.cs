/*
 * Drives RalneTorBleManager end to end against SimulatedDevice: each test plays devices, calls the
 * manager's public methods and counts the callback and event notices that Notices recorded. The
 * manager's state and SimulatedDevice's range list are static, so parallel test runs are turned
 * off for the assembly and each device gets a fresh id from a shared counter. Dispose takes every
 * played device out of range, stops the scan and calls UnInit before unsubscribing. Many checks
 * wait on timeouts because the manager reports from other threads.
 */
using RalneTor.Bluetooth.Adapter;
using RalneTor.Bluetooth.Interface;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalneTor.Bluetooth.Tests
{
    /// <summary>
    /// Each job through RalneTorBleManager as a caller uses it, with devices played on the stand-in
    /// for Windows' Bluetooth LE API. The manager's state is static, so each test has its own ids.
    /// </summary>
    public class RalneTorBleManagerTests : IDisposable
    {
        /// <summary>
        /// Static so ids stay unique across the separate test class instances that xUnit creates
        /// for each test.
        /// </summary>
        private static int played;
        private readonly List<SimulatedDevice> devices = new List<SimulatedDevice>();
        private readonly Notices notices = new Notices();

        public RalneTorBleManagerTests()
        {
            notices.Listen();
        }

        public void Dispose()
        {
            // The range list in SimulatedDevice is static, and a watcher's Start reports
            // everything in it, so devices left in range would be found by the next test's scan.
            foreach (SimulatedDevice device in devices)
            {
                device.LeaveRange();
            }
            RalneTorBleManager.StopScan();
            RalneTorBleManager.UnInit();
            notices.Ignore();
        }

        /// <summary>
        /// Puts a device in range with the Primary channels, or with the old-mouse ones.
        /// </summary>
        private SimulatedDevice Play(string name, bool oldMouse = false, bool paired = true, bool connected = true, GattCharacteristicProperties rx = GattCharacteristicProperties.Notify)
        {
            int n = Interlocked.Increment(ref played);
            // Counter 7 gives the address c0:00:00:00:00:07 and the id
            // BluetoothLE#c0:00:00:00:00:07, whose 12-character prefix the device list test strips
            // off again.
            string macAddress = "c0:00:00:00:00:" + n.ToString("x2");
            SimulatedDevice device = new SimulatedDevice("BluetoothLE#" + macAddress, name, macAddress, paired, connected);
            if (oldMouse)
            {
                device.AddCharacteristic(Constants.OldMouseTxGattServiceUuid, Constants.OldMouseTxCharacteristicsUuid, GattCharacteristicProperties.Write)
                    .AddCharacteristic(Constants.OldMouseRxGattServiceUuid, Constants.OldMouseRxCharacteristicsUuid, rx);
            }
            else
            {
                device.AddCharacteristic(Constants.PrimaryGattServiceUuid, Constants.PrimaryTxCharacteristicsUuid, GattCharacteristicProperties.Write)
                    .AddCharacteristic(Constants.PrimaryGattServiceUuid, Constants.PrimaryRxCharacteristicsUuid, rx);
            }
            devices.Add(device);
            // The characteristics are added first, because any watcher already started reports the
            // device the moment it enters range.
            device.EnterRange();
            return device;
        }

        private SimulatedDevice PlayFound(string name, bool oldMouse = false)
        {
            SimulatedDevice device = Play(name, oldMouse);
            // Scans for exactly this one name.
            RalneTorBleManager.StartScan(name);
            // Exactly one OnDeviceFind within the default 15 s, counting repeats that arrive
            // during the 300 ms pause.
            Assert.Equal(1, notices.Count("OnDeviceFind " + device.Id));
            return device;
        }

        /// <summary>
        /// A second StartScan sets the found device up once more.
        /// </summary>
        private void Rescan(SimulatedDevice device)
        {
            // Counts two DeviceFound events in all: the one from PlayFound and the one from this
            // scan.
            RalneTorBleManager.StartScan(device.Name);
            Assert.Equal(2, notices.Count("DeviceFound " + device.Id, expected: 2));
        }

        [Fact]
        public void StartScan_ReportsEachPairedDeviceWithAListedNameOnce()
        {
            SimulatedDevice exact = Play("Scan One");
            SimulatedDevice suffixed = Play("Scan Two(2)");
            SimulatedDevice unpaired = Play("Scan One", paired: false);
            SimulatedDevice otherName = Play("Scan Three");
            // Paired but disconnected when the scan starts.
            SimulatedDevice late = Play("Scan One", connected: false);
            // The Rx characteristic can be written but not notified, and the check below expects
            // such a device to go unreported.
            SimulatedDevice mute = Play("Scan One", rx: GattCharacteristicProperties.Write);

            RalneTorBleManager.StartScan("Scan One|Scan Two");

            Assert.Equal(1, notices.Count("OnDeviceFind " + exact.Id));
            Assert.Equal(1, notices.Count("DeviceFound " + exact.Id));
            Assert.Equal(1, notices.Count("OnDeviceFind " + suffixed.Id));
            // Each absent notice is given 1 s; mute's check uses 0 because the earlier waits have
            // already let that time pass.
            Assert.Equal(0, notices.Count("OnDeviceFind " + unpaired.Id, 1000));
            Assert.Equal(0, notices.Count("OnDeviceFind " + otherName.Id, 1000));
            Assert.Equal(0, notices.Count("OnDeviceFind " + late.Id, 1000));
            Assert.Equal(0, notices.Count("OnDeviceFind " + mute.Id, 0));

            // Once connected, the device that was skipped earlier is expected to be found exactly
            // once.
            late.Connect();
            Assert.Equal(1, notices.Count("OnDeviceFind " + late.Id));
            Assert.Equal(1, notices.Count("DeviceFound " + late.Id));

            // With an empty name list, a newly played device whose name was listed before is not
            // found within 5 s, and the earlier find is not repeated.
            RalneTorBleManager.StartScan("");
            SimulatedDevice unnamed = Play("Scan One");
            Assert.Equal(0, notices.Count("OnDeviceFind " + unnamed.Id, 5000));
            Assert.Equal(1, notices.Count("OnDeviceFind " + exact.Id, 0));
        }

        [Fact]
        public void StopScan_FindsNothingAfterwardsPastTheRescanInterval()
        {
            PlayFound("Stop One");

            RalneTorBleManager.StopScan();
            SimulatedDevice afterStop = Play("Stop One");

            // The wait of 26 s runs past the rescan interval named in the test, so any scanning
            // that continued after StopScan would show up as a find.
            Assert.Equal(0, notices.Count("OnDeviceFind " + afterStop.Id, 26000));
        }

        [Fact]
        public void Write_SendsToAConnectedDeviceOnItsModelsChannel()
        {
            SimulatedDevice device = PlayFound("M211(07)", oldMouse: true);

            // 1 for a write that was sent.
            Assert.Equal(1, RalneTorBleManager.Write(device.Id, new byte[] { 1, 2, 3 }));
            // The name M211(07) selects the old-mouse set, so the bytes land on the old-mouse Tx
            // characteristic.
            Assert.Equal(new byte[] { 1, 2, 3 }, device.Received(Constants.OldMouseTxCharacteristicsUuid));

            device.Disconnect();
            // 0 once the device is disconnected, and -1 for an id the manager does not know.
            Assert.Equal(0, RalneTorBleManager.Write(device.Id, new byte[] { 4 }));
            Assert.Equal(-1, RalneTorBleManager.Write("BluetoothLE#unknown", new byte[] { 4 }));
        }

        [Fact]
        public void Notification_ReachesListenerAndEventOnceAfterARescan()
        {
            SimulatedDevice device = PlayFound("Receive One");
            // The rescan builds new characteristic objects that subscribe as well.
            Rescan(device);

            // SimulatedDevice notifies every subscribed object, so a single notice below requires
            // the first set's service to be disposed or its handler to be detached.
            device.Notify(Constants.PrimaryRxCharacteristicsUuid, new byte[] { 0x55, 0xaa });

            Assert.Equal(1, notices.Count("OnDataReceive " + device.Id + " 55-AA"));
            Assert.Equal(1, notices.Count("DataReceived " + device.Id + " 55-AA"));
        }

        [Fact]
        public void ConnectionNotices_FollowDisconnectAndReconnectOnceAfterARescan()
        {
            SimulatedDevice device = PlayFound("Link One");
            Rescan(device);

            // The status change goes to each device object still open, so a single notice requires
            // the first setup's device object to be disposed or unhooked.
            device.Disconnect();
            Assert.Equal(1, notices.Count("OnDisconnect " + device.Id));
            Assert.Equal(1, notices.Count("Disconnected " + device.Id));

            device.Connect();
            Assert.Equal(1, notices.Count("OnConnect " + device.Id));
            Assert.Equal(1, notices.Count("Connected " + device.Id));
        }

        [Fact]
        public void DeviceList_DescribesEachCachedDeviceAsItIsNow()
        {
            SimulatedDevice first = PlayFound("List One");
            SimulatedDevice second = PlayFound("List Two");
            // macAddress is the id without its 12-character "BluetoothLE#" prefix, and isConnected
            // is the text "True" or "False" rather than a JSON boolean.
            string secondJson = "{\"id\":\"" + second.Id + "\",\"name\":\"List Two\",\"macAddress\":\"" + second.Id.Substring(12) + "\",\"isConnected\":\"True\"}";

            Assert.Equal(2, RalneTorBleManager.GetDevices().Length);
            Assert.Contains(RalneTorBleManager.GetBleDeviceInfo(first.Id), RalneTorBleManager.GetDevices());
            Assert.Equal(secondJson, RalneTorBleManager.GetBleDeviceInfo(second.Id));

            second.Disconnect();
            // The info reflects the device's state at the time of the call, not its state when it
            // was found.
            Assert.Equal(secondJson.Replace("True", "False"), RalneTorBleManager.GetBleDeviceInfo(second.Id));
            Assert.Null(RalneTorBleManager.GetBleDeviceInfo("BluetoothLE#unknown"));

            // Read over and over while ten more devices are being set up on other threads.
            for (int k = 0; k < 10; k++)
            {
                Play("List Many");
            }
            RalneTorBleManager.StartScan("List Many");
            Stopwatch watch = Stopwatch.StartNew();
            // Reads as fast as possible until 12 devices (2 + 10) are listed or 20 s pass.
            while (RalneTorBleManager.GetDevices().Length < 12 && watch.ElapsedMilliseconds < 20000)
            {
            }
            Assert.Equal(12, RalneTorBleManager.GetDevices().Length);
        }

        [Fact]
        public void Removal_ReportsTheDeviceAndDropsIt()
        {
            SimulatedDevice device = PlayFound("Gone One");
            // Reaches the manager's private cache by reflection to get the cached record and
            // subscribe to its own Removed event; this depends on the field's name and its type.
            Dictionary<string, IBleService> cache = (Dictionary<string, IBleService>)typeof(RalneTorBleManager)
                .GetField("bleDeviceInstances", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            BleDeviceInfo record = cache[device.Id].GetBleDeviceInfo();
            BleEventArgs removed = null;
            record.Removed += (sender, e) => removed = e;

            device.LeaveRange();

            Assert.Equal(1, notices.Count("OnRemove " + device.Id));
            Assert.Equal(1, notices.Count("Removed " + device.Id));
            // The event carries the very record object that was cached.
            Assert.Same(record, removed.BleDeviceInfo);
            Assert.Equal(device.Id, removed.DeviceId);
            Assert.Null(RalneTorBleManager.GetBleDeviceInfo(device.Id));

            // Back, gone and back again while being set up: the newer instance alone serves it.
            device.EnterRange();
            device.LeaveRange();
            device.EnterRange();
            // Three finds in all, PlayFound's and one for each EnterRange, because the scan for
            // "Gone One" is still running.
            Assert.Equal(3, notices.Count("OnDeviceFind " + device.Id, expected: 3));
            // A single disconnect notice shows that the instance from the first re-entry no longer
            // reports.
            device.Disconnect();
            Assert.Equal(1, notices.Count("OnDisconnect " + device.Id));
        }

        [Fact]
        public void UnInit_ForgetsEveryDevice()
        {
            SimulatedDevice device = PlayFound("Done One");

            // UnInit is called without StopScan beforehand.
            RalneTorBleManager.UnInit();

            Assert.Null(RalneTorBleManager.GetDevices());
            Assert.Equal(-1, RalneTorBleManager.Write(device.Id, new byte[] { 1 }));
            device.Notify(Constants.PrimaryRxCharacteristicsUuid, new byte[] { 1 });
            Assert.Equal(0, notices.Count("OnDataReceive " + device.Id + " 01", 1000));
            Assert.Equal(0, notices.Count("DataReceived " + device.Id + " 01", 0));

            // A new scan finds the device again (the second OnDeviceFind overall) and its
            // notifications flow again, and the listener still hears them without another Init.
            RalneTorBleManager.StartScan(device.Name);
            Assert.Equal(2, notices.Count("OnDeviceFind " + device.Id, expected: 2));
            device.Notify(Constants.PrimaryRxCharacteristicsUuid, new byte[] { 2 });
            Assert.Equal(1, notices.Count("OnDataReceive " + device.Id + " 02"));
        }
    }
}
