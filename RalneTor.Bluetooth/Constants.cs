/*
 * Holds the fixed GUIDs for the primary, older-device and OTA GATT profiles, parsed once on first
 * use of the class. BleUuidFactory combines them into BleUuid sets. The primary profile has one
 * service GUID for both directions, while the older profile has separate Rx and Tx services.
 */
using System;

namespace RalneTor.Bluetooth
{
    public class Constants
    {
        public static readonly Guid PrimaryGattServiceUuid = Guid.Parse("0000eae0-0000-1000-8000-00805f9b34fb");
        public static readonly Guid PrimaryTxCharacteristicsUuid = Guid.Parse("0000eae1-0000-1000-8000-00805f9b34fb");
        public static readonly Guid PrimaryRxCharacteristicsUuid = Guid.Parse("0000eae2-0000-1000-8000-00805f9b34fb");


        public static readonly Guid OldMouseRxGattServiceUuid = Guid.Parse("00010203-0405-0607-0809-0a0b0c0d1911");
        public static readonly Guid OldMouseRxCharacteristicsUuid = Guid.Parse("00010203-0405-0607-0809-0a0b0c0d2b18");
        public static readonly Guid OldMouseTxGattServiceUuid = Guid.Parse("00010203-0405-0607-0809-0a0b0c0d1910");
        public static readonly Guid OldMouseTxCharacteristicsUuid = Guid.Parse("00010203-0405-0607-0809-0a0b0c0d2b10");

        /// <summary>
        /// This pair fills only the Tx side of the factory's "OTA" entry.
        /// </summary>
        public static readonly Guid OtaGattServiceUuid = Guid.Parse("00010203-0405-0607-0809-0a0b0c0d1912");
        public static readonly Guid OtaTxCharacteristicsUuid = Guid.Parse("00010203-0405-0607-0809-0a0b0c0d2b12");

    }
}
