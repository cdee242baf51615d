/*
 * Enumerates the connection states recorded for a Bluetooth LE device.
 */
namespace RalneTor.Bluetooth
{
    /// <summary>
    /// 蓝牙连接状态
    /// </summary>
    public enum BleConnectState
    {
        Connected = 1,
        Disconnected = 0,
        Uninted = 9
    }
}
