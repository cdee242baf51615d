/*
 * Contract for starting and stopping a Bluetooth scan, plus an Added event.
 */
namespace RalneTor.Bluetooth.Interface
{
    // 蓝牙扫描服务
    public interface IBleScanService
    {
        event BleServiceEventHandler Added;
        void StartScan(string deviceName, bool isPaired);
        void StopScan();
    }
}
