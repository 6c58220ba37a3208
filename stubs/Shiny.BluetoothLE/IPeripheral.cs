// Stands in for Shiny.BluetoothLE's IPeripheral (not served): the members MockDevice implements.
using System.Reactive;

namespace Shiny.BluetoothLE;

public interface IPeripheral
{
    string Uuid { get; }
    string Name { get; }
    int Mtu { get; }
    ConnectionState Status { get; }

    void Connect(ConnectionConfig config);
    void CancelConnection();
    IObservable<ConnectionState> WhenStatusChanged();
    IObservable<BleException> WhenConnectionFailed();
    IObservable<Unit> WhenServicesChanged();
    IObservable<int> ReadRssi();

    IObservable<BleServiceInfo> GetService(string serviceUuid);
    IObservable<IReadOnlyList<BleServiceInfo>> GetServices();
    IObservable<BleCharacteristicInfo> GetCharacteristic(string serviceUuid, string characteristicUuid);
    IObservable<IReadOnlyList<BleCharacteristicInfo>> GetCharacteristics(string serviceUuid);
    IObservable<BleCharacteristicResult> NotifyCharacteristic(string serviceUuid, string characteristicUuid, bool useIndicationsIfAvailable = true);
    IObservable<BleCharacteristicInfo> WhenCharacteristicSubscriptionChanged(string serviceUuid, string characteristicUuid);
    IObservable<BleCharacteristicResult> ReadCharacteristic(string serviceUuid, string characteristicUuid);
    IObservable<BleCharacteristicResult> WriteCharacteristic(string serviceUuid, string characteristicUuid, byte[] data, bool withResponse = true);

    IObservable<BleDescriptorInfo> GetDescriptor(string serviceUuid, string characteristicUuid, string descriptorUuid);
    IObservable<IReadOnlyList<BleDescriptorInfo>> GetDescriptors(string serviceUuid, string characteristicUuid);
    IObservable<BleDescriptorResult> ReadDescriptor(string serviceUuid, string characteristicUuid, string descriptorUuid);
    IObservable<BleDescriptorResult> WriteDescriptor(string serviceUuid, string characteristicUuid, string descriptorUuid, byte[] data);
}
