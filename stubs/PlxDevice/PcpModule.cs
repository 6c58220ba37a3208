// Stand-in for the PCP side of the PLX module: the tuner processors (main, and aux when fitted)
// that the app reaches through the BLE bridge with PCP frames, in the format described at the top
// of CANDeviceLibrary's PCPDevice. It holds the module's state (memory per address extension,
// device information, the feature command bank, DTCs, error log, DAQ values, ignition) and computes
// every reply from it, so writes change what later reads return.
using System.Text;
using CANDeviceLibrary;
using CANDeviceLibrary.Interfaces;
using static CANDeviceLibrary.PCPDevice;

namespace PlxDevice;

public class PcpModule
{
    public const uint MainId = 1;
    public const uint AuxId = 16;

    // Feature command ids with their own behaviour (a template names them in its "interfaces"
    // entries). Every other id is a plain value: a write id (bit 7 set) keeps the staged
    // (big-endian) value in the slot of id & 0x7F as a little-endian word, which the read id of
    // that slot returns.
    public const byte DtcReadId = 0x10;
    public const byte DtcClearId = 0x91;
    public const byte DaqStartId = 0x92;
    // Emissions readiness (SAE J1979 mode 01 PID 01 bytes A-D as bits 0-31): supported bits 8-10 and
    // 16-23, each with its incomplete bit at +4 and +8.
    public const byte ReadinessReadId = 0x11;
    public const byte DaqStopId = 0x93;
    // Manual DPF regen: a write of 1 starts it; the module then has the vehicle (VEHICLE_CTRL).
    public const byte RegenWriteId = 0x94;
    // TPMS options [options, settings, front, rear]: the module keeps its capability bits (options
    // 0x01-0x08) when the app writes its option bits.
    public const byte TpmsWriteId = 0xB3;
    // The power level the app writes (EEPROM word) takes effect at once: the status word reports it.
    public const uint PowerLevelWord = 0x40;
    public const uint PowerLevelStatusWord = 0x41;
    // The VP44 pump wire status word (EEPROM word) is the module's own reading, made when it is read.
    public const uint PumpWireWord = 0x55;

    // Command bank words on PCP_Dyno_Command: status, trigger, staged value, value slots
    // (slot n at word ValueSlotWord + n; SetMemory there presets what read id n returns).
    public const uint StatusWord = 0;
    public const uint TriggerWord = 1;
    public const uint StagedWord = 3;
    public const uint ValueSlotWord = 0x100;

    readonly object _lock = new();

    public PcpModule(int serialNumber = 11241966, bool hasAux = false, Vehicle vehicle = null)
    {
        Vehicle = vehicle ?? new Vehicle();
        Main = new PcpStation(this, new PCPDeviceInfo()
        {
            SerialNumber = serialNumber,
            Type = "32710",
            HardwareVersion = 2,
            BootloaderVersion = 3,
            FirmwareVersion = new[] { 6, 0 },
            FPGAVersion = new[] { 3, 0 },
            CalibrationVersion = new[] { 12, 0 },
            FPGAType = 3,
            HasDSPIC1 = true,
            dsPIC1Version = 5,
            dsPIC1BootloaderVersion = 1,
            HasDSPIC2 = true,
            dsPIC2Version = 2,
            dsPIC2BootloaderVersion = 1
        });
        if (hasAux)
        {
            Aux = new PcpStation(this, new PCPDeviceInfo()
            {
                SerialNumber = serialNumber,
                Type = "32710",
                HardwareVersion = 2,
                BootloaderVersion = 3,
                FirmwareVersion = new[] { 0, 4 },
                FPGAVersion = new[] { 0, 2 },
                CalibrationVersion = new[] { 0, 7 }
            });
        }
        SetMemory(Phaser_Types.ext.EXT_VIN_FIRST_EDITION, 0, Encoding.ASCII.GetBytes("1M8GDM9AXKP042788"));
    }

    public PcpStation Main { get; }
    public PcpStation Aux { get; }

    /// <summary>
    /// The vehicle the module sits in: its key is the module's power, its speed and RPM what the DAQ reports.
    /// </summary>
    public Vehicle Vehicle { get; }

    /// <summary>
    /// The power switch, the vehicle's key: with the ignition off the module is unpowered and answers nothing.
    /// </summary>
    public bool IgnitionOn { get => Vehicle.KeyOn; set => Vehicle.KeyOn = value; }

    /// <summary>
    /// Stored trouble codes, SAE J2012 two-byte form (0x012D = P012D).
    /// </summary>
    public List<ushort> DTCs { get; } = new() { 0x0128, 0x0420 };

