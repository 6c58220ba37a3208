// Stand-in for the PLX module's BLE chip in its Nordic secure DFU bootloader, and for the chip's
// buttonless DFU characteristic on the PLX (service FE59, 8EC90003) and its firmware revision
// (Device Information 180A / 2A26, "<BLE version>.0"). On enter bootloader (01) the
// PLX indicates 20 01 01, drops the link and leaves the radio; this target, "HllyDFUTarg", comes
// into range in its place with the control characteristic 8EC90001 (write, notify) and the packet
// characteristic 8EC90002 (write without response). Control: select 06 t, receipt notifications
// 02 n n, create 01 t size, checksum 03 (CRC-32 of what it received), execute 04; each answered
// 60 op status [...]. An init packet older than the running BLE version is refused (60 04 0B 05).
// When the image is complete it restarts as the PLX with the new BLE version; a phone that
// disconnects before that leaves it restarting as the PLX as it was (the bootloader's timeout).
// The init packet here is the version and the image size, little-endian u32 each (the maker's
// signed init packet can't be had). Package(version) builds the '.ble' zip the update page sends.
using System.IO.Compression;
using System.IO.Hashing;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using Shiny.BluetoothLE;

namespace PlxDevice;

public class DfuTarget : StandInPeripheral, IPeripheral
{
    public const string ServiceUuid = "0000FE59-0000-1000-8000-00805F9B34FB";
    public const string ControlUuid = "8EC90001-F315-4F60-9FB8-838830DAEA50";
    public const string PacketUuid = "8EC90002-F315-4F60-9FB8-838830DAEA50";
    public const string ButtonlessUuid = "8EC90003-F315-4F60-9FB8-838830DAEA50";
    const int CommandMaxSize = 256;
    const int DataMaxSize = 4096;
    const byte Success = 0x01;
    const byte OpCodeNotSupported = 0x02;
    static readonly BleCharacteristicInfo ButtonlessInfo = new(new BleServiceInfo(ServiceUuid), ButtonlessUuid, false, CharacteristicProperties.Write | CharacteristicProperties.Indicate);

    readonly PlxPeripheral _plx;
    readonly Subject<byte[]> _notifications = new();
    readonly BleServiceInfo _service = new(ServiceUuid);
    readonly BleCharacteristicInfo _control;
    readonly BleCharacteristicInfo _packet;
    byte _type;
    List<byte> _command = new();
    readonly List<byte> _image = new();
    int _executed;
    int _version = -1;
    int _imageSize;
    bool _restarted;

    DfuTarget(PlxPeripheral plx)
    {
        _plx = plx;
        _control = new BleCharacteristicInfo(_service, ControlUuid, false, CharacteristicProperties.Write | CharacteristicProperties.Notify);
        _packet = new BleCharacteristicInfo(_service, PacketUuid, false, CharacteristicProperties.WriteWithoutResponse);
    }

