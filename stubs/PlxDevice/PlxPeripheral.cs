// Stand-in for the PLX module's BLE side (the phone sees it through Shiny's IPeripheral): a
// peripheral named "PLX" + serial with service A4290000 and one write + notify characteristic
// A4290001. It decodes each write the app's BLE central makes and notifies the replies:
//   raw CAN   [ID u32 BE][d0..d7][cmd]        (first byte 0x00: 11-bit ids) -> the Vehicle
//   PCP       [cmd][ID u32 BE][len][payload]  (cmd 4..8)                     -> the PcpModule
//   9         FORCE_DISCONNECT                                               -> drops the link
// Replies are [ID u32 BE][data]. The bridge's CAN commands: 1 once, 7 once without waiting,
// 2 / 6 repeat slow / fast until 4 cancels; a request the vehicle leaves unanswered gets the
// bridge's "no reply" frame (request ID + 8: 7F and the first 7 request bytes), except with 7.
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Shiny.BluetoothLE;

namespace PlxDevice;

public class PlxPeripheral : StandInPeripheral, IPeripheral
{
    public const string ServiceUuid = "A4290000-7AB8-400B-955E-524251E9B8EA";
    public const string CharacteristicUuid = "A4290001-7AB8-400B-955E-524251E9B8EA";

    const byte ForceDisconnect = 9;
    const byte OneTime = 1;
    const byte SlowRepeat = 2;
    const byte Cancel = 4;
    const byte FastRepeat = 6;
    const byte OneTimeNoWait = 7;
    static readonly TimeSpan SlowPeriod = TimeSpan.FromMilliseconds(1000);
    static readonly TimeSpan FastPeriod = TimeSpan.FromMilliseconds(100);

    readonly Subject<byte[]> _notifications = new();
    readonly Dictionary<string, CancellationTokenSource> _repeats = new();
    readonly BleServiceInfo _service = new(ServiceUuid);
    readonly BleCharacteristicInfo _characteristic;
    // The BLE chip's buttonless DFU characteristic and firmware revision (DfuTarget.cs), and the
    // version it runs.
    internal readonly Subject<byte[]> ButtonlessReplies = new();
    public int BleVersion { get; set; } = 1;

    public PlxPeripheral(string serial = "11241966", bool hasAux = false)
    {
        Name = "PLX" + serial;
        Uuid = "00000000-0000-0000-0000-" + serial.PadLeft(12, '0');
        _characteristic = new BleCharacteristicInfo(_service, CharacteristicUuid, false, CharacteristicProperties.Write | CharacteristicProperties.Notify);
        Module = new PcpModule(int.Parse(serial), hasAux, Vehicle);
    }

    /// <summary>
    /// The raw CAN side: plain held values.
    /// </summary>
    public Vehicle Vehicle { get; } = new();

    /// <summary>
    /// The PCP side: the module's processors and memory.
    /// </summary>
    public PcpModule Module { get; }

    public string Uuid { get; }
    public string Name { get; }
    public int Mtu => 247;

    public void Connect(ConnectionConfig config)
    {
        _status.OnNext(ConnectionState.Connecting);
        _status.OnNext(ConnectionState.Connected);
    }

    public void CancelConnection()
    {
        lock (_repeats)
        {
            foreach (var repeat in _repeats.Values)
            {
                repeat.Cancel();
            }
            _repeats.Clear();
        }
        if (Status != ConnectionState.Disconnected)
        {
            _status.OnNext(ConnectionState.Disconnected);
        }
    }


    IObservable<T> Find<T>(string serviceUuid, string characteristicUuid, Func<T> found)
    {
        bool ok = string.Equals(serviceUuid, ServiceUuid, StringComparison.OrdinalIgnoreCase) &&
            (characteristicUuid == null || string.Equals(characteristicUuid, CharacteristicUuid, StringComparison.OrdinalIgnoreCase));
        return ok ? Observable.Return(found()) : Observable.Throw<T>(new BleException($"{serviceUuid} {characteristicUuid} not found"));
    }

    public IObservable<BleServiceInfo> GetService(string serviceUuid) => Find(serviceUuid, null, () => _service);
    public IObservable<IReadOnlyList<BleServiceInfo>> GetServices() => Observable.Return<IReadOnlyList<BleServiceInfo>>(new[] { _service });
    public IObservable<BleCharacteristicInfo> GetCharacteristic(string serviceUuid, string characteristicUuid) => Find(serviceUuid, characteristicUuid, () => _characteristic);
    public IObservable<IReadOnlyList<BleCharacteristicInfo>> GetCharacteristics(string serviceUuid) => Find<IReadOnlyList<BleCharacteristicInfo>>(serviceUuid, null, () => new[] { _characteristic });