    /// <summary>
    /// The VP44 injection pump's wire, which the module taps to read the pump: tapped on this vehicle.
    /// </summary>
    public bool PumpWireTapped { get; } = true;

    public string ErrorLog { get; set; } = "0001 Boost pressure sensor out of range\r\n0002 Injection timing limit reached\r\n";

    /// <summary>
    /// What the DAQ reports for each vehicle PID.
    /// </summary>
    public Dictionary<byte, float> PidValues { get; } = new() { { 0x05, 90f } };

    /// <summary>
    /// PIDs of the running DAQ list (set by a DaqStartId write).
    /// </summary>
    public List<byte> DaqPids { get; } = new();

    /// <summary>
    /// How long a manual regen runs unless the brake or the key off ends it.
    /// </summary>
    public TimeSpan RegenTime { get; set; } = TimeSpan.FromMinutes(30);

    /// <summary>
    /// The feature settings' start values (WiFi_Socket word index, value), the template's: a new
    /// calibration puts them back.
    /// </summary>
    public Dictionary<uint, byte[]> SettingDefaults { get; } = new();

    DateTime? _regenStart;
    Timer _regenWatch;

    /// <summary>
    /// The command bank's last result, fetched by INTERFACE_UPLOAD.
    /// </summary>
    internal byte[] Result { get; set; } = Array.Empty<byte>();

    /// <summary>
    /// One BLE write whose first byte is a ParallaxDevice command; the notifications to send back.
    /// </summary>
    public List<byte[]> Handle(byte[] write)
    {
        var replies = new List<byte[]>();
        if (write.Length < 6 || !IgnitionOn)
        {
            return replies;
        }
        uint id = (uint)((write[1] << 24) | (write[2] << 16) | (write[3] << 8) | write[4]);
        PcpStation station = id == MainId ? Main : id == AuxId ? Aux : null;
        if (station == null)
        {
            return replies;
        }
        byte[] payload = write[6..];
        lock (_lock)
        {
            switch (write[0])
            {
                case 4:
                    replies.Add(Notification(4, id, station.Command(payload)));
                    break;
                case 5:
                    replies.Add(Notification(5, id, station.FirstFrame(payload)));
                    break;
                case 6:
                    replies.Add(Notification(5, id, station.ConsecutiveFrame(payload)));
                    break;
                case 7:
                    byte[] block = station.NextBlock(payload[1]);
                    replies.Add(block == null
                        ? Notification(4, id, PcpStation.Reply(Errors.Syntax, 0))
                        : Notification(7, id, block.Length >= 4 ? block : block.Concat(new byte[4 - block.Length]).ToArray(), false));
                    break;
            }
        }
        return replies;
    }

    public void SetMemory(Phaser_Types.ext extension, uint address, byte[] data)
    {
        lock (_lock)
        {
            Main.Memory(extension).Write(address * PcpStation.Unit(extension), data);
        }
    }

    public byte[] GetMemory(Phaser_Types.ext extension, uint address, int count)
    {
        lock (_lock)
        {
            return Main.Memory(extension).Read(address * PcpStation.Unit(extension), count);
        }
    }

    /// <summary>
    /// Runs the command whose id was just written to the trigger word, and sets the status word.
    /// </summary>
    internal void RunCommand(PcpMemory bank, int stagedLength)
    {
        byte[] trigger = bank.Read(TriggerWord * 4, 4);
        byte id = trigger[3];
        var status = Phaser_Types.interface_status.Command_Success;
        if (id == 0 || trigger[0] != 0 || trigger[1] != 0 || trigger[2] != 0)
        {
            status = Phaser_Types.interface_status.Unknown_Command;
        }
        else if (_regenStart is { } start && DateTime.UtcNow - start >= TimeSpan.FromSeconds(1))
        {
            // The module has the vehicle for the regen: it takes no other command until that ends.
            status = Phaser_Types.interface_status.VEHICLE_CTRL;
        }
        else if ((id & 0x80) != 0)
        {
            byte[] staged = bank.Read(StagedWord * 4, stagedLength);
            switch (id)
            {
                case DtcClearId:
                    ClearDtcs();
                    break;
                case DaqStartId:
                    DaqPids.Clear();
                    DaqPids.AddRange(staged.Chunk(4).Select(pid => pid[^1]));
                    break;
                case DaqStopId:
                    DaqPids.Clear();
                    break;
                case RegenWriteId:
                    _regenStart = staged.Any(b => b != 0) ? DateTime.UtcNow : null;
                    _regenWatch ??= new Timer(_ => Regen(), null, 100, 100);
                    goto default;
                case TpmsWriteId:
                    staged[0] = (byte)(staged[0] & ~0x0F | bank.Read((ValueSlotWord + (uint)(id & 0x7F)) * 4 + 3, 1)[0] & 0x0F);
                    goto default;
                default:
                    bank.Write((ValueSlotWord + (uint)(id & 0x7F)) * 4, staged.Take(4).Reverse().ToArray());
                    break;
            }
            status = Phaser_Types.interface_status.Write_Success;
        }
        else if (id == DtcReadId)
        {
            Result = DTCs.SelectMany(code => new[] { (byte)(code >> 8), (byte)code }).ToArray();
        }
        else
        {
            Result = bank.Read((ValueSlotWord + id) * 4, 4);
        }
        bank.Write(StatusWord * 4, BitConverter.GetBytes((int)status));
    }

