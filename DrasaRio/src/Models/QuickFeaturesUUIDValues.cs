/*
 * Supplies BLE identifiers for a device advertised as "GM TPMS". It sets a service UUID plus
 * command, version and VIN characteristics that share one base UUID and differ only in the last
 * hex digit (B0 to B3). StopScanOnFound is false, DFUDeviceName is the literal "none", and the
 * remaining characteristics stay null.
 */
using DrasaRio.Interfaces;



namespace DrasaRio.Models
{
    public class QuickFeaturesUUIDValues : IUUIDValues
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

        public QuickFeaturesUUIDValues()
        {
            DeviceName = "GM TPMS";
            DFUDeviceName = "none";
            StopScanOnFound = false;

            ServiceUUID = new UUIDValue() { UUID = "170C6592-366D-4D4C-938E-719EFEF853B0" };

            // Only the command characteristic is flagged CanSendCommandsTrigger, and the version
            // and VIN characteristics carry no flag.
            CharacteristicUUID = new UUIDValue() { UUID = "170C6592-366D-4D4C-938E-719EFEF853B1", CanSendCommandsTrigger = true };

            VersionCharacteristicUUID = new UUIDValue() { UUID = "170C6592-366D-4D4C-938E-719EFEF853B2" };

            VINCharacteristicUUID = new UUIDValue() { UUID = "170C6592-366D-4D4C-938E-719EFEF853B3" };
        }
    }
}
