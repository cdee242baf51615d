namespace RalneTor.Bluetooth.Interface
{
    /// <param name="sender">BLE设备发送蓝牙数据时的 BleService</param>
    /// <param name="value">BLE设备发送的蓝牙数据或描述</param>
    public delegate void BleServiceEventHandler(object sender, object value);
}