    /// <summary>
    /// Clears the trouble codes; as on a vehicle, every supported emissions monitor starts again
    /// (incomplete, not ready).
    /// </summary>
    internal void ClearDtcs()
    {
        DTCs.Clear();
        var bank = Main.Memory(Phaser_Types.ext.PCP_Dyno_Command);
        uint address = (ValueSlotWord + ReadinessReadId) * 4;
        int readiness = BitConverter.ToInt32(bank.Read(address, 4));
        readiness |= (readiness & 0x700) << 4 | (readiness & 0xFF0000) << 8;
        bank.Write(address, BitConverter.GetBytes(readiness));
    }

    /// <summary>
    /// A written EEPROM word: the power level is applied, so its status word follows.
    /// </summary>
    internal void SettingWritten(PcpMemory memory, long start)
    {
        if (start == PowerLevelWord * 4)
        {
            memory.Write(PowerLevelStatusWord * 4, memory.Read(PowerLevelWord * 4, 4));
        }
    }

    /// <summary>
    /// An EEPROM word about to be read: the pump wire status needs the engine running (1 while it is
    /// off), then reports the wire (2 tapped, 0 not tapped).
    /// </summary>
    internal void SettingRead(PcpMemory memory)
    {
        memory.Write(PumpWireWord * 4, BitConverter.GetBytes(Vehicle.EngineRpm == 0 ? 1 : PumpWireTapped ? 2 : 0));
    }

    /// <summary>
    /// A running manual regen, watched every 100 ms: the status word reports VEHICLE_CTRL from a
    /// second after the start (the write itself is acknowledged with Write_Success) until the brake,
    /// the key off or the regen's time ends it.
    /// </summary>
    void Regen()
    {
        lock (_lock)
        {
            if (_regenStart is not { } start)
            {
                return;
            }
            var bank = Main.Memory(Phaser_Types.ext.PCP_Dyno_Command);
            if (!IgnitionOn || Vehicle.BrakePressed || DateTime.UtcNow - start >= RegenTime)
            {
                _regenStart = null;
                _regenWatch.Dispose();
                _regenWatch = null;
                bank.Write(StatusWord * 4, BitConverter.GetBytes((int)Phaser_Types.interface_status.Command_Success));
            }
            else if (DateTime.UtcNow - start >= TimeSpan.FromSeconds(1))
            {
                bank.Write(StatusWord * 4, BitConverter.GetBytes((int)Phaser_Types.interface_status.VEHICLE_CTRL));
            }
        }
    }

    /// <summary>
    /// count bytes of DAQ data: the value of each listed PID as a little-endian float.
    /// </summary>
    internal byte[] DaqBlock(int count)
    {
        var block = new byte[count];
        for (int i = 0; i < DaqPids.Count && 4 * i + 4 <= count; i++)
        {
            float value = DaqPids[i] switch
            {
                0x0C => Vehicle.EngineRpm,
                0x0D => Vehicle.VehicleSpeed,
                _ => PidValues.GetValueOrDefault(DaqPids[i])
            };
            BitConverter.GetBytes(value).CopyTo(block, 4 * i);
        }
        return block;
    }

    /// <summary>
    /// [command &lt;&lt; 24 | id][data]: a CRM goes out as [8][error][CRM].
    /// </summary>
    static byte[] Notification(byte command, uint id, byte[] data, bool isReply = true)
    {
        uint replyId = ((uint)command << 24) | id;
        var header = new byte[] { (byte)(replyId >> 24), (byte)(replyId >> 16), (byte)(replyId >> 8), (byte)replyId };
        return isReply ? header.Concat(new byte[] { 8, data[1] }).Concat(data).ToArray() : header.Concat(data).ToArray();
    }
}