    public static bool IsButtonless(string serviceUuid, string characteristicUuid) =>
        string.Equals(serviceUuid, ServiceUuid, StringComparison.OrdinalIgnoreCase) && string.Equals(characteristicUuid, ButtonlessUuid, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The PLX's buttonless characteristic: indications of its replies.
    /// </summary>
    public static IObservable<BleCharacteristicResult> Buttonless(PlxPeripheral plx) =>
        plx.ButtonlessReplies.Select(data => new BleCharacteristicResult(ButtonlessInfo with { IsNotifying = true }, BleCharacteristicEvent.Notification, data));

    /// <summary>
    /// A write to the PLX's buttonless characteristic: 01 restarts the chip in its bootloader.
    /// </summary>
    public static IObservable<BleCharacteristicResult> WriteButtonless(PlxPeripheral plx, byte[] data) => Observable.Defer(() =>
    {
        if (plx.Status != ConnectionState.Connected)
        {
            return Observable.Throw<BleCharacteristicResult>(new BleException("Not connected"));
        }
        Task.Run(async () =>
        {
            await Task.Delay(20);
            bool enter = data.Length > 0 && data[0] == 0x01;
            plx.ButtonlessReplies.OnNext(new byte[] { 0x20, data.Length > 0 ? data[0] : (byte)0, enter ? Success : OpCodeNotSupported });
            if (enter)
            {
                plx.CancelConnection();
                BleRadio.Replace(plx, new DfuTarget(plx));
            }
        });
        return Observable.Return(new BleCharacteristicResult(ButtonlessInfo, BleCharacteristicEvent.Write, data));
    });

    public static bool IsFirmwareRevision(string serviceUuid, string characteristicUuid) =>
        string.Equals(serviceUuid, "0000180A-0000-1000-8000-00805F9B34FB", StringComparison.OrdinalIgnoreCase) && string.Equals(characteristicUuid, "00002A26-0000-1000-8000-00805F9B34FB", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The PLX's Device Information firmware revision: its BLE version as text ("2.0").
    /// </summary>
    public static IObservable<BleCharacteristicResult> FirmwareRevision(PlxPeripheral plx) =>
        Observable.Return(new BleCharacteristicResult(new BleCharacteristicInfo(new BleServiceInfo("0000180A-0000-1000-8000-00805F9B34FB"), "00002A26-0000-1000-8000-00805F9B34FB", false, CharacteristicProperties.Read),
            BleCharacteristicEvent.Read, Encoding.ASCII.GetBytes($"{plx.BleVersion}.0")));

    /// <summary>
    /// The '.ble' package: manifest.json naming the init packet (.dat) and the image (.bin) of
    /// BLE version <paramref name="version"/>.
    /// </summary>
    public static byte[] Package(int version)
    {
        var image = new byte[10000];
        new Random(version).NextBytes(image);
        var init = BitConverter.GetBytes(version).Concat(BitConverter.GetBytes(image.Length)).ToArray();
        var manifest = "{\n    \"manifest\": {\n        \"application\": {\n            \"bin_file\": \"plx_ble.bin\",\n            \"dat_file\": \"plx_ble.dat\"\n        }\n    }\n}";
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            foreach (var (name, bytes) in new[] { ("manifest.json", Encoding.UTF8.GetBytes(manifest)), ("plx_ble.dat", init), ("plx_ble.bin", image) })
            {
                using var entry = archive.CreateEntry(name).Open();
                entry.Write(bytes);
            }
        }
        return zip.ToArray();
    }

    public string Uuid => _plx.Uuid;
    public string Name => "HllyDFUTarg";
    public int Mtu => 185;

    public void Connect(ConnectionConfig config)
    {
        _status.OnNext(ConnectionState.Connecting);
        _status.OnNext(ConnectionState.Connected);
    }

    public void CancelConnection() => Restart();

    // Back as the PLX: with the new version once the image is complete, else as it was.
    void Restart()
    {
        lock (_image)
        {
            if (_restarted)
            {
                return;
            }
            _restarted = true;
            if (_imageSize > 0 && _executed == _imageSize)
            {
                _plx.BleVersion = _version;
            }
            _status.OnNext(ConnectionState.Disconnected);
            BleRadio.Replace(this, _plx);
        }
    }


    IObservable<BleCharacteristicInfo> Find(string serviceUuid, string characteristicUuid)
    {
        var found = !string.Equals(serviceUuid, ServiceUuid, StringComparison.OrdinalIgnoreCase) ? null :
            string.Equals(characteristicUuid, ControlUuid, StringComparison.OrdinalIgnoreCase) ? _control :
            string.Equals(characteristicUuid, PacketUuid, StringComparison.OrdinalIgnoreCase) ? _packet : null;
        return found != null ? Observable.Return(found) : Observable.Throw<BleCharacteristicInfo>(new BleException($"{serviceUuid} {characteristicUuid} not found"));
    }

    public IObservable<BleServiceInfo> GetService(string serviceUuid) => Find(serviceUuid, ControlUuid).Select(_ => _service);
    public IObservable<IReadOnlyList<BleServiceInfo>> GetServices() => Observable.Return<IReadOnlyList<BleServiceInfo>>(new[] { _service });
    public IObservable<BleCharacteristicInfo> GetCharacteristic(string serviceUuid, string characteristicUuid) => Find(serviceUuid, characteristicUuid);
    public IObservable<IReadOnlyList<BleCharacteristicInfo>> GetCharacteristics(string serviceUuid) =>
        Find(serviceUuid, ControlUuid).Select(_ => (IReadOnlyList<BleCharacteristicInfo>)new[] { _control, _packet });

    public IObservable<BleCharacteristicResult> NotifyCharacteristic(string serviceUuid, string characteristicUuid, bool useIndicationsIfAvailable = true) =>
        Find(serviceUuid, characteristicUuid).Where(c => c == _control).SelectMany(_ => _notifications)
            .Select(data => new BleCharacteristicResult(_control with { IsNotifying = true }, BleCharacteristicEvent.Notification, data));


    public IObservable<BleCharacteristicResult> ReadCharacteristic(string serviceUuid, string characteristicUuid) =>
        Observable.Throw<BleCharacteristicResult>(new BleException($"{characteristicUuid} cannot be read"));

    public IObservable<BleCharacteristicResult> WriteCharacteristic(string serviceUuid, string characteristicUuid, byte[] data, bool withResponse = true) =>
        Find(serviceUuid, characteristicUuid).Select(characteristic =>
        {
            if (Status != ConnectionState.Connected)
            {
                throw new BleException("Not connected");
            }
            var write = data.ToArray();
            OnAir(() => Received(characteristic == _control, write));
            return new BleCharacteristicResult(characteristic, withResponse ? BleCharacteristicEvent.Write : BleCharacteristicEvent.WriteWithoutResponse, data);
        });

    static byte[] LE(params int[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();

    static uint Crc(IEnumerable<byte> bytes) => Crc32.HashToUInt32(bytes.ToArray());

    void Received(bool control, byte[] write)
    {
        if (Status != ConnectionState.Connected || write.Length == 0)
        {
            return;
        }
        if (!control)
        {
            (_type == 1 ? _command : _image).AddRange(write);
            return;
        }
        byte op = write[0];
        var (status, reply) = op switch
        {
            // select: the object's max size, then the offset and CRC of what it holds
            0x06 when write.Length > 1 => (Success, write[1] == 1 ? LE(CommandMaxSize, _command.Count, (int)Crc(_command)) : LE(DataMaxSize, _image.Count, (int)Crc(_image))),
            0x02 => (Success, Array.Empty<byte>()),
            0x01 when write.Length > 5 => Create(write[1]),
            0x03 => (Success, _type == 1 ? LE(_command.Count, (int)Crc(_command)) : LE(_image.Count, (int)Crc(_image))),
            0x04 => Execute(),
            _ => (OpCodeNotSupported, Array.Empty<byte>())
        };
        _notifications.OnNext(new byte[] { 0x60, op, status }.Concat(reply).ToArray());
        if (op == 0x04 && _imageSize > 0 && _executed == _imageSize)
        {
            Restart();
        }
    }

    (byte, byte[]) Create(byte type)
    {
        _type = type;
        if (type == 1)
        {
            _command = new List<byte>();
        }
        else
        {
            // A new data object starts after the last one executed.
            _image.RemoveRange(_executed, _image.Count - _executed);
        }
        return (Success, Array.Empty<byte>());
    }

    // The init packet: refused if older than the running version. A data object: kept.
    (byte, byte[]) Execute()
    {
        if (_type == 1)
        {
            int version = BitConverter.ToInt32(_command.ToArray(), 0);
            if (version < _plx.BleVersion)
            {
                // extended error: firmware version failure
                return (0x0B, new byte[] { 0x05 });
            }
            _version = version;
            _imageSize = BitConverter.ToInt32(_command.ToArray(), 4);
        }
        else
        {
            _executed = _image.Count;
        }
        return (Success, Array.Empty<byte>());
    }
}
