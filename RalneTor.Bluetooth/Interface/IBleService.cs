using System.Threading.Tasks;

namespace RalneTor.Bluetooth.Interface
{
    /// <summary>
    /// 蓝牙服务 可连接蓝牙、断开蓝牙、发送蓝牙指令等操作
    /// </summary>
    public interface IBleService
    {
        /// <summary>
        /// 连接成功
        /// </summary>
        event BleServiceEventHandler Connected;
        /// <summary>
        /// 连接断开
        /// </summary>
        event BleServiceEventHandler Disconnected;
        /// <summary>
        /// 初始化成功
        /// </summary>
        event BleServiceEventHandler Inited;
        /// <summary>
        /// 数据接收
        /// </summary>
        event DataReceiveHandler DataReceived;
        /// <summary>
        /// 删除
        /// </summary>
        event BleServiceEventHandler Removed;
        /// <summary>
        /// Returns the info this service was created for; it also serves as the registry key.
        /// </summary>
        BleDeviceInfo GetBleDeviceInfo();

        /// <summary>
        /// Reflects only the last status seen after init, not a live query.
        /// </summary>
        bool IsConnected();
        /// <summary>
        /// 音频数据发送
        /// </summary>
        /// <param name="data"></param>
        Task<bool> WriteData(byte[] data);
        /// <summary>
        /// 连接蓝牙
        /// </summary>
        void Init();
        /// <summary>
        /// Releases GATT services and clears all event handlers.
        /// </summary>
        int Dispose();
        /// <summary>
        /// 删除蓝牙实例
        /// </summary>
        void Remove();
    }
}
