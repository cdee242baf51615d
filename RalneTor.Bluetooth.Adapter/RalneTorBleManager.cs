/*
 * Keeps one static registry of BLE device services and relays their notices to a single listener
 * and to static events. StartScan creates the scan service once and runs the scan on a task. Each
 * device the scan reports goes to OnAdd, which picks a UUID set from the device name and calls
 * Init on the service. Only a service whose Init reports true is cached by Id in the dictionary
 * and subscribed to connect, disconnect, data and remove notices. Each notice then starts two
 * tasks: one calls the listener set by Init, the other raises the matching static event. The
 * dictionary is guarded by the lock that MethodImplOptions.Synchronized takes on the type.
 */
using RalneTor.Bluetooth.Impl;
using RalneTor.Bluetooth.Interface;
using RalneTor.Common.Log;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace RalneTor.Bluetooth.Adapter
{
    /// <summary>
    /// Ble设备管理类
    /// </summary>
    public class RalneTorBleManager
    {
        /// <summary>
        /// 日志TAG
        /// </summary>
        private static readonly string TAG = "RalneTorBleManager";
        /// <summary>
        /// Ble设备实例
        /// Every method that reads or changes it is synchronized, as device callbacks come on
        /// background threads.
        /// </summary>
        private static Dictionary<string, IBleService> bleDeviceInstances = new Dictionary<string, IBleService>();

        /// <summary>
        /// 扫描Ble设备服务
        /// </summary>
        private static IBleScanService bleScanService;

        /// <summary>
        /// 蓝牙监听
        /// </summary>
        private static IRalneTorBleListener bleListener;

        /// <summary>
        /// 蓝牙服务事件函数
        /// </summary>
        /// <param name="deviceId"></param>
        public delegate void BleServiceEventHandler(string deviceId);

        /// <summary>
        /// 蓝牙事件---扫描到设备
        /// </summary>
        public static event BleServiceEventHandler DeviceFound;

        /// <summary>
        /// 蓝牙事件---设备已连接
        /// </summary>
        public static event BleServiceEventHandler Connected;

        /// <summary>
        /// 蓝牙事件---设备已断开
        /// </summary>
        public static event BleServiceEventHandler Disconnected;

        /// <summary>
        /// 数据接收监听
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="data"></param>
        public delegate void DataReceiveHandler(string deviceId, byte[] data);

        /// <summary>
        /// 蓝牙事件---接收到数据
        /// </summary>
        public static event DataReceiveHandler DataReceived;

        /// <summary>
        /// 蓝牙事件---设备已移除
        /// </summary>
        public static event BleServiceEventHandler Removed;

        /// <summary>
        /// 初始化
        /// </summary>
        public static void Init(IRalneTorBleListener bleListener)
        {
            // A later call replaces the listener. Until one is set, every listener call below is
            // skipped by the null-conditional operator, while the static events still fire.
            RalneTorBleManager.bleListener = bleListener;
        }

        /// <summary>
        /// 开始扫描
        /// </summary>
        /// <param name="productName">产品型号名称</param>
        public static void StartScan(string productName)
        {
            // The first call creates the scan service and hooks OnAdd. Removing the handler before
            // adding it keeps it from being attached twice. Later calls reuse the service and stop
            // the current scan before starting again with the new product name.
            if (bleScanService == null)
            {
                bleScanService = new BleScanService();
                bleScanService.Added -= OnAdd;
                bleScanService.Added += OnAdd;
            }
            else
            {
                StopScan();
            }
            // The scan runs on a new task, so StartScan returns without waiting for devices to be
            // found.
            StartScanBleDeviceService(productName);
        }

        /// <summary>
        /// 停止扫描
        /// </summary>
        public static void StopScan()
        {
            // Does nothing before the first StartScan, because the scan service is only created
            // there.
            if (bleScanService != null)
                bleScanService.StopScan();
        }

        /// <summary>
        /// 发送数据到ble设备
        /// </summary>
        /// <param name="deviceId">设备ID</param>
        /// <param name="data">二进制数据</param>
        /// <returns>1 --- 发送成功，0 --- 设备未连接，-1 --- 设备不存在</returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static int Write(string deviceId, byte[] data)
        {
            // The lookup and the write both run under the type-wide lock, so OnRemove or UnInit
            // cannot take the entry out between the two steps.
            if (bleDeviceInstances.ContainsKey(deviceId))
            {
                IBleService bleService = bleDeviceInstances[deviceId];
                if (bleService.IsConnected())
                {
                    // A return of 1 only means WriteData was called on a service that reported
                    // itself connected.
                    bleService.WriteData(data);
                    return 1;
                }
                else
                {
                    return 0;
                }
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// 获取BLE设备列表信息
        /// </summary>
        /// <returns>BLE设备信息列表json</returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static string[] GetDevices()
        {
            // With no cached devices this returns null rather than an empty array, so callers must
            // handle null.
            if (bleDeviceInstances != null && bleDeviceInstances.Count > 0)
            {
                // Each key comes from the dictionary, so the nested GetBleDeviceInfo lookup
                // succeeds. That call takes the same lock again, which Monitor allows on the same
                // thread. For example, two cached devices give a two-element array in dictionary
                // enumeration order.
                string[] devices = new string[bleDeviceInstances.Count];
                int i = 0;
                foreach (string deviceId in bleDeviceInstances.Keys)
                {
                    devices[i++] = GetBleDeviceInfo(deviceId);
                }
                return devices;
            }
            return null;
        }

        /// <summary>
        /// 获取BLE设备信息
        /// </summary>
        /// <param name="deviceId">设备ID</param>
        /// <returns>BLE设备信息json</returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static string GetBleDeviceInfo(string deviceId)
        {
            if (bleDeviceInstances.ContainsKey(deviceId))
            {
                BleDeviceInfo bleDeviceInfo = bleDeviceInstances[deviceId].GetBleDeviceInfo();
                // The JSON is built by string concatenation. isConnected carries the quoted text
                // "True" or "False" from bool.ToString, not a JSON boolean.
                return "{\"id\":\"" + bleDeviceInfo.Id + "\",\"name\":\"" + bleDeviceInfo.Name + "\",\"macAddress\":\"" + bleDeviceInfo.MacAddress + "\",\"isConnected\":\"" + bleDeviceInstances[deviceId].IsConnected().ToString() + "\"}";
            }
            return null;
        }

        /// <summary>
        /// 释放BLE资源
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void UnInit()
        {
            if (bleDeviceInstances != null && bleDeviceInstances.Count > 0)
            {
                foreach (IBleService bleService in bleDeviceInstances.Values)
                {
                    // Handlers are detached first, so anything a service raises while or after it
                    // is disposed is no longer forwarded.
                    bleService.DataReceived -= OnReceive;
                    bleService.Disconnected -= OnDisconnect;
                    bleService.Connected -= OnConnect;
                    bleService.Removed -= OnRemove;
                    // Each Dispose runs on its own task, so UnInit does not wait for it, and
                    // several disposals may overlap. The C# foreach variable is fresh on each
                    // pass, so each task disposes its own service.
                    Task deviceTask = new Task(() => 
                    {
                        bleService.Dispose();
                    });
                    deviceTask.Start();
                }
                // The scan service and the listener are kept, so StartScan can be called again
                // after UnInit without calling Init.
                bleDeviceInstances.Clear();
            }
        }

        /// <summary>
        /// 开始扫描BLE设备服务
        /// </summary>
        /// <param name="productName">产品型号名称</param>
        private static void StartScanBleDeviceService(string productName)
        {
            Task scanTask = new Task(() =>
            {
                bleScanService.StartScan(productName, true);
            });
            scanTask.Start();
        }

        /// <summary>
        /// 添加蓝牙设备，识别的时候实例化UUID服务
        /// </summary>
        /// <param name="sender">事件发起者</param>
        /// <param name="device">蓝牙设备</param>
        private static void OnAdd(object sender, object device)
        {
            // A direct cast lets null through to the check below. An object that does not
            // implement IBleService throws InvalidCastException.
            IBleService bleService = (IBleService)device;
            if (bleService != null)
            {
                // The UUID set is picked by the device name and stored on the device info before
                // Init is called.
                bleService.GetBleDeviceInfo().BleUuid = BleUuidFactory.GetBleUuidInstance(bleService.GetBleDeviceInfo().Name);
                // OnInit is hooked before Init, so a result raised during Init is not missed.
                // Removing it first prevents a double subscription if the same service is added
                // again.
                bleService.Inited -= OnInit;
                bleService.Inited += OnInit;
                bleService.Init();
            }
        }

        /// <summary>
        /// 初始化完成后缓存服务实例并触发设备添加成功事件
        /// </summary>
        /// <param name="sender">事件发起者</param>
        /// <param name="value">蓝牙设备初始化结果</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static void OnInit(object sender, object value)
        {
            // value must be a boxed bool, or the cast below throws. A false result is only logged,
            // and the service is not cached here.
            Console.WriteLine("{0} | OnInit. value={1}", TAG, value);
            // 缓存Ble设备实例并触发扫描到设备事件
            if ((bool)value)
            {
                IBleService bleService = (IBleService)sender;
                // A device found again with a new instance replaces the one cached first, which is
                // released, so writes, notices and UnInit all go through the newer one.
                if (!bleDeviceInstances.ContainsKey(bleService.GetBleDeviceInfo().Id))
                {
                    bleDeviceInstances.Add(bleService.GetBleDeviceInfo().Id, bleService);
                }
                else if (bleDeviceInstances[bleService.GetBleDeviceInfo().Id] != bleService)
                {
                    bleDeviceInstances[bleService.GetBleDeviceInfo().Id].Dispose();
                    bleDeviceInstances[bleService.GetBleDeviceInfo().Id] = bleService;
                }
                // Unsubscribing before subscribing attaches each handler exactly once, even if
                // OnInit runs again for the same instance.
                bleService.DataReceived -= OnReceive;
                bleService.Disconnected -= OnDisconnect;
                bleService.Connected -= OnConnect;
                bleService.Removed -= OnRemove;
                bleService.DataReceived += OnReceive;
                bleService.Disconnected += OnDisconnect;
                bleService.Connected += OnConnect;
                bleService.Removed += OnRemove;
                // Both notices run on separate tasks outside the lock, so their order is not
                // fixed. A handler that calls Write or GetDevices simply waits until OnInit
                // returns.
                Task bleTask = new Task(() =>
                {
                    bleListener?.OnDeviceFind(bleService.GetBleDeviceInfo().Id);
                });
                bleTask.Start();
                Task eventTask = new Task(() =>
                {
                    DeviceFound?.Invoke(bleService.GetBleDeviceInfo().Id);
                });
                eventTask.Start();
            }
        }

        /// <summary>
        /// 设备已连接，触发设备已连接事件
        /// </summary>
        /// <param name="sender">事件发起者</param>
        /// <param name="value">BLE设备ID</param>
        private static void OnConnect(object sender, object value)
        {
            // This handler is not synchronized and does not check the dictionary. It forwards the
            // notice for any service that is still subscribed.
            if (sender != null)
            {
                IBleService bleService = (IBleService)sender;
                Console.WriteLine("{0} | device {1} connect. ", TAG, bleService.GetBleDeviceInfo().Id);
                Logging.i(TAG, string.Format("device {0} connect. ", bleService.GetBleDeviceInfo().Id));
                Task bleTask = new Task(() =>
                {
                    bleListener?.OnConnect(bleService.GetBleDeviceInfo().Id);
                });
                bleTask.Start();
                Task eventTask = new Task(() =>
                {
                    Connected?.Invoke(bleService.GetBleDeviceInfo().Id);
                });
                eventTask.Start();
            }
        }

        /// <summary>
        /// 设备已断开连接，触发设备已断开事件
        /// </summary>
        /// <param name="sender">事件发起者</param>
        /// <param name="value">BLE设备ID</param>
        private static void OnDisconnect(object sender, object value)
        {
            if (sender != null)
            {
                IBleService bleService = (IBleService)sender;
                Console.WriteLine("{0} | device {1} disconnect. ", TAG, bleService.GetBleDeviceInfo().Id);
                Logging.i(TAG, string.Format("device {0} disconnect. ", bleService.GetBleDeviceInfo().Id));
                Task bleTask = new Task(() =>
                {
                    bleListener?.OnDisconnect(bleService.GetBleDeviceInfo().Id);
                });
                bleTask.Start();
                Task eventTask = new Task(() =>
                {
                    Disconnected?.Invoke(bleService.GetBleDeviceInfo().Id);
                });
                eventTask.Start();
            }
        }

        /// <summary>
        /// Forwards incoming data with the device Id. The same array instance goes to both the
        /// listener and the event, so a change made by one handler is seen by the other.
        /// </summary>
        private static void OnReceive(object sender, byte[] data)
        {
            if (sender != null)
            {
                IBleService bleService = (IBleService)sender;
                // Each packet starts its own pair of tasks, so packets that arrive close together
                // can reach handlers in a different order.
                Task bleTask = new Task(() =>
                {
                    bleListener?.OnDataReceive(bleService.GetBleDeviceInfo().Id, data);
                });
                bleTask.Start();
                Task eventTask = new Task(() =>
                {
                    DataReceived?.Invoke(bleService.GetBleDeviceInfo().Id, data);
                });
                eventTask.Start();
            }
        }

        /// <summary>
        /// 设备已删除，触发设备已删除事件
        /// </summary>
        /// <param name="sender">事件发起者</param>
        /// <param name="value">BLE设备ID</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static void OnRemove(object sender, object value)
        {
            if (sender != null)
            {
                IBleService bleService = (IBleService)sender;
                Console.WriteLine("{0} | device {1} remove. ", TAG, bleService.GetBleDeviceInfo().Id);
                Logging.i(TAG, string.Format("device {0} remove. ", bleService.GetBleDeviceInfo().Id));
                // Removal is by Id under the lock, so Write and GetDevices stop seeing the device
                // at once.
                bleDeviceInstances.Remove(bleService.GetBleDeviceInfo().Id);
                // Released, so it sends no more notices once the device comes back as a new
                // instance.
                bleService.Dispose();
                // As in the other handlers, the listener call and the event run on separate tasks
                // with no fixed order.
                Task bleTask = new Task(() =>
                {
                    bleListener?.OnRemove(bleService.GetBleDeviceInfo().Id);
                });
                bleTask.Start();
                Task eventTask = new Task(() =>
                {
                    Removed?.Invoke(bleService.GetBleDeviceInfo().Id);
                });
                eventTask.Start();
            }
        }
    }
}
