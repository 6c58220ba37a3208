// Stands in for Shiny.BluetoothLE (not served): the records, enums and exception the code names.
namespace Shiny
{
    // Only so that `using Shiny;` lines resolve.
    public enum AccessState
    {
        Unknown,
        NotSupported,
        NotSetup,
        Disabled,
        Restricted,
        Denied,
        Available
    }
}

namespace Shiny.BluetoothLE
{
    public enum ConnectionState
    {
        Disconnected,
        Disconnecting,
        Connected,
        Connecting
    }

    [Flags]
    public enum CharacteristicProperties
    {
        Broadcast = 1,
        Read = 2,
        WriteWithoutResponse = 4,
        Write = 8,
        Notify = 16,
        Indicate = 32,
        AuthenticatedSignedWrites = 64,
        ExtendedProperties = 128
    }

    public enum BleCharacteristicEvent
    {
        Read,
        Write,
        WriteWithoutResponse,
        Notification
    }

    public record ConnectionConfig(bool AutoConnect = true);

    public record BleServiceInfo(string Uuid);

    public record BleCharacteristicInfo(BleServiceInfo Service, string Uuid, bool IsNotifying, CharacteristicProperties Properties);

    public record BleDescriptorInfo(BleCharacteristicInfo Characteristic, string Uuid);

    public record BleCharacteristicResult(BleCharacteristicInfo Characteristic, BleCharacteristicEvent Event, byte[] Data);

    public record BleDescriptorResult(BleDescriptorInfo Descriptor, byte[] Data);

    public class BleException : Exception
    {
        public BleException(string message) : base(message) { }
    }

    public interface IAdvertisementData
    {
        string LocalName { get; }
    }

    public record ScanResult(IPeripheral Peripheral, int Rssi, IAdvertisementData AdvertisementData);

    public record ScanConfig(params string[] ServiceUuids);
}
