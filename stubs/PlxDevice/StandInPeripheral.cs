// What the stand-in peripherals on the in-process radio (PlxPeripheral, ZeusPeripheral, DfuTarget)
// answer alike as Shiny's IPeripheral: the link's state, no RSSI, no descriptors; and the one chain
// on which each handles the writes it is sent and notifies the replies, one after another.
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Shiny.BluetoothLE;

namespace PlxDevice;

public abstract class StandInPeripheral
{
    protected readonly BehaviorSubject<ConnectionState> _status = new(ConnectionState.Disconnected);
    readonly object _airLock = new();
    Task _air = Task.CompletedTask;

    public ConnectionState Status => _status.Value;

    public IObservable<ConnectionState> WhenStatusChanged() => _status;
    public IObservable<BleException> WhenConnectionFailed() => Observable.Never<BleException>();
    public IObservable<Unit> WhenServicesChanged() => Observable.Never<Unit>();
    public IObservable<int> ReadRssi() => Observable.Empty<int>();
    public IObservable<BleCharacteristicInfo> WhenCharacteristicSubscriptionChanged(string serviceUuid, string characteristicUuid) => Observable.Never<BleCharacteristicInfo>();

    public IObservable<BleDescriptorInfo> GetDescriptor(string serviceUuid, string characteristicUuid, string descriptorUuid) =>
        Observable.Throw<BleDescriptorInfo>(new BleException($"{descriptorUuid} not found"));
    public IObservable<IReadOnlyList<BleDescriptorInfo>> GetDescriptors(string serviceUuid, string characteristicUuid) =>
        Observable.Return<IReadOnlyList<BleDescriptorInfo>>(Array.Empty<BleDescriptorInfo>());
    public IObservable<BleDescriptorResult> ReadDescriptor(string serviceUuid, string characteristicUuid, string descriptorUuid) =>
        Observable.Throw<BleDescriptorResult>(new BleException($"{descriptorUuid} not found"));
    public IObservable<BleDescriptorResult> WriteDescriptor(string serviceUuid, string characteristicUuid, string descriptorUuid, byte[] data) =>
        Observable.Throw<BleDescriptorResult>(new BleException($"{descriptorUuid} not found"));

    /// <summary>
    /// Runs action on the peripheral's chain, after what was sent before.
    /// </summary>
    protected void OnAir(Action action)
    {
        lock (_airLock)
        {
            _air = _air.ContinueWith(_ => action(), TaskScheduler.Default);
        }
    }
}
