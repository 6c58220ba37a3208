/*
 * Supplies a fixed set of names, a scan flag and UUIDs for one device type through IUUIDValues.
 * Every value is set once in the constructor, and the get-only properties cannot change
 * afterwards.
 */
using DrasaRio.Interfaces;

namespace DrasaRio.Models
{
    public class ZeusUUIDValues : IUUIDValues
    {
        public string DeviceName { get; }

        public string DFUDeviceName { get; }

        public bool StopScanOnFound { get; }

        public UUIDValue ServiceUUID { get; }

        public UUIDValue CharacteristicUUID { get; }
        public UUIDValue CharacteristicValueUUID { get; }

        public UUIDValue VersionCharacteristicUUID { get; }

        public UUIDValue VINCharacteristicUUID { get; }

        public UUIDValue PIDCharacteristicUUID { get; }

        public UUIDValue WriteOnlyCharacteristic { get; }

        public UUIDValue NotifyOnlyCharacteristic { get; }

        public UUIDValue SecuritySeedCharacteristicUUID { get; }

        public UUIDValue SecurityKeyCharacteristicUUID { get; }

        /// <summary>
        /// The service and characteristic UUIDs share one base and differ only in the last digit of
        /// the first group. VersionCharacteristicUUID, VINCharacteristicUUID, PIDCharacteristicUUID
        /// and both security UUIDs are left null. CharacteristicUUID alone asks for indicate when
        /// available.
        /// </summary>
        public ZeusUUIDValues()
        {
            DeviceName = "ZEUS";
            DFUDeviceName = "none";
            StopScanOnFound = false;
            ServiceUUID = new UUIDValue() { UUID = "26800000-DB0A-4690-9FC8-120EC138FF4F" };
            CharacteristicValueUUID = new UUIDValue() { UUID = "26800001-DB0A-4690-9FC8-120EC138FF4F", CanSendCommandsTrigger = false };
            CharacteristicUUID = new UUIDValue() { UUID = "26800002-DB0A-4690-9FC8-120EC138FF4F", CanSendCommandsTrigger = false, UseIndicateIfAvailable = true };
            // WriteOnlyCharacteristic and NotifyOnlyCharacteristic carry the same UUID, and both
            // set CanSendCommandsTrigger.
            WriteOnlyCharacteristic = new UUIDValue() { UUID = "26800003-DB0A-4690-9FC8-120EC138FF4F", CanSendCommandsTrigger = true };
            NotifyOnlyCharacteristic = new UUIDValue() { UUID = "26800003-DB0A-4690-9FC8-120EC138FF4F", CanSendCommandsTrigger = true };
        }
    }
}
