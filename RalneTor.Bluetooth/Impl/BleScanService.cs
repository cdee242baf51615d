/*
 * Finds Bluetooth LE association endpoints with a DeviceWatcher, keeps only devices whose names
 * match a '|'-separated filter, and reports each match as an IBleService through Added after a
 * short delay. StartScan stores the filter and pairing flag, makes a one-shot 20-second timer and
 * starts the watcher. Whenever the watcher reports Stopped while a timer exists, the timer
 * restarts it 20 seconds later. Services are cached per device id in a static dictionary shared by
 * all instances. They are created the first time a device is seen and dropped when the watcher
 * reports it removed.
 */
using RalneTor.Common.Log;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;

namespace RalneTor.Bluetooth.Impl
{
    public partial class BleScanService : Interface.IBleScanService
    {
        private static readonly string TAG = "BleScanService";
        /// <summary>
        /// Delay in milliseconds from the watcher stopping to the next scan: 20000 ms is 20
        /// seconds.
        /// </summary>
        private int ScanInterval = 20000;
        private System.Timers.Timer scanBleDeviceTimer;
        private DeviceWatcher mDeviceWatcher;

        /// <summary>
        /// Extra properties the watcher fetches into DeviceInformation.Properties;
        /// GetBleServiceInstance reads the address and the connection flag from them.
        /// </summary>
        private readonly string[] requestedProperties = new string[] {
            "System.Devices.Aep.DeviceAddress",
            "System.Devices.Aep.IsConnected",
            "System.Devices.Aep.Bluetooth.Le.IsConnectable" };
        /// <summary>
        /// Static, so every instance shares one cache. Access happens under the type lock, both in
        /// the Synchronized method and in the Removed handler.
        /// </summary>
        private static Dictionary<string, Interface.IBleService> bleServiceInstancesDic = new Dictionary<string, Interface.IBleService>();

        private string ScanDeviceName { get; set; }
        private string[] mdProductArr;
        private bool isPaired = true;

        public event Interface.BleServiceEventHandler Added;

        public void StartScan(string deviceName,bool isPaired)
        {
           
            ScanDeviceName = deviceName;
            if (!String.IsNullOrEmpty(ScanDeviceName))
            {
                // For example, "K710|M211" splits into "K710" and "M211". With an empty filter the
                // old array is kept but not read, because IsMDProduct checks ScanDeviceName first.
                mdProductArr = ScanDeviceName.Split('|');
            }

            // A timer from an earlier StartScan schedules no more scans.
            scanBleDeviceTimer?.Stop();
            scanBleDeviceTimer = new System.Timers.Timer(ScanInterval);
            // One-shot, so it fires once for each rearm by the Stopped handler rather than every
            // 20 seconds.
            scanBleDeviceTimer.AutoReset = false;
            scanBleDeviceTimer.Elapsed += ScanBleTimerHandler;

            // Stored so the timer callback scans with the same pairing flag.
            this.isPaired = isPaired;

            StartBleDeviceScan(isPaired);
        }


        /// <summary>
        /// Runs on a thread-pool thread, because the timer has no SynchronizingObject.
        /// </summary>
        private void ScanBleTimerHandler(Object sender, System.Timers.ElapsedEventArgs e)
        {
            StartBleDeviceScan(isPaired);
        }

        public void StopScan()
        {
            if (scanBleDeviceTimer != null)
            {
                scanBleDeviceTimer.Stop();
            }
            // No rescan is scheduled once stopped; the next StartScan makes a new timer.
            scanBleDeviceTimer = null;
            // Clearing the timer before this call matters: the Stopped handler then finds no timer
            // and does not schedule another scan.
            StopBleDeviceScan();
        }


        private void StartBleDeviceScan( bool isPaired)
        {


            // The watcher and its handlers are created once; later calls only restart the same
            // watcher, so each callback is wired a single time.
            if (mDeviceWatcher == null)
            {
                // The selector limits results to LE devices whose pairing state equals isPaired.
                mDeviceWatcher = DeviceInformation.CreateWatcher(BluetoothLEDevice.GetDeviceSelectorFromPairingState(isPaired), requestedProperties, DeviceInformationKind.AssociationEndpoint);
                mDeviceWatcher.Added += DeviceWatcher_Added;
                mDeviceWatcher.Updated += DeviceWatcher_Updated;
                mDeviceWatcher.Removed += DeviceWatcher_Removed;
                mDeviceWatcher.EnumerationCompleted += DeviceWatcher_EnumerationCompleted;
                mDeviceWatcher.Stopped += DeviceWatcher_Stopped;
            }

            mDeviceWatcher.Start();
        }

        private void StopBleDeviceScan()
        {
            if (mDeviceWatcher != null)
            {
                mDeviceWatcher.Stop();
            }
        }

