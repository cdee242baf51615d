namespace RalneTor.Bluetooth.Adapter
{
    /// <summary>
    /// 蓝牙监听
    /// </summary>
    public interface IRalneTorBleListener
    {
        /// <summary>
        /// 接收到设备
        /// </summary>
        /// <param name="deviceId"></param>
        void OnDeviceFind(string deviceId);

        /// <summary>
        /// 设备连接
        /// </summary>
        /// <param name="deviceId"></param>
        void OnConnect(string deviceId);

        /// <summary>
        /// 设备断开
        /// </summary>
        /// <param name="deviceId"></param>
        void OnDisconnect(string deviceId);

        /// <summary>
        /// 接收到设备发来的数据
        /// </summary>
        void OnDataReceive(string deviceId, byte[] data);

        /// <summary>
        /// 设备被移除
        /// </summary>
        void OnRemove(string deviceId);
    }
}
