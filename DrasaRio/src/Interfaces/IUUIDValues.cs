/*
 * Describes one device type by its advertised names, a scan flag and UUIDValue entries for a
 * service and its characteristics, plus a default Compare that decides whether two such
 * descriptions match.
 */
using DrasaRio.Models;

namespace DrasaRio.Interfaces
{
    public interface IUUIDValues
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
        /// Compares the two name strings exactly and each UUIDValue only by its UUID, so
        /// StopScanOnFound and other UUIDValue settings never affect the result, and the &amp;&amp;
        /// chain stops at the first mismatch. As a default interface method it can only be called
        /// through an IUUIDValues reference. The names on this instance and every UUIDValue it
        /// reaches on both sides must be non-null, or the dereference throws.
        /// </summary>
        public bool Compare(IUUIDValues compareTo)
        {
            return
                DeviceName.Equals(compareTo.DeviceName) &&
                DFUDeviceName.Equals(compareTo.DFUDeviceName) &&
                ServiceUUID.UUID.Equals(compareTo.ServiceUUID.UUID) &&
                CharacteristicUUID.UUID.Equals(compareTo.CharacteristicUUID.UUID) &&
                CharacteristicValueUUID.UUID.Equals(compareTo.CharacteristicValueUUID.UUID) &&
                VersionCharacteristicUUID.UUID.Equals(compareTo.VersionCharacteristicUUID.UUID) &&
                VINCharacteristicUUID.UUID.Equals(compareTo.VINCharacteristicUUID.UUID) &&
                PIDCharacteristicUUID.UUID.Equals(compareTo.PIDCharacteristicUUID.UUID) &&
                WriteOnlyCharacteristic.UUID.Equals(compareTo.WriteOnlyCharacteristic.UUID) &&
                NotifyOnlyCharacteristic.UUID.Equals(compareTo.NotifyOnlyCharacteristic.UUID) &&
                SecuritySeedCharacteristicUUID.UUID.Equals(compareTo.SecuritySeedCharacteristicUUID.UUID) &&
                SecurityKeyCharacteristicUUID.UUID.Equals(compareTo.SecurityKeyCharacteristicUUID.UUID);
        }
    }
}
