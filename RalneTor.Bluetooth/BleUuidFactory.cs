/*
 * Maps device names to BleUuid sets that the static constructor builds once. A lookup tries an
 * exact, case-sensitive key first, then falls back by name prefix, and otherwise returns the
 * "default" set. Several keys point to the same instance, so changing a returned object changes it
 * for every name that maps to it.
 */
using System;
using System.Collections.Generic;

namespace RalneTor.Bluetooth
{
    public class BleUuidFactory
    {
       
        private static Dictionary<String, BleUuid> BleUuidInstancesDic;
        static BleUuidFactory()
        {
            BleUuidInstancesDic = new Dictionary<String, BleUuid>();
            BleUuid oldMouseUuid = new BleUuid()
            {
                TxGattServiceUuid = Constants.OldMouseTxGattServiceUuid,
                TxCharacteristicsUuid = Constants.OldMouseTxCharacteristicsUuid,
                RxGattServiceUuid = Constants.OldMouseRxGattServiceUuid,
                RxCharacteristicsUuid = Constants.OldMouseRxCharacteristicsUuid
            };
            BleUuidInstancesDic.Add("lorriRoMouse Pro", oldMouseUuid);
            BleUuidInstancesDic.Add("lorriRoMouse Lite", oldMouseUuid);
            BleUuidInstancesDic.Add("lorriRoMouse", oldMouseUuid);
            BleUuidInstancesDic.Add("old", oldMouseUuid);


            // Rx and Tx here use the same service GUID and differ only in their characteristic
            // GUIDs.
            BleUuid primaryUuid = new BleUuid()
            {
                TxGattServiceUuid = Constants.PrimaryGattServiceUuid,
                TxCharacteristicsUuid = Constants.PrimaryTxCharacteristicsUuid,
                RxGattServiceUuid = Constants.PrimaryGattServiceUuid,
                RxCharacteristicsUuid = Constants.PrimaryRxCharacteristicsUuid
            };
            BleUuidInstancesDic.Add("lorriRo KD101", primaryUuid);
            BleUuidInstancesDic.Add("default", primaryUuid);
            BleUuidInstancesDic.Add("new", primaryUuid);

            // Only the Tx pair is set, so the Rx properties keep their default Guid value.
            BleUuid ZeusUuid = new BleUuid()
            {
                TxGattServiceUuid = Constants.OtaGattServiceUuid,
                TxCharacteristicsUuid = Constants.OtaTxCharacteristicsUuid
               

            };
            BleUuidInstancesDic.Add("OTA", ZeusUuid);

        }

        public static BleUuid GetBleUuidInstance(String deviceName)
        {

            // Null or empty names get the primary set rather than throwing on the dictionary
            // lookup.
            if (String.IsNullOrEmpty(deviceName))
            {
                return BleUuidInstancesDic["default"];
            
            }
            if (BleUuidInstancesDic.ContainsKey(deviceName))
            {
                return BleUuidInstancesDic[deviceName];

            }
            else
            {
               
                // The specific prefixes must be tested before the broader "M211" prefix. For
                // example, "M211X Pro" returns "default", "M211 Air" returns "old", and "K710",
                // which has no key and no listed prefix, returns "default".
                if (deviceName.StartsWith("M211X") || deviceName.StartsWith("M211 Spark"))
                {
                    return BleUuidInstancesDic["default"];
                }
                else if (deviceName.StartsWith("M210") || deviceName.StartsWith("M211") || deviceName.StartsWith("M311"))
                {
                    return BleUuidInstancesDic["old"];

                }

                return BleUuidInstancesDic["default"];
            }

        }

    }
}
