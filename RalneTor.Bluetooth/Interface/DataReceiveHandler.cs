namespace RalneTor.Bluetooth.Interface
{
    /// <param name="sender">BLE设备发送蓝牙数据时的 BleService</param>
    /// <param name="data">BLE设备发送的蓝牙数据</param>
    public delegate void DataReceiveHandler(object sender, byte[] data);
}
