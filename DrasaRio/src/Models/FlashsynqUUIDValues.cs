/*
 * Supplies the fixed BLE names and UUIDs for one device type. Only the service and four
 * characteristic UUIDs are set; they share one base and differ in the last digit.
 */
using DrasaRio.Interfaces;

namespace DrasaRio.Models;

public class FlashsynqUUIDValues : IUUIDValues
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

    public FlashsynqUUIDValues()
    {
        DeviceName = "Flashsync";
        DFUDeviceName = "none";
        StopScanOnFound = false;
        ServiceUUID = new() { UUID= "D84253CE-3E76-44A1-8A0F-22C9CDA529D0" };
        CharacteristicUUID = new() { UUID= "D84253CE-3E76-44A1-8A0F-22C9CDA529D1" };
        VersionCharacteristicUUID = new() { UUID= "D84253CE-3E76-44A1-8A0F-22C9CDA529D2" };
        VINCharacteristicUUID = new() { UUID= "D84253CE-3E76-44A1-8A0F-22C9CDA529D3" };
        // Only the PID characteristic has CanSendCommandsTrigger set. The write-only, notify-only,
        // security seed and security key UUIDs are never assigned and stay null.
        PIDCharacteristicUUID = new() { UUID= "D84253CE-3E76-44A1-8A0F-22C9CDA529D4", CanSendCommandsTrigger = true};
    }
}
