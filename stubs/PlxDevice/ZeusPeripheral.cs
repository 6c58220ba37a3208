// Stand-in for a ZEUS gauge link (a BLE dongle driving up to eight vehicle gauges): its ESP32
// (BLE, command list, flash), its PIC (the gauges, reached over a serial line) and its CAN port on
// the vehicle's bus. A peripheral named "ZEUS" + serial, service 26800000, three characteristics:
//   26800001  ESP32 (write + notify): [cmd][index][rxCh][rxLen][txCh][txLen][rxId u32 LE][txId u32 LE]
//             [dataIndex][dataType / flash op][jump / flash][data]; index E0 runs it now, F0 is a
//             flash operation, below E0 a step of the command list (FF ends the list). CAN filter:
//             [0A][index][option | 10 rate limit][type][0][count][id0 LE][id1 LE], ids 3.. from byte 17;
//             a filter without ids lets every frame through. Nothing is notified back.
//   26800002  CAN (write + indicate): [ID u16 BE][response ID u16 BE][len][data], or with the first
//             two bytes 0 [ID u32 BE][len][data]; while CAN is open the frame goes to the Vehicle and
//             its answers, and every 100 ms the frames other controllers broadcast (Broadcasts), come
//             back as [ID u32 BE][8 data] if the filter lets them through.
//   26800003  PIC (write + notify): lines "$" + id(2) + command(1) + gauge(1) + "," + fields + CRLF:
//             DCG device data, DCS0,save; GCG / GCS a gauge's settings (", ,mode", "preset,n,...",
//             "offset,x,"); GDS a gauge's input. Answers repeat the line with command O and the held
//             values; raw "flush" is answered "Flushed"; "start live data" / "stop live data" start and
//             stop a GDO line per gauge every 250 ms; anything else gets "Unknown command".
//             Each line goes out in notifications of at most 20 bytes (the default ATT MTU).
using System.Globalization;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using Shiny.BluetoothLE;

namespace PlxDevice;

public class ZeusPeripheral : StandInPeripheral, IPeripheral
{
    public const string ServiceUuid = "26800000-DB0A-4690-9FC8-120EC138FF4F";
    public const string Esp32Uuid = "26800001-DB0A-4690-9FC8-120EC138FF4F";
    public const string CanUuid = "26800002-DB0A-4690-9FC8-120EC138FF4F";
    public const string PicUuid = "26800003-DB0A-4690-9FC8-120EC138FF4F";

    const int NotificationSize = 20;
    const byte Direct = 0xE0;
    const byte End = 0xFF;
    static readonly TimeSpan LivePeriod = TimeSpan.FromMilliseconds(250);
    static readonly TimeSpan BroadcastPeriod = TimeSpan.FromMilliseconds(100);

    readonly Subject<(string Uuid, byte[] Data)> _notifications = new();
    readonly BleServiceInfo _service = new(ServiceUuid);
    readonly Dictionary<string, BleCharacteristicInfo> _characteristics;
    readonly object _lock = new();
    CancellationTokenSource _running;
    bool _live;

    public class Gauge
    {
        public string Name;
        public int Mode;
        public List<(float In, float Out)> Map = new();
        public float Offset;
        public int PresetNumber = 1;
        public string PresetName = "Stock";
        /// <summary>
        /// The input of a gauge not fed by the vehicle (set by GDS).
        /// </summary>
        public float Input;
    }

