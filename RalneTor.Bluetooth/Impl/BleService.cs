/*
 * Manages one Bluetooth LE device through the Windows GATT API. A static registry hands out one
 * instance per device info. Init opens the device, finds the send (Tx) and receive (Rx)
 * characteristics and subscribes to notifications. WriteData then sends bytes through Tx, and
 * incoming notifications surface as DataReceived. Status changes from the device object drive the
 * state: before setup succeeds each change restarts Init, afterwards a disconnect is reported at
 * once and a connect only once a 5 s timer finds the state still Connected. A failed GATT setup
 * unregisters the instance from the registry.
 */
using RalneTor.Bluetooth;
using RalneTor.Bluetooth.Interface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace RalneTor.Bluetooth.Impl
{
    public class BleService : IBleService
    {
        private readonly static string TAG = "BleService";
        /// <summary>
        /// HRESULT compared with Exception.HResult in SetRequestNotify; unchecked keeps the 32-bit
        /// pattern, which as a positive literal would not fit in an int.
        /// </summary>
        private readonly int E_DEVICE_NOT_AVAILABLE = unchecked((int)0x800710DF);

        /// <summary>
        /// Keyed by BleDeviceInfo, so lookup relies on that type's equality; locked on itself, as
        /// callers come on different threads.
        /// </summary>
        private static Dictionary<BleDeviceInfo, BleService> bleServiceDic = new Dictionary<BleDeviceInfo, BleService>();

        /// <summary>
        /// Caches are keyed by UUID only and cleared only by Dispose, so after a reconnect the same
        /// GATT objects are handed out again.
        /// </summary>
        private Dictionary<Guid, GattDeviceService> gattDeviceServiceDic = new Dictionary<Guid, GattDeviceService>();
        private Dictionary<Guid, GattCharacteristic> gattCharacteristicDic = new Dictionary<Guid, GattCharacteristic>();

        /// <summary>
        /// Device handle from the latest Init, replaced on each Init and set to null by
        /// ReleaseBleDevice; while it is null every GATT service lookup returns null.
        /// </summary>
        private BluetoothLEDevice mBleDevice = null;

        /// <summary>
        /// 设备连接时间监听
        /// </summary>
        private System.Timers.Timer connectListener;
        /// <summary>
        /// 最近一次连接时间点
        /// </summary>
        private DateTime lastConnectTime;
        /// <summary>
        /// Delay in milliseconds before a connect is reported; it is read only in the constructor,
        /// so changing it later does not affect the timer.
        /// </summary>
        private int connectInterval = 5000;

        /// <summary>
        /// Raised from the timer callback 5 s after a connect status, and only if the recorded
        /// state is still Connected then.
        /// </summary>
        public event BleServiceEventHandler Connected;
        /// <summary>
        /// Raised on a Disconnected status after setup, and when enabling notifications finds the
        /// device unavailable.
        /// </summary>
        public event BleServiceEventHandler Disconnected;
        /// <summary>
        /// Raised with a fresh copy of each notification's bytes from the Rx characteristic.
        /// </summary>
        public event DataReceiveHandler DataReceived;
        /// <summary>
        /// Raised by Remove with this instance as both sender and value.
        /// </summary>
        public event BleServiceEventHandler Removed;

        /// <summary>
        /// Raised by each Init that completes GATT setup while the device reports Connected.
        /// </summary>
        public event BleServiceEventHandler Inited;

        /// <summary>
        /// 获取BLE 初始化状态
        /// </summary>
        private InitState BleInitState { get; set; }
        /// <summary>
        /// 获取蓝牙发送通道 GattCharacteristic
        /// </summary>
        private GattCharacteristic TxGattCharacteristic { get; set; }
        /// <summary>
        /// 获取蓝牙接收通道对象 GattCharacteristic
        /// </summary>
        private GattCharacteristic RxGattCharacteristic { get; set; }
        /// <summary>
        /// 获取蓝牙发送接收参数UUID集合
        /// </summary>
        private BleDeviceInfo BleDeviceInfo { get; set; }
        /// <summary>
        /// Returns the device info given at construction, which is also this instance's registry
        /// key.
        /// </summary>
        public BleDeviceInfo GetBleDeviceInfo()
        {
            return this.BleDeviceInfo;
        }
        /// <summary>
        /// 获取蓝牙连接状态
        /// </summary>
        private BleConnectState BleConnectState { get; set; }
        /// <summary>
        /// Only sets up state and the timer; no device access happens until Init is called.
        /// </summary>
        public BleService(BleDeviceInfo bleDeviceInfo)
        {
            this.BleDeviceInfo = bleDeviceInfo;
            BleInitState = InitState.Uninit;
            // AutoReset false makes the timer one-shot, so Elapsed fires once per Start and the
            // status handler restarts it on each connect.
            connectListener = new System.Timers.Timer(connectInterval)
            {
                AutoReset = false
            };
            // Example: connect at 0 s, disconnect at 3 s: Stop cancels the timer and no Connected
            // is raised; connect again at 4 s and Elapsed fires at 9 s, raising Connected if the
            // state is Connected then.
            connectListener.Elapsed += (sender, e) =>
            {
                // 经实际观察，此时可能仍处于断开状态
                if (BleConnectState == BleConnectState.Connected)
                {
                    Connected?.Invoke(this, true);
                }
            };
        }

        /// <summary>
        /// Returns the registered instance for an equal device info, or creates and registers one;
        /// a null info or empty Id gives null. The lock makes lookup and add one step, so two
        /// threads asking for one device get the same instance. A new instance is not initialised:
        /// callers still call Init.
        /// </summary>
        public static BleService GetBleConnectService(BleDeviceInfo bleDeviceInfo)
        {
            if (bleDeviceInfo == null || string.IsNullOrEmpty(bleDeviceInfo.Id))
            {
                return null;
            }
            lock (bleServiceDic)
            {
                if (bleServiceDic.ContainsKey(bleDeviceInfo))
                {
                    return bleServiceDic[bleDeviceInfo];
                }
                var ret = new BleService(bleDeviceInfo);
                bleServiceDic.Add(bleDeviceInfo, ret);
                return ret;
            }
        }

        /// <summary>
        /// async void, so callers cannot await it and see the outcome only through Inited or the
        /// state; it can run several times at once, since status changes and notify failures also
        /// call it.
        /// </summary>
        public async void Init()
        {
            System.Console.WriteLine($"{DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff")} | create BleService . deviceId={this.BleDeviceInfo.Id}");
            RalneTor.Common.Log.Logging.i(TAG, $"create BleService . deviceId={this.BleDeviceInfo.Id}");
            // A null result leaves the state Initing with no status handler attached, so only
            // another Init call retries.
            BluetoothLEDevice bleDevice = await BluetoothLEDevice.FromIdAsync(this.BleDeviceInfo.Id);
            // The device object of an earlier Init is released, so only the newest one reports.
            ReleaseBleDevice();
            this.mBleDevice = bleDevice;
            if (mBleDevice != null)
            {
                // 获取蓝牙设备的连接状态 *可以得到ConnectionStatusChanged事件*
                mBleDevice.ConnectionStatusChanged -= OnBleConnectStatusChange;
                mBleDevice.ConnectionStatusChanged += OnBleConnectStatusChange;
                // Records the status at this moment; later changes arrive through
                // OnBleConnectStatusChange.
                this.BleConnectState = mBleDevice.ConnectionStatus == BluetoothConnectionStatus.Connected ? BleConnectState.Connected : BleConnectState.Disconnected;
                // 获取蓝牙 GattService 和 GattCharacteristic
                if (await PrepareGattService()
                    && BleConnectState.Connected == BleConnectState
                    && this.mBleDevice.ConnectionStatus == BluetoothConnectionStatus.Connected)
                {
                    // Success needs GATT setup plus Connected both as recorded and as read again
                    // after the awaits, since the device can drop during setup.
                    BleInitState = InitState.Inited;
                    Inited?.Invoke(this, true);
                }
                else
                {
                    // Any state other than Inited makes the next status change from the device
                    // call Init again.
                    BleInitState = InitState.Initing;
                }
            }
            else
            {
                BleInitState = InitState.Initing;
            }
        }

        /// <summary>
        /// 设备连接状态变化
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="obj"></param>
        private void OnBleConnectStatusChange(BluetoothLEDevice sender, object obj)
        {
            var state = sender.ConnectionStatus;//Connected Disconnected
            Console.WriteLine($"{DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff")} | device {this.BleDeviceInfo.Id} ble connect status change {state} | InitState={BleInitState}");
            Common.Log.Logging.i(TAG, $"device {this.BleDeviceInfo.Id} ble connect status change {state} | InitState={BleInitState}");

            if (sender == null) { return; }

            // 状态上报快于初始化过程时，等待初始化完成
            if (BleInitState != BleService.InitState.Inited)
            {
                // Until setup succeeds, every status change restarts Init instead of being
                // reported; Init releases the device object that raised this event and opens a
                // fresh one.
                this.Init();
                return;
            }

            if (state == BluetoothConnectionStatus.Connected)
            {
                this.BleConnectState = BleConnectState.Connected;
                lastConnectTime = DateTime.Now;
                // 防止在初始化完成之前， 断开导致的查询失败
                connectListener.Stop();
                // Stop then Start restarts the countdown, so Connected comes 5 s after the latest
                // connect, if the state is Connected at that moment.
                connectListener.Start();
            }
            // 断开连接
            else if (state == BluetoothConnectionStatus.Disconnected)
            {
                this.BleConnectState = BleConnectState.Disconnected;
                // Stopping the timer cancels a pending Connected, so a connection shorter than the
                // interval produces only Disconnected.
                connectListener.Stop();
                Disconnected?.Invoke(this, true);
            }
        }

        /// <summary>
        /// 设置 蓝牙GattService 参数 及 发送接收参数对象
        /// </summary>
        private async Task<bool> PrepareGattService()
        {
            // Starts true, so an empty Tx and Rx service UUID counts as success; an exception
            // fails it.
            var ret = true;
            try
            {
                // TxGuid (手机端 -> 设备端)
                if (BleDeviceInfo.BleUuid.TxGattServiceUuid != Guid.Empty)
                {
                    Console.WriteLine($"{TAG} | device {this.BleDeviceInfo.Id} | GetTXGattService {this.BleDeviceInfo.BleUuid.TxGattServiceUuid}");
                    var svc = await GetGattService(this.BleDeviceInfo.BleUuid.TxGattServiceUuid);
                    if (svc != null)
                    {
                        // If the Tx characteristic is not found, TxGattCharacteristic becomes null
                        // while ret stays true, and WriteData later returns false.
                        this.TxGattCharacteristic = await PrepareCharacteristic(svc, BleDeviceInfo.BleUuid.TxCharacteristicsUuid);
                    }
                    else
                    {
                        // A Tx service that cannot be found fails the setup.
                        ret = false;
                    }
                }

                // RxGuid (设备端 -> 手机端)
                if (BleDeviceInfo.BleUuid.RxGattServiceUuid != Guid.Empty)
                {
                    Console.WriteLine($"{TAG} | device {this.BleDeviceInfo.Id} | GetRXGattService {this.BleDeviceInfo.BleUuid.RxGattServiceUuid}");
                    var svc = await GetGattService(this.BleDeviceInfo.BleUuid.RxGattServiceUuid);
                    // A null Rx service passes through: GetCharacteristic returns null and
                    // SetRequestNotify then returns false. The notify result then replaces ret, so
                    // when both UUIDs are set it decides the outcome.
                    this.RxGattCharacteristic = await PrepareCharacteristic(svc, BleDeviceInfo.BleUuid.RxCharacteristicsUuid);
                    // 注册数据接收回调
                    ret = await SetRequestNotify(this.RxGattCharacteristic);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"{TAG} device {this.BleDeviceInfo.Id} PrepareGattService error. exception={e.Message}");
                Common.Log.Logging.e(TAG, $"device {this.BleDeviceInfo.Id} PrepareGattService error. exception={e.Message}");
                ret = false;
            }

            if (ret)
            {
                Console.WriteLine($"{TAG} device {this.BleDeviceInfo.Id} PrepareGattService success. ");
                Common.Log.Logging.i(TAG, $"device {this.BleDeviceInfo.Id} PrepareGattService success. ");
            }
            else
            {
                Console.WriteLine($"{TAG} device {this.BleDeviceInfo.Id} PrepareGattService fail. ");
                Common.Log.Logging.e(TAG, $"device {this.BleDeviceInfo.Id} PrepareGattService fail. ");
                // On failure the instance leaves the registry, so the next GetBleConnectService
                // for this device creates a new one, while this instance keeps its subscribers and
                // state.
                this.RemoveBleConnectServiceInstance(this.BleDeviceInfo);
            }

            return ret;
        }

        /// <summary>
        /// Removes the registry entry under the registry lock; a missing key is ignored.
        /// </summary>
        private void RemoveBleConnectServiceInstance(BleDeviceInfo bleDeviceInfo)
        {
            lock (bleServiceDic)
            {
                if (bleServiceDic.ContainsKey(bleDeviceInfo))
                {
                    bleServiceDic.Remove(bleDeviceInfo);
                }
            }
        }
        /// <summary>
        /// 初始化GATT服务和GATT通道
        /// </summary>
        /// <param name="service"></param>
        /// <param name="uuid"></param>
        /// <returns></returns>
        private async Task<GattCharacteristic> PrepareCharacteristic(GattDeviceService service, Guid uuid)
        {
            if (!gattCharacteristicDic.ContainsKey(uuid))
            {
                return await GetCharacteristic(service, uuid);
            }
            else
            {
                return gattCharacteristicDic[uuid];
            }
        }
        /// <summary>
        /// 根据uud获取GattDeviceService
        /// </summary>
        /// <param name="uuid"></param>
        /// <returns></returns>
        private async Task<GattDeviceService> GetGattService(Guid uuid)
        {
            // Without a device object no lookup is tried; callers treat null as not found.
            if (mBleDevice == null)
            {
                return null;
            }
            if (gattDeviceServiceDic != null && gattDeviceServiceDic.ContainsKey(uuid))
            {
                Common.Log.Logging.i(TAG, $"device {this.BleDeviceInfo.Id}  get  GattDeviceService from dictionary.");
                return gattDeviceServiceDic[uuid];
            }
            else
            {
                try
                {
                    // Uncached makes Windows ask the device itself instead of its stored GATT
                    // data.
                    var result = await this.mBleDevice.GetGattServicesForUuidAsync(uuid, BluetoothCacheMode.Uncached);
                    if (result != null && result.Status == GattCommunicationStatus.Success && result.Services != null
                        && result.Services.Count > 0)
                    {
                        // Only the first service with this UUID is used and cached.
                        var service = result.Services.First();
                        if (!this.gattDeviceServiceDic.ContainsKey(uuid))
                        {
                            this.gattDeviceServiceDic.Add(uuid, service);
                        }
                        return service;
                    }
                    Console.WriteLine($" {TAG} | device {this.BleDeviceInfo.Id} could not got  GattDeviceService. uuid={uuid}");
                    Common.Log.Logging.i(TAG, $"device {this.BleDeviceInfo.Id} could not got  GattDeviceService. uuid={uuid}");
                    return null;
                }
                catch (Exception e)
                {
                    Console.WriteLine($"GetGattServicesForUuidAsync error.  uuid={uuid} | exception={e.Message}");
                    Common.Log.Logging.e(TAG, $"  device {this.BleDeviceInfo.Id}  GetGattServicesForUuidAsync error.  uuid={uuid} | exception={e.Message}");
                    // Exceptions are logged and returned as null, so PrepareGattService fails
                    // through its null check.
                    return null;
                }

            }

        }

        /// <summary>
        /// 根据UID获取 GattCharacteristic
        /// </summary>
        /// <param name="service"></param>
        /// <param name="uuid"></param>
        /// <returns></returns>
        private async Task<GattCharacteristic> GetCharacteristic(GattDeviceService service, Guid uuid)
        {
            // A null service gives null without any attempt.
            if (service == null)
            {
                return null;
            }
            if (gattCharacteristicDic != null && gattCharacteristicDic.ContainsKey(uuid))
            {
                Common.Log.Logging.i(TAG, $"get  GattCharacteristic from dictionary. uuid={uuid}");
                return gattCharacteristicDic[uuid];
            }
            else
            {
                try
                {
                    GattCharacteristic ret = null;
                    int times = 0;
                    int interval = 1500;
                    // Up to five attempts. Before attempts two to five it sleeps interval + 500 *
                    // times with times 1 to 4: 2000, 2500, 3000 and 3500 ms, so a lookup that
                    // keeps failing sleeps 11 s in all.
                    while (times < 5 && null == ret)
                    {
                        if (times > 0)
                        {
                            Console.WriteLine($"{TAG} | device {this.BleDeviceInfo.Id} get characteristic fail .retry = {times} | uuid={uuid}");
                            Common.Log.Logging.e(TAG, $" device {this.BleDeviceInfo.Id} get characteristic fail .retry = {times} | uuid={uuid}");
                            System.Threading.Thread.Sleep(interval + 500 * times);
                        }
                        times++;
                        ret = await this.GetCharacteristicInner(service, uuid);
                    }
                    return ret;

                }
                catch (Exception e)
                {
                    Common.Log.Logging.e(TAG, $" device {service.DeviceId} get characteristic error . uuid={uuid} | exception={e.Message}");
                }
                return null;
            }
        }
        /// <summary>
        /// 根据uuid 获取 GattCharacteristic 内层方法 
        /// </summary>
        /// <param name="service"></param>
        /// <param name="uuid"></param>
        /// <returns></returns>
        private async Task<GattCharacteristic> GetCharacteristicInner(GattDeviceService service, Guid uuid)
        {
            try
            {
                // Uncached again asks the device itself; only the first match is returned.
                var result = await service.GetCharacteristicsForUuidAsync(uuid, BluetoothCacheMode.Uncached);
                if (result != null)
                {
                    if (result.Status == GattCommunicationStatus.Success && result.Characteristics != null
                        && result.Characteristics.Count > 0)
                    {
                        return result.Characteristics.First();
                    }
                    else
                    {
                        Console.WriteLine($"{TAG} | device {service.DeviceId} get characteristic fail .| status={result.Status} | uuid={uuid}");
                        Common.Log.Logging.e(TAG, $" device {service.DeviceId} get characteristic fail .| status={result.Status} | uuid={uuid}");
                    }
                }
                else
                {
                    Console.WriteLine($"{TAG} | device {service.DeviceId} get characteristic fail .| result is null | uuid={uuid}");
                    Common.Log.Logging.e(TAG, $" device {service.DeviceId} get characteristic fail .| result is null | uuid={uuid}");
                }
            }
            catch (Exception e)
            {
                Common.Log.Logging.e(TAG, $" device {service.DeviceId} get characteristic error . uuid={uuid} | exception={e.Message}");
            }
            // A failing status, a null result and an exception all come back as null, so the
            // caller's retry loop goes on.
            return null;
        }
        /// <summary>
        /// 开启GattCharacteristic回调
        /// </summary>
        private async Task<bool> SetRequestNotify(GattCharacteristic characteristic)
        {
            // A null characteristic skips everything and returns false, which fails
            // PrepareGattService.
            if (characteristic != null)
            {
                // Notify bit must be set; the exception is thrown out to PrepareGattService, whose
                // catch fails the setup.
                if (0 == (characteristic.CharacteristicProperties &
                    GattCharacteristicProperties.Notify))
                {
                    // The inner exceptions only carry codes in the chain; PrepareGattService logs
                    // the outer message.
                    const int GATT_REMOTE_NOT_SUPPORTED = unchecked((int)0x80650003);
                    throw new Exception("Characteristic doesn't support subscribe for notification",
                    new System.Exception("GATT_NOTIFICATIONS_NOT_SUPPORTED",
                    new Exception(GATT_REMOTE_NOT_SUPPORTED.ToString())));
                }

                // Handler is attached before the descriptor write so no early notification is
                // missed; it is removed first, so repeated calls leave one subscription.
                characteristic.ValueChanged -= CharacteristicValueChanged;
                characteristic.ValueChanged += CharacteristicValueChanged;

                int retryTimes = 0;
                const int MAX_RETRY = 5;
                // At most five descriptor writes. After each failing status it waits 500 + 300 *
                // retryTimes: 500, 800, 1100, 1400 and 1700 ms; an exception other than the
                // device-unavailable one retries at once.
                while (retryTimes < MAX_RETRY)
                {
                    try
                    {
                        // Writing Notify to the client configuration descriptor asks the device to
                        // send notifications, which then arrive through
                        // CharacteristicValueChanged.
                        var status = await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(
                        GattClientCharacteristicConfigurationDescriptorValue.Notify);
                        if (status == GattCommunicationStatus.Success)
                        {
                            Common.Log.Logging.i(TAG, $"device {this.BleDeviceInfo.Id} set notfiy success. retryTimes={retryTimes}");
                            Console.WriteLine($"{DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff")} | {TAG} | device {this.BleDeviceInfo.Id} set notfiy success. retryTimes={retryTimes}");
                            return true;
                        }
                        else
                        {
                            Common.Log.Logging.e(TAG, $"device {this.BleDeviceInfo.Id} set notfiy fail. reason={status} | retryTimes={retryTimes}");
                            Console.WriteLine($"{DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff")} |  {TAG} | device {this.BleDeviceInfo.Id} set notfiy fail. reason={status} | retryTimes={retryTimes}");
                            await Task.Delay(500 + 300 * retryTimes);
                            retryTimes++;
                        }
                    }
                    catch (Exception e)
                    {
                        Common.Log.Logging.e(TAG, $"device {this.BleDeviceInfo.Id} set data receive callback error.  exception={e.Message}");
                        Console.WriteLine($"{DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff")} | {TAG} | device {this.BleDeviceInfo.Id} set data receive callback error.  exception={e.Message}");
                        // An unavailable device ends the retries: the device object is released,
                        // Disconnected is raised and a fresh Init starts without being awaited.
                        // That Init can still be running when this returns false and
                        // PrepareGattService unregisters the instance; this path calls Init from
                        // inside an Init's own setup.
                        if (e.HResult == E_DEVICE_NOT_AVAILABLE)
                        {
                            ReleaseBleDevice();
                            mBleDevice = null;
                            Disconnected?.Invoke(this, true);
                            System.Threading.Thread.Sleep(100);
                            Init();
                            return false;
                        }
                        retryTimes++;
                    }
                }
            }
            // Reached for a null characteristic or after five failed attempts.
            return false;
        }

        /// <summary>
        /// 数据接收回调
        /// </summary>
        private void CharacteristicValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            if (args != null)
            {
                // The buffer is copied into a new array of its full length, so each DataReceived
                // handler gets an array of its own.
                var reader = DataReader.FromBuffer(args.CharacteristicValue);
                byte[] input = new byte[args.CharacteristicValue.Length];
                reader.ReadBytes(input);

                // Raised inside the notification callback, with this instance as sender.
                DataReceived?.Invoke(this, input);
            }
        }

        /// <summary>
        /// 发送数据
        /// </summary>
        public async Task<bool> WriteData(byte[] data)
        {
            // Without a Tx characteristic (setup not run or the characteristic not found) or with
            // null data, nothing is sent and false is returned.
            if (this.TxGattCharacteristic != null && data != null)
            {
                var retFlag = false;
                int retryTimes = 0;
                try
                {
                    // Up to six attempts, retryTimes 0 to 5. After a failing status it sleeps 100
                    // + 50 * retryTimes: 100, 150, 200, 250, 300 then 350 ms, 1350 ms in all
                    // before giving up.
                    while (!retFlag && retryTimes <= 5)
                    {
                        // A new writer on each attempt, since DetachBuffer hands its buffer out
                        // and leaves the writer empty.
                        var writer = new DataWriter();
                        writer.WriteBytes(data);
                        var status = await TxGattCharacteristic.WriteValueAsync(writer.DetachBuffer());
                        retFlag = status == GattCommunicationStatus.Success;
                        if (!retFlag)
                        {
                            Common.Log.Logging.e(TAG, $" device {this.BleDeviceInfo.Id} TransmitData fail .| status={status} | retryTimes={retryTimes} ");
                            System.Threading.Thread.Sleep(100 + retryTimes * 50);
                            retryTimes++;
                        }
                        else
                        {
                            Common.Log.Logging.d(TAG, $" device {this.BleDeviceInfo.Id} TransmitData success. ");
                            return retFlag;
                        }
                    }
                    if (!retFlag)
                    {
                        Common.Log.Logging.e(TAG, $" device {this.BleDeviceInfo.Id} TransmitData fail . ");
                        System.Console.WriteLine("characteristic write fail!");
                    }
                }
                catch (Exception ex)
                {
                    // An exception ends the attempts at once and the method returns false.
                    Console.WriteLine($"{TAG} | device {this.BleDeviceInfo.Id} TransmitData error . exceptoin={ex.Message} ");
                    Common.Log.Logging.e(TAG, $" device {this.BleDeviceInfo.Id} TransmitData error . exceptoin={ex.Message} ");
                }
            }
            return false;
        }

        public bool IsConnected()
        {
            // Reports the recorded state set by Init and status changes, without asking the
            // device; it can read Connected before the Connected event fires.
            return this.BleConnectState == BleConnectState.Connected;
        }

        /// <summary>
        /// Disposes and forgets the cached services, releases the device object, cancels a pending
        /// Connected and drops all event subscribers; always returns 1. The instance stays
        /// registered unless Remove is called, and a later Init sets it up again.
        /// </summary>
        public int Dispose()
        {
            try
            {
                // The Tx and Rx services are disposed by their UUIDs before the cache is cleared;
                // a throw stops the remaining disposal, but clearing and release still run.
                if (gattDeviceServiceDic.ContainsKey(this.BleDeviceInfo.BleUuid.TxGattServiceUuid))
                {
                    this.gattDeviceServiceDic[this.BleDeviceInfo.BleUuid.TxGattServiceUuid].Dispose();
                }
                if (gattDeviceServiceDic.ContainsKey(this.BleDeviceInfo.BleUuid.RxGattServiceUuid))
                {
                    this.gattDeviceServiceDic[this.BleDeviceInfo.BleUuid.RxGattServiceUuid].Dispose();
                }
            }
            catch (Exception e)
            {
                Common.Log.Logging.e(TAG, $"device {this.BleDeviceInfo.Id}  release error.  exception={e.Message}");
            }
            gattDeviceServiceDic.Clear();
            ReleaseBleDevice();
            connectListener.Stop();
            // Subtracting each event's delegate from itself leaves null, which clears its whole
            // invocation list in one step.
            this.Inited -= this.Inited;
            this.DataReceived -= this.DataReceived;
            this.Disconnected -= this.Disconnected;
            this.Connected -= this.Connected;
            this.Removed -= this.Removed;
            return 1;
        }

        /// <summary>
        /// Stops the device object's status reports, releases it and drops the handle.
        /// </summary>
        private void ReleaseBleDevice()
        {
            if (mBleDevice != null)
            {
                mBleDevice.ConnectionStatusChanged -= OnBleConnectStatusChange;
                mBleDevice.Dispose();
                mBleDevice = null;
            }
        }

        /// <summary>
        /// 删除蓝牙列表对应的值
        /// </summary>
        public void Remove()
        {
            // Unregisters first, so a Removed handler that calls GetBleConnectService gets a new
            // instance; Dispose is not called here.
            this.RemoveBleConnectServiceInstance(this.BleDeviceInfo);
            this.Removed?.Invoke(this, this);
            this.BleDeviceInfo.OnRemoved();
        }

        /// <summary>
        /// Uninit from construction until the first Init ends, Inited after a full setup and
        /// Initing after any Init that fails; only Inited lets status changes through as events.
        /// </summary>
        private enum InitState
        {
            Uninit = 0,
            Inited = 1,
            Initing = 2
        }
    }
}
