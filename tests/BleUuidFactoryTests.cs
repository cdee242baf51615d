/*
 * Checks which channel set BleUuidFactory returns for a device name: the Primary set, the
 * old-mouse set or the OTA set. Assert.Same requires names of the same model to share one
 * instance.
 */
using System;
using Xunit;

namespace RalneTor.Bluetooth.Tests
{
    public class BleUuidFactoryTests
    {
        [Fact]
        public void GetBleUuidInstance_PicksTheModelsChannelsByNameRules()
        {
            BleUuid primary = BleUuidFactory.GetBleUuidInstance("lorriRo KD101");
            BleUuid oldMouse = BleUuidFactory.GetBleUuidInstance("lorriRoMouse Pro");
            Assert.Equal(Constants.PrimaryTxCharacteristicsUuid, primary.TxCharacteristicsUuid);
            Assert.Equal(Constants.OldMouseRxGattServiceUuid, oldMouse.RxGattServiceUuid);

            Assert.Same(primary, BleUuidFactory.GetBleUuidInstance("M211X Air"));
            Assert.Same(primary, BleUuidFactory.GetBleUuidInstance("M211 Spark(2)"));
            Assert.Same(oldMouse, BleUuidFactory.GetBleUuidInstance("M211(01)"));
            Assert.Same(oldMouse, BleUuidFactory.GetBleUuidInstance("M210"));
            Assert.Same(oldMouse, BleUuidFactory.GetBleUuidInstance("M311 Pro"));

            // Null, empty and unlisted names all fall back to the Primary set instead of failing.
            Assert.Same(primary, BleUuidFactory.GetBleUuidInstance(null));
            Assert.Same(primary, BleUuidFactory.GetBleUuidInstance(""));
            Assert.Same(primary, BleUuidFactory.GetBleUuidInstance("K710"));

            BleUuid ota = BleUuidFactory.GetBleUuidInstance("OTA");
            Assert.Equal(Constants.OtaTxCharacteristicsUuid, ota.TxCharacteristicsUuid);
            // The OTA set has no Rx service, which is left as Guid.Empty.
            Assert.Equal(Guid.Empty, ota.RxGattServiceUuid);
        }
    }
}