    public ZeusPeripheral(int serial = 10023, Vehicle vehicle = null)
    {
        Serial = serial;
        Name = "ZEUS" + serial;
        Uuid = "00000000-0000-0000-0001-" + serial.ToString().PadLeft(12, '0');
        Vehicle = vehicle ?? new Vehicle();
        _characteristics = new()
        {
            [Esp32Uuid] = new BleCharacteristicInfo(_service, Esp32Uuid, false, CharacteristicProperties.Write | CharacteristicProperties.Notify),
            [CanUuid] = new BleCharacteristicInfo(_service, CanUuid, false, CharacteristicProperties.Write | CharacteristicProperties.Indicate),
            [PicUuid] = new BleCharacteristicInfo(_service, PicUuid, false, CharacteristicProperties.Write | CharacteristicProperties.Notify)
        };
        string[] names = { "Speedometer", "Tachometer", "Fuel", "Coolant Temperature", "Voltage", "Oil Pressure", "Aux 1", "Aux 2" };
        float[] fullScale = { 200, 8000, 100, 130, 16, 100, 100, 100 };
        for (int i = 0; i < names.Length; i++)
        {
            Gauges.Add(new Gauge() { Name = names[i], Mode = i < 2 ? 2 : 0, Map = { (0, 0), (fullScale[i], 270) } });
        }
    }

    public int Serial { get; }
    public string Version { get; set; } = "2.1_3.0.7";

    /// <summary>
    /// The vehicle on the CAN port.
    /// </summary>
    public Vehicle Vehicle { get; }

    /// <summary>
    /// Frames other controllers on the bus broadcast (ID -> 8 data bytes).
    /// </summary>
    public Dictionary<uint, byte[]> Broadcasts { get; } = new();

    public List<Gauge> Gauges { get; } = new();
    /// <summary>
    /// The gauge settings as last saved (DCS0,save).
    /// </summary>
    public List<string> SavedGauges { get; } = new();

    public bool CanOpen { get; private set; }
    public string CanSpeed { get; private set; } = "CANSpeed500K";
    public List<uint> CanFilter { get; } = new();
    public bool ProcessListRunning { get; private set; }

    /// <summary>
    /// The command list as written, step by step, and what the flash holds.
    /// </summary>
    public List<byte[]> CommandList { get; } = new();
    public List<byte[]> Flash { get; } = new();
    public bool RunAtStartup { get; private set; }

    public string Uuid { get; }
    public string Name { get; }
    public int Mtu => NotificationSize + 3;

    public void Connect(ConnectionConfig config)
    {
        _status.OnNext(ConnectionState.Connecting);
        _running = new CancellationTokenSource();
        Broadcast(_running.Token);
        _status.OnNext(ConnectionState.Connected);
    }

    public void CancelConnection()
    {
        _running?.Cancel();
        _live = false;
        if (Status != ConnectionState.Disconnected)
        {
            _status.OnNext(ConnectionState.Disconnected);
        }
    }


    IObservable<BleCharacteristicInfo> Find(string serviceUuid, string characteristicUuid)
    {
        var found = _characteristics.Values.FirstOrDefault(c => string.Equals(c.Uuid, characteristicUuid, StringComparison.OrdinalIgnoreCase));
        return string.Equals(serviceUuid, ServiceUuid, StringComparison.OrdinalIgnoreCase) && found != null
            ? Observable.Return(found) : Observable.Throw<BleCharacteristicInfo>(new BleException($"{serviceUuid} {characteristicUuid} not found"));
    }

    public IObservable<BleServiceInfo> GetService(string serviceUuid) =>
        string.Equals(serviceUuid, ServiceUuid, StringComparison.OrdinalIgnoreCase) ? Observable.Return(_service) : Observable.Throw<BleServiceInfo>(new BleException($"{serviceUuid} not found"));
    public IObservable<IReadOnlyList<BleServiceInfo>> GetServices() => Observable.Return<IReadOnlyList<BleServiceInfo>>(new[] { _service });
    public IObservable<BleCharacteristicInfo> GetCharacteristic(string serviceUuid, string characteristicUuid) => Find(serviceUuid, characteristicUuid);
    public IObservable<IReadOnlyList<BleCharacteristicInfo>> GetCharacteristics(string serviceUuid) =>
        GetService(serviceUuid).Select(_ => (IReadOnlyList<BleCharacteristicInfo>)_characteristics.Values.ToList());

