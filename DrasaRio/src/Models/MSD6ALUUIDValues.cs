/*
 * Supplies the fixed Bluetooth LE identifiers for one device profile behind IUUIDValues: the
 * advertised name, one service UUID and the characteristics used under it.
 */
using DrasaRio.Interfaces;

namespace DrasaRio.Models
{
	public class MSD6ALUUIDValues : IUUIDValues
	{
		public string DeviceName { get; } = "Pritatia";
		public string DFUDeviceName { get; } = "none";
		public bool StopScanOnFound { get; } = false;
		public UUIDValue ServiceUUID { get; } = new UUIDValue { UUID = "6E400001-B5A3-F393-E0A9-E50E24DCCA9E" };
		public UUIDValue CharacteristicUUID { get; } = new UUIDValue { UUID = "6E400004-B5A3-F393-E0A9-E50E24DCCA9E", CanSendCommandsTrigger = false };
		/// <summary>
		/// The plain value, version, VIN and PID characteristics are null, so this profile exposes
		/// no characteristic for them.
		/// </summary>
		public UUIDValue CharacteristicValueUUID { get; } = null;
		public UUIDValue VersionCharacteristicUUID { get; } = null;
        public UUIDValue VINCharacteristicUUID { get; } = null;
		public UUIDValue PIDCharacteristicUUID { get; } = null;
        public UUIDValue WriteOnlyCharacteristic { get; } = new UUIDValue { UUID = "6E400002-B5A3-F393-E0A9-E50E24DCCA9E", CanSendCommandsTrigger = false };
        public UUIDValue NotifyOnlyCharacteristic { get; } = new UUIDValue { UUID = "6E400003-B5A3-F393-E0A9-E50E24DCCA9E", CanSendCommandsTrigger = false };
        public UUIDValue SecuritySeedCharacteristicUUID { get; } = new UUIDValue { UUID = "6E400005-B5A3-F393-E0A9-E50E24DCCA9E", CanSendCommandsTrigger = false };
        /// <summary>
        /// The security key characteristic is the only entry here with CanSendCommandsTrigger set
        /// to true.
        /// </summary>
        public UUIDValue SecurityKeyCharacteristicUUID { get; } = new UUIDValue { UUID = "6E400006-B5A3-F393-E0A9-E50E24DCCA9E", CanSendCommandsTrigger = true };
    }
}
