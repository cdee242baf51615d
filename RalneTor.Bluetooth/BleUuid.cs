/*
 * Groups the Rx and Tx GATT service and characteristic GUIDs for one device family.
 */
using System;

namespace RalneTor.Bluetooth
{
    public class BleUuid
    {
        public Guid RxGattServiceUuid { get; set; }
        public Guid RxCharacteristicsUuid { get; set; }
        public Guid TxGattServiceUuid { get; set; }
        public Guid TxCharacteristicsUuid { get;set; }
        
    }

}