    public IObservable<BleCharacteristicResult> NotifyCharacteristic(string serviceUuid, string characteristicUuid, bool useIndicationsIfAvailable = true) =>
        Find(serviceUuid, characteristicUuid).SelectMany(characteristic => _notifications
            .Where(n => n.Uuid == characteristic.Uuid)
            .Select(n => new BleCharacteristicResult(characteristic with { IsNotifying = true }, BleCharacteristicEvent.Notification, n.Data)));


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
            OnAir(() => Received(characteristic.Uuid, write));
            return new BleCharacteristicResult(characteristic, withResponse ? BleCharacteristicEvent.Write : BleCharacteristicEvent.WriteWithoutResponse, data);
        });

    void Notify(string uuid, byte[] data)
    {
        if (Status == ConnectionState.Connected)
        {
            _notifications.OnNext((uuid, data));
        }
    }

    void Line(string line)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(line + "\r\n");
        foreach (var piece in bytes.Chunk(NotificationSize))
        {
            Notify(PicUuid, piece);
        }
    }

    void Received(string uuid, byte[] write)
    {
        if (write.Length == 0 || Status != ConnectionState.Connected)
        {
            return;
        }
        lock (_lock)
        {
            switch (uuid)
            {
                case Esp32Uuid:
                    Esp32(write);
                    break;
                case CanUuid:
                    Can(write);
                    break;
                case PicUuid:
                    Pic(Encoding.ASCII.GetString(write).TrimEnd('\r', '\n'));
                    break;
            }
        }
    }

    void Esp32(byte[] write)
    {
        if (write.Length < 2)
        {
            return;
        }
        byte command = write[0];
        byte index = write[1];
        if (index == End)
        {
            CommandList.Add(write);
            return;
        }
        if (index < Direct)
        {
            if (index == 0)
            {
                CommandList.Clear();
            }
            CommandList.Add(write);
            return;
        }
        switch (command)
        {
            case 0x09 when write.Length >= 16:
                Flash.Clear();
                Flash.AddRange(CommandList);
                RunAtStartup = write[15] == 3 || write[15] == 4;
                break;
            case 0x0A when write.Length >= 6:
                CanFilter.Clear();
                for (int i = 0; i < write[5]; i++)
                {
                    int at = i < 2 ? 6 + 4 * i : 17 + 4 * (i - 2);
                    if (at + 4 <= write.Length)
                    {
                        CanFilter.Add(BitConverter.ToUInt32(write, at));
                    }
                }
                break;
            case 0x0E:
                ProcessListRunning = false;
                break;
            case 0x0F:
                ProcessListRunning = true;
                break;
            case 0x10:
            case 0x11:
            case 0x12:
                CanSpeed = command == 0x10 ? "CANSpeed250K" : command == 0x11 ? "CANSpeed500K" : "CANSpeed1M";
                break;
            case 0xFA:
                CanOpen = true;
                break;
            case 0xFB:
                CanOpen = false;
                break;
        }
    }

    bool Passes(uint id) => CanFilter.Count == 0 || CanFilter.Contains(id);

    void Can(byte[] write)
    {
        if (!CanOpen || write.Length < 5)
        {
            return;
        }
        uint id = write[0] == 0 && write[1] == 0
            ? (uint)((write[2] << 8) | write[3])
            : (uint)((write[0] << 8) | write[1]);
        byte[] data = write.Skip(5).Take(write[4]).ToArray();
        foreach (var frame in Vehicle.Answer(id, data) ?? new List<byte[]>())
        {
            uint replyId = (uint)((frame[0] << 24) | (frame[1] << 16) | (frame[2] << 8) | frame[3]);
            if (Passes(replyId))
            {
                Notify(CanUuid, frame);
            }
        }
    }

    async void Broadcast(CancellationToken cancel)
    {
        while (!cancel.IsCancellationRequested)
        {
            OnAir(() =>
            {
                lock (_lock)
                {
                    if (CanOpen)
                    {
                        foreach (var (id, data) in Broadcasts.Where(b => Passes(b.Key)).ToList())
                        {
                            Notify(CanUuid, Vehicle.Frame(id, data));
                        }
                    }
                }
            });
            try
            {
                await Task.Delay(BroadcastPeriod, cancel);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    static string Number(float value) => value.ToString("0.#", CultureInfo.InvariantCulture);

    float Input(int index)
    {
        var gauge = Gauges[index];
        return gauge.Mode == 2 && index == 0 ? Vehicle.VehicleSpeed : gauge.Mode == 2 && index == 1 ? Vehicle.EngineRpm : gauge.Input;
    }

    /// <summary>
    /// The needle position for an input: the gauge's map, linear between its points, plus its offset.
    /// </summary>
    float Output(int index)
    {
        var map = Gauges[index].Map;
        float input = Input(index);
        float output = map[^1].Out;
        for (int i = 1; i < map.Count; i++)
        {
            if (input <= map[i].In)
            {
                output = map[i - 1].Out + (input - map[i - 1].In) * (map[i].Out - map[i - 1].Out) / (map[i].In - map[i - 1].In);
                break;
            }
        }
        return Math.Max(output, map[0].Out) + Gauges[index].Offset;
    }

    string GaugeLine(int index)
    {
        var gauge = Gauges[index];
        return $"GCO{index},{gauge.Name},{gauge.Mode},{gauge.Map.Count}," +
            string.Concat(gauge.Map.Select(p => $"{Number(p.In)},{Number(p.Out)},")) + $"{gauge.PresetNumber},{gauge.PresetName}";
    }

    string DataLine(int index) => $"GDO{index},1,{Number(Input(index))},{Number(Output(index))}";

    void Pic(string text)
    {
        if (text == "flush")
        {
            Line("Flushed");
            return;
        }
        if (text == "start live data" || text == "stop live data")
        {
            bool start = text == "start live data";
            if (start && !_live)
            {
                Live(_running.Token);
            }
            _live = start;
            return;
        }
        var fields = text.TrimStart('$').Split(',');
        string header = fields[0];
        int index = header.Length == 4 && header[3] >= '0' && header[3] <= '7' ? header[3] - '0' : -1;
        string Field(int i) => fields.Length > i ? fields[i].Trim() : "";
        switch (index < 0 ? "" : header[..3])
        {
            case "DCG":
            case "DCS":
                if (header == "DCS0" && Field(1) == "save")
                {
                    SavedGauges.Clear();
                    SavedGauges.AddRange(Enumerable.Range(0, Gauges.Count).Select(GaugeLine));
                }
                Line($"DCO0,{Serial},{Version},1,1,0,1,0");
                return;
            case "GCG":
                Line(GaugeLine(index));
                return;
            case "GCS":
                var gauge = Gauges[index];
                if (Field(1) == "preset" && int.TryParse(Field(2), out int preset))
                {
                    gauge.PresetNumber = preset;
                }
                else if (Field(1) == "offset" && float.TryParse(Field(2), NumberStyles.Float, CultureInfo.InvariantCulture, out float offset))
                {
                    gauge.Offset = offset;
                }
                else if (int.TryParse(Field(2), out int mode) && mode >= 0 && mode <= 4)
                {
                    gauge.Mode = mode;
                }
                Line(GaugeLine(index));
                return;
            case "GDS":
                if (float.TryParse(Field(2), NumberStyles.Float, CultureInfo.InvariantCulture, out float input))
                {
                    Gauges[index].Input = input;
                }
                Line(DataLine(index));
                return;
        }
        Line("Unknown command " + text);
    }

    async void Live(CancellationToken cancel)
    {
        while (!cancel.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(LivePeriod, cancel);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            OnAir(() =>
            {
                lock (_lock)
                {
                    for (int i = 0; i < Gauges.Count && _live; i++)
                    {
                        Line(DataLine(i));
                    }
                }
            });
            if (!_live)
            {
                return;
            }
        }
    }
}