    public IObservable<BleCharacteristicResult> NotifyCharacteristic(string serviceUuid, string characteristicUuid, bool useIndicationsIfAvailable = true) =>
        DfuTarget.IsButtonless(serviceUuid, characteristicUuid) ? DfuTarget.Buttonless(this) :
        Find(serviceUuid, characteristicUuid, () => _characteristic)
            .SelectMany(_ => _notifications)
            .Select(data => new BleCharacteristicResult(_characteristic with { IsNotifying = true }, BleCharacteristicEvent.Notification, data));


    public IObservable<BleCharacteristicResult> ReadCharacteristic(string serviceUuid, string characteristicUuid) =>
        DfuTarget.IsFirmwareRevision(serviceUuid, characteristicUuid) ? DfuTarget.FirmwareRevision(this) :
        Observable.Throw<BleCharacteristicResult>(new BleException($"{characteristicUuid} cannot be read"));

    public IObservable<BleCharacteristicResult> WriteCharacteristic(string serviceUuid, string characteristicUuid, byte[] data, bool withResponse = true) =>
        DfuTarget.IsButtonless(serviceUuid, characteristicUuid) ? DfuTarget.WriteButtonless(this, data) :
        Find(serviceUuid, characteristicUuid, () => _characteristic).Select(characteristic =>
        {
            if (Status != ConnectionState.Connected)
            {
                throw new BleException("Not connected");
            }
            var write = data.ToArray();
            OnAir(() => Received(write));
            return new BleCharacteristicResult(characteristic, withResponse ? BleCharacteristicEvent.Write : BleCharacteristicEvent.WriteWithoutResponse, data);
        });

    void Notify(IEnumerable<byte[]> frames)
    {
        foreach (var frame in frames)
        {
            if (Status == ConnectionState.Connected)
            {
                _notifications.OnNext(frame);
            }
        }
    }

    void Received(byte[] write)
    {
        if (write.Length == 0 || Status != ConnectionState.Connected)
        {
            return;
        }
        if (write[0] == 0)
        {
            RawCan(write);
        }
        else if (write[0] == ForceDisconnect)
        {
            CancelConnection();
        }
        else
        {
            Notify(Module.Handle(write));
        }
    }

    void RawCan(byte[] write)
    {
        if (write.Length < 5)
        {
            return;
        }
        uint id = (uint)((write[0] << 24) | (write[1] << 16) | (write[2] << 8) | write[3]);
        byte[] data = write[4..Math.Min(write.Length, 12)];
        byte command = write.Length > 12 ? write[12] : OneTime;
        string key = BitConverter.ToString(write, 0, Math.Min(write.Length, 12));

        switch (command)
        {
            case Cancel:
                lock (_repeats)
                {
                    if (_repeats.Remove(key, out var repeat))
                    {
                        repeat.Cancel();
                    }
                }
                break;
            case SlowRepeat:
            case FastRepeat:
                var cancel = new CancellationTokenSource();
                lock (_repeats)
                {
                    if (_repeats.Remove(key, out var previous))
                    {
                        previous.Cancel();
                    }
                    _repeats[key] = cancel;
                }
                Repeat(id, data, command == FastRepeat ? FastPeriod : SlowPeriod, cancel.Token);
                break;
            default:
                var answer = Vehicle.Answer(id, data);
                Notify(answer ?? (command == OneTimeNoWait ? new List<byte[]>() : new List<byte[]> { NoReply(id, data) }));
                break;
        }
    }

    async void Repeat(uint id, byte[] data, TimeSpan period, CancellationToken cancel)
    {
        while (!cancel.IsCancellationRequested)
        {
            var answer = Vehicle.Answer(id, data);
            if (answer != null)
            {
                OnAir(() => { if (!cancel.IsCancellationRequested) Notify(answer); });
            }
            try
            {
                await Task.Delay(period, cancel);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    /// <summary>
    /// What the bridge sends when no ECU answered: request ID + 8, 7F and the first 7 request
    /// bytes.
    /// </summary>
    static byte[] NoReply(uint id, byte[] data)
    {
        var payload = new byte[8];
        payload[0] = 0x7F;
        Array.Copy(data, 0, payload, 1, Math.Min(7, data.Length));
        return Vehicle.Frame(id + 8, payload);
    }
}
