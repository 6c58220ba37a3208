namespace CANDeviceLibrary.Interfaces
{
    /// <summary>
    /// What a module (main or aux) reports about itself. Versions are -1 when unknown; index 0 of
    /// the version arrays is the main module's, index 1 the aux module's.
    /// </summary>
    public class PCPDeviceInfo
    {
        public int SerialNumber { get; set; }
        public string Type { get; set; } = "";
        public int HardwareVersion { get; set; }
        public int BootloaderVersion { get; set; }
        public int BluetoothVersion { get; set; }
        public int[] FirmwareVersion { get; set; } = new int[] { -1, -1 };
        public int[] FPGAVersion { get; set; } = new int[] { -1, -1 };
        public int[] CalibrationVersion { get; set; } = new int[] { -1, -1 };
        public int FPGAType { get; set; }
        public bool HasAux { get; set; }
        public bool HasDSPIC1 { get; set; }
        public bool HasDSPIC2 { get; set; }
        public int dsPIC1Version { get; set; }
        public int dsPIC2Version { get; set; }
        public int dsPIC1BootloaderVersion { get; set; }
        public int dsPIC2BootloaderVersion { get; set; }
    }
}
