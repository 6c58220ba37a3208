/*
 * Supplies the BLE identifiers used when ParallaxDevice initializes its central: the advertised
 * names to match, a StopScanOnFound value of true, and one service with one command
 * characteristic. The version, VIN, PID, write-only, notify-only and security characteristics are
 * left null.
 */
using DrasaRio.Interfaces;



namespace DrasaRio.Models
{
    public class ParallaxUUIDValues : IUUIDValues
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

        public ParallaxUUIDValues()
        {
            DeviceName = "PLX";
            DFUDeviceName = "HllyDFUTarg";
            StopScanOnFound = true;

            ServiceUUID = new UUIDValue() { UUID = "A4290000-7AB8-400B-955E-524251E9B8EA" };

            // This is the only characteristic flagged CanSendCommandsTrigger, and it shares the
            // service UUID except for the final digit of its first group.
            CharacteristicUUID = new UUIDValue() { UUID = "A4290001-7AB8-400B-955E-524251E9B8EA", CanSendCommandsTrigger = true };
        }
    }
}