        private void DeviceWatcher_Added(DeviceWatcher sender, DeviceInformation device)
        {
            Console.WriteLine($"Added {device.Id}{device.Name}");
            Logging.d(TAG, $"Added {device.Id}{device.Name}");



            // Ignores callbacks from any watcher but the current one, and builds nothing when
            // there is no subscriber or the name fails the filter.
            if (sender == mDeviceWatcher && Added != null && IsMDProduct(device.Name))
            {
               // A device id already in the cache returns the same service object again.
               RalneTor.Bluetooth.Interface.IBleService bleDevice= GetBleServiceInstance(device);
                if (bleDevice != null)
                {
                    // The delay runs in a separate task so the watcher callback returns at once.
                    new Task(() =>
                    {

                        if (device.Name == "lorriRo KD101"
                        || device.Name == "K710"
                        )
                        {
                            //ble 4代配对后会断开，状态改变后才会连接，为了延长扫描时间
                            Thread.Sleep(10000);

                        }
                        else
                        {
                            //ble app 中配对时会连接，为了稍不延长扫描时间
                            Thread.Sleep(3000);
                        }




                        // Raised on a pool thread, so handlers must not assume the caller's
                        // thread; skipped if no one listens any more.
                        Added?.Invoke(this, bleDevice);
                    }).Start();
                }

            }
        }

        private bool IsMDProduct(string deviceName)
        {
            // A null or empty device name, or an empty filter, rejects every device.
            if (!String.IsNullOrEmpty(deviceName) && !String.IsNullOrEmpty(ScanDeviceName))
            {
                
                    foreach (string str in mdProductArr)
                    {
                        // A name matches when it equals an entry exactly or starts with the entry
                        // followed by "(". With entry "K710", the names "K710" and "K710(A1)"
                        // pass, but "K7100" and "k710" do not.
                        if (deviceName.Equals(str) || deviceName.StartsWith(str + "("))
                        {
                            return true;
                        }

                    }
                
            }
            return false;
        }

        /// <summary>
        /// On a static method, Synchronized locks the BleScanService type object, which is the same
        /// lock the Removed handler takes. That makes this check-then-add atomic with removals.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static Interface.IBleService GetBleServiceInstance(DeviceInformation device)
        {
            if (device != null && !String.IsNullOrEmpty(device.Id))
            {
                if (!bleServiceInstancesDic.ContainsKey(device.Id))
                {
                    BleDeviceInfo bleDeviceInfo = new BleDeviceInfo
                    {
                        Id = device.Id,
                        Name = device.Name,
                        IsPaired = device.Pairing.IsPaired
                    };
                    var propertyMap = device.Properties;
                    if (propertyMap != null)
                    {
                        // A null property value casts to a null bool?, which compares unequal to
                        // true, so IsConnected becomes false.
                        bleDeviceInfo.IsConnected = (bool?)propertyMap["System.Devices.Aep.IsConnected"] == true;
                        bleDeviceInfo.MacAddress = (String)propertyMap["System.Devices.Aep.DeviceAddress"];

                    }

                    // A null result is returned but not cached, so the next sighting of the device
                    // tries again.
                    Interface.IBleService bleService = BleService.GetBleConnectService(bleDeviceInfo);
                    if (bleService != null)
                    {
                        bleServiceInstancesDic.Add(device.Id, bleService);
                    }


                    return bleService;

                }
                else
                {
                    return bleServiceInstancesDic[device.Id];

                }
            }
            // A null device or empty id gives null, which DeviceWatcher_Added skips.
            return null;


        }

        /// <summary>
        /// Updates are ignored, so cached BleDeviceInfo fields keep the values they had when the
        /// device was first seen.
        /// </summary>
        private void DeviceWatcher_Updated(DeviceWatcher sender, DeviceInformationUpdate deviceInfoUpdate)
        {
        }

        private void DeviceWatcher_Removed(DeviceWatcher sender, DeviceInformationUpdate deviceInfoUpdate)
        {
            Logging.i(TAG, $"ble device {deviceInfoUpdate.Id} removed.  ");
            Console.WriteLine("Removed {0}", deviceInfoUpdate.Id);
            // Removal of an untracked id is ignored; a tracked one is told to remove before being
            // dropped, so a later Added builds a fresh service. Holds the lock that
            // GetBleServiceInstance takes.
            lock (typeof(BleScanService))
            {
                if (bleServiceInstancesDic.ContainsKey(deviceInfoUpdate.Id))
                {
                    RalneTor.Bluetooth.Interface.IBleService bleService = bleServiceInstancesDic[deviceInfoUpdate.Id];
                    if (bleService != null)
                    {
                        bleService.Remove();
                    }
                    
                    bleServiceInstancesDic.Remove(deviceInfoUpdate.Id);
                }
            }

           
        }

       


        private void DeviceWatcher_Stopped(DeviceWatcher sender, object args)
        {
            // Only the console message depends on the sender; the rearm below runs for any
            // watcher.
            if (sender == mDeviceWatcher)
            {
                Console.WriteLine("Ble Scan Stop!");
            }

            // Restarting the timer here is what makes scanning periodic; after StopScan there is
            // no timer to rearm.
            if (scanBleDeviceTimer != null)
            {
                scanBleDeviceTimer.Start();
            }

        }

        /// <summary>
        /// Only logged; the watcher keeps running and reporting changes until it is stopped.
        /// </summary>
        private void DeviceWatcher_EnumerationCompleted(DeviceWatcher sender, object args)
        {
            Console.WriteLine("EnumerationCompleted!");
        }
    }
}
