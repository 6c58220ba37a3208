// Stand-in for one processor of the PLX module behind a PCP CAN id (main or aux): its memory per
// address extension, memory transfer address, flash erase/program/verify with the module's Salsa20
// key, block transfers and device information, answering PCP commands as PCPDevice sends them.
using System.Text;
using CANDeviceLibrary;
using CANDeviceLibrary.Interfaces;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using static CANDeviceLibrary.PCPDevice;
using ext = CANDeviceLibrary.Phaser_Types.ext;

namespace PlxDevice;

public class PcpStation
{
    // The module's flash key and IV (the bootloader decrypts program data with them).
    static readonly byte[] Key = Encoding.UTF8.GetBytes("SALSA20_KEY_PLACEHOLDER_32BYTES!");
    static readonly byte[] IV = Encoding.UTF8.GetBytes("IV_PLACE");
    // Largest image a header may claim (the size of the XMC's flash).
    const int MaxImage = 0x1000000;

    readonly PcpModule _module;
    readonly Dictionary<ext, PcpMemory> _memories = new();
    readonly Salsa20Engine _decrypt = new();
    ext _mtaExtension;
    long _mta;
    byte[] _upload;
    int _uploadPosition;
    Download _download;

    class Download
    {
        public Commands Command;
        public byte Counter;
        public int Total;
        public int Received;
        public long Start;
    }

    public PcpStation(PcpModule module, PCPDeviceInfo info)
    {
        _module = module;
        Info = info;
        // The calibration the module left the factory with: its bytes from 64, their length at
        // byte 40 and CRC at byte 36 (the header Verify checks); its first word is its version
        // (this station's entry of CalibrationVersion, the other one is 0).
        byte[] calibration = BitConverter.GetBytes(info.CalibrationVersion.Max()).Concat(Enumerable.Range(0, 252).Select(i => (byte)(i * 7 + 3))).ToArray();
        Memory(ext.EEPROM).Write(36, BitConverter.GetBytes(Crc32(calibration)));
        Memory(ext.EEPROM).Write(40, BitConverter.GetBytes(calibration.Length));
        Memory(ext.EEPROM).Write(64, calibration);
    }

    public PCPDeviceInfo Info { get; }

    /// <summary>
    /// Set by PROGRAM_START/BOOT, cleared by PROGRAM_RESET.
    /// </summary>
    public bool InBootloader { get; private set; }

    /// <summary>
    /// Bytes per address: the word-addressed extensions take 4.
    /// </summary>
    public static uint Unit(ext extension)
    {
        return extension is ext.EEPROM or ext.Template or ext.WiFi_Socket or ext.PCP_Dyno_Command ? 4u : 1u;
    }

    /// <summary>
    /// The memory behind an extension; both FPGA routes reach the FPGA flash.
    /// </summary>
    public PcpMemory Memory(ext extension)
    {
        if (extension is ext.LDPC_Lead_New or ext.LDPC_FPGA)
        {
            extension = ext.FPGA;
        }
        if (!_memories.TryGetValue(extension, out var memory))
        {
            memory = _memories[extension] = new PcpMemory();
        }
        return memory;
    }

    public static byte[] Reply(Errors error, byte counter, params byte[] data)
    {
        var crm = new byte[8];
        crm[0] = 0xFF;
        crm[1] = (byte)error;
        crm[2] = counter;
        Array.Copy(data, 0, crm, 3, Math.Min(data.Length, 5));
        return crm;
    }

    internal byte[] Command(byte[] cro)
    {
        var command = (Commands)cro[0];
        byte counter = cro[1];
        byte[] p = cro[2..];
        switch (command)
        {
            case Commands.CONNECT:
            case Commands.RESET_EXTENSION:
                break;
            case Commands.SET_MTA:
                if (!Enum.IsDefined((ext)p[1]))
                {
                    return Reply(Errors.OutOfRange, counter);
                }
                _mtaExtension = (ext)p[1];
                _mta = BigEndian(p, 2) * Unit(_mtaExtension);
                break;
            case Commands.DNLOAD:
                if (p[0] < 1 || p[0] > 5)
                {
                    return Reply(Errors.Syntax, counter);
                }
                Write(p[1..(1 + p[0])]);
                Written(_mta - p[0], p[0]);
                break;
            case Commands.SHORT_UP:
                var extension = (ext)p[1];
                if (extension == ext.WiFi_Socket)
                {
                    _module.SettingRead(Memory(extension));
                }
                return Reply(Errors.Acknowledge, counter, Memory(extension).Read(BigEndian(p, 2) * Unit(extension), p[0]));
            case Commands.BUILD_CHKSUM:
                uint crc = BigEndian(p, 0);
                var memory = Memory(_mtaExtension);
                if (crc == 0 ? !Verify(_mtaExtension) : Crc32(memory.Programmed.ToArray()) != crc)
                {
                    return Reply(Errors.VerifyFailed, counter);
                }
                break;
            case Commands.CLEAR_MEMORY:
                Memory((ext)p[0]).Erase((int)BigEndian(p, 1));
                _decrypt.Init(false, new ParametersWithIV(new KeyParameter(Key), IV));
                break;
            case Commands.EXCHANGE_ID:
                Ready(InfoRecord());
                return Reply(Errors.Acknowledge, counter, (byte)_upload.Length);
            case Commands.PROGRAM_START:
            case Commands.PROGRAM_BOOT:
                InBootloader = true;
                break;
            case Commands.PROGRAM_RESET:
                InBootloader = false;
                Verify(ext.FPGA);   // on restart the FPGA loads (and checks) the image in its flash
                break;
            case Commands.VERIFY_EXTENSION:
                if (!Verify((ext)p[0]))
                {
                    return Reply(Errors.VerifyFailed, counter);
                }
                break;
            case Commands.TRANSFER_SIZE:
                uint length = BigEndian(p, 0);
                if (length == 0)
                {
                    return Reply(Errors.OutOfRange, counter);
                }
                int frames = (int)Math.Min(16, (length + 127) / 128);
                return Reply(Errors.Acknowledge, counter, 0, (byte)frames, 0, 128);
            case Commands.BLOCK_UPLOAD:
                int count = (int)BigEndian(p, 0);
                Ready(Memory(_mtaExtension).Read(_mta, count));
                _mta += count;
                break;
            case Commands.INTERFACE_UPLOAD:
                Ready(p[0] == 0 ? _module.Result : _module.DaqBlock((p[1] << 8) | p[2]));
                return Reply(Errors.Acknowledge, counter, (byte)(_upload.Length >> 8), (byte)_upload.Length);
            case Commands.COMPONENT_STATE:
                return Reply(Errors.Acknowledge, counter, 0);
            case Commands.CLEAR_DTC:
                _module.ClearDtcs();
                break;
            case Commands.READ_ERROR_LOG:
                Ready(Encoding.UTF8.GetBytes(_module.ErrorLog));
                _module.ErrorLog = "";
                return Reply(Errors.Acknowledge, counter, (byte)(_upload.Length >> 24), (byte)(_upload.Length >> 16), (byte)(_upload.Length >> 8), (byte)_upload.Length);
            default:
                return Reply(Errors.UnknownCommand, counter);
        }
        return Reply(Errors.Acknowledge, counter);
    }

    /// <summary>
    /// First frame of a block download: [command][counter][length u32][flag][0]. Flash data
    /// (PROGRAM) needs an erased extension with room for it.
    /// </summary>
    internal byte[] FirstFrame(byte[] header)
    {
        var command = (Commands)header[0];
        byte counter = header[1];
        int total = (int)BigEndian(header, 2);
        if (command != Commands.DNLOAD && command != Commands.PROGRAM)
        {
            return Reply(Errors.UnknownCommand, counter);
        }
        if (command == Commands.PROGRAM)
        {
            var memory = Memory(_mtaExtension);
            if (memory.ErasedSize < 0)
            {
                return Reply(Errors.AccessDenied, counter);
            }
            if (memory.Programmed.Count + total > memory.ErasedSize)
            {
                return Reply(Errors.OutOfRange, counter);
            }
        }
        _download = new Download() { Command = command, Counter = counter, Total = total, Start = _mta };
        return Reply(Errors.Acknowledge, counter);
    }

    internal byte[] ConsecutiveFrame(byte[] frame)
    {
        if (_download == null)
        {
            return Reply(Errors.Syntax, 0);
        }
        var download = _download;
        byte[] data = frame.Take(download.Total - download.Received).ToArray();
        if (download.Command == Commands.PROGRAM)
        {
            _decrypt.ProcessBytes(data, 0, data.Length, data, 0);
            Memory(_mtaExtension).Programmed.AddRange(data);
        }
        Write(data);
        download.Received += data.Length;
        if (download.Received == download.Total)
        {
            _download = null;
            Written(download.Start, download.Total);
        }
        return Reply(Errors.Acknowledge, download.Counter);
    }

    /// <summary>
    /// The next n readied bytes (fewer at the end); null when nothing is readied.
    /// </summary>
    internal byte[] NextBlock(int n)
    {
        if (_upload == null)
        {
            return null;
        }
        byte[] block = _upload.Skip(_uploadPosition).Take(n).ToArray();
        _uploadPosition += block.Length;
        if (_uploadPosition >= _upload.Length)
        {
            _upload = null;
        }
        return block;
    }

    void Ready(byte[] data)
    {
        _upload = data;
        _uploadPosition = 0;
    }

    void Write(byte[] data)
    {
        Memory(_mtaExtension).Write(_mta, data);
        _mta += data.Length;
    }

    /// <summary>
    /// A finished write: one that reaches the command bank's trigger word runs the command.
    /// </summary>
    void Written(long start, int length)
    {
        if (_mtaExtension == ext.WiFi_Socket)
        {
            _module.SettingWritten(Memory(ext.WiFi_Socket), start);
        }
        if (_mtaExtension != ext.PCP_Dyno_Command)
        {
            return;
        }
        var bank = Memory(ext.PCP_Dyno_Command);
        if (start == PcpModule.StagedWord * 4)
        {
            bank.StagedLength = length;
        }
        if (start <= PcpModule.TriggerWord * 4 && start + length > PcpModule.TriggerWord * 4)
        {
            _module.RunCommand(bank, bank.StagedLength);
        }
    }

    /// <summary>
    /// The check of the image at the MTA (below); an image that passes is the one the processor runs,
    /// so the station reports its version: the word after the XMC header, the first calibration
    /// word (at the MTA), the first word programmed into the FPGA or a dsPIC.
    /// </summary>
    bool Verify(ext extension)
    {
        var memory = Memory(extension);
        if (!Check(extension))
        {
            return false;
        }
        if (!memory.Touched)
        {
            return true;
        }
        int station = this == _module.Main ? 0 : 1;
        byte[] word = extension == ext.Main ? memory.Read(_mta + 524, 4) : extension == ext.EEPROM ? memory.Read(_mta, 4) : memory.Programmed.Take(4).ToArray();
        int version = BitConverter.ToInt32(word);
        switch (extension)
        {
            case ext.Main:
                Info.FirmwareVersion[station] = version;
                break;
            case ext.EEPROM:
                if (version != Info.CalibrationVersion[station])
                {
                    // A new calibration: the feature settings start over from its defaults.
                    _memories.Remove(ext.WiFi_Socket);
                    foreach (var (address, value) in _module.SettingDefaults)
                    {
                        Memory(ext.WiFi_Socket).Write(address * Unit(ext.WiFi_Socket), value);
                    }
                }
                Info.CalibrationVersion[station] = version;
                break;
            case ext.FPGA:
                Info.FPGAVersion[station] = version;
                break;
            case ext.LDPC_Lead:
                Info.dsPIC1Version = version;
                break;
            case ext.LDPC_Follower:
                Info.dsPIC2Version = version;
                break;
        }
        return true;
    }

    /// <summary>
    /// CRC check of the image at the MTA. An extension not erased or written since power-up holds
    /// its factory image, which is good. Main: the XMC application header at 512 (length, CRC of
    /// the first 512 bytes, CRC of the rest); EEPROM: length at byte 40 and CRC at byte 36 of the
    /// data from the MTA; the others: all the erased size programmed.
    /// </summary>
    bool Check(ext extension)
    {
        var memory = Memory(extension);
        if (!memory.Touched)
        {
            return true;
        }
        switch (extension)
        {
            case ext.Main:
                int length = BitConverter.ToInt32(memory.Read(_mta + 512, 4));
                return length >= 12 && length <= MaxImage &&
                    Crc32(memory.Read(_mta, 512)) == BitConverter.ToUInt32(memory.Read(_mta + 516, 4)) &&
                    Crc32(memory.Read(_mta + 524, length - 12)) == BitConverter.ToUInt32(memory.Read(_mta + 520, 4));
            case ext.EEPROM:
                int count = BitConverter.ToInt32(memory.Read(40, 4));
                return count >= 0 && count <= MaxImage && Crc32(memory.Read(_mta, count)) == BitConverter.ToUInt32(memory.Read(36, 4));
            default:
                return memory.Programmed.Count == memory.ErasedSize;
        }
    }

    byte[] InfoRecord()
    {
        var record = new List<byte>();
        foreach (int value in new[] { Info.SerialNumber, Info.HardwareVersion, Info.BootloaderVersion }
            .Concat(Info.FirmwareVersion).Concat(Info.FPGAVersion).Concat(Info.CalibrationVersion)
            .Concat(new[] { Info.FPGAType, (Info.HasDSPIC1 ? 1 : 0) | (Info.HasDSPIC2 ? 2 : 0),
                Info.dsPIC1Version, Info.dsPIC1BootloaderVersion, Info.dsPIC2Version, Info.dsPIC2BootloaderVersion }))
        {
            record.AddRange(BitConverter.GetBytes(value));
        }
        record.AddRange(Encoding.ASCII.GetBytes(Info.Type));
        return record.ToArray();
    }

    static uint BigEndian(byte[] bytes, int offset)
    {
        return (uint)((bytes[offset] << 24) | (bytes[offset + 1] << 16) | (bytes[offset + 2] << 8) | bytes[offset + 3]);
    }

    /// <summary>
    /// CRC-32 (IEEE 802.3, reflected, as the XMC's FCE computes it).
    /// </summary>
    static uint Crc32(byte[] data)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte b in data)
        {
            crc ^= b;
            for (int bit = 0; bit < 8; bit++)
            {
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
        }
        return ~crc;
    }
}

/// <summary>
/// Stand-in for one memory of the module (sparse; erased bytes read 0, as XMC flash erases to 0)
/// with its programming state.
/// </summary>
public class PcpMemory
{
    const int PageSize = 4096;
    readonly Dictionary<long, byte[]> _pages = new();

    /// <summary>
    /// Erased or written since power-up (else it holds its good factory image).
    /// </summary>
    public bool Touched { get; private set; }

    /// <summary>
    /// Bytes the last erase made room for; -1 before any erase.
    /// </summary>
    public int ErasedSize { get; private set; } = -1;

    /// <summary>
    /// Flash data programmed since the last erase, decrypted, in order.
    /// </summary>
    public List<byte> Programmed { get; } = new();

    internal int StagedLength { get; set; } = 4;

    public void Erase(int size)
    {
        _pages.Clear();
        Programmed.Clear();
        ErasedSize = size;
        Touched = true;
    }

    public void Write(long address, byte[] data)
    {
        for (int i = 0; i < data.Length; i++)
        {
            long at = address + i;
            if (!_pages.TryGetValue(at / PageSize, out var page))
            {
                page = _pages[at / PageSize] = new byte[PageSize];
            }
            page[at % PageSize] = data[i];
        }
        Touched = true;
    }

    public byte[] Read(long address, int count)
    {
        var data = new byte[count];
        for (int i = 0; i < count; i++)
        {
            long at = address + i;
            if (_pages.TryGetValue(at / PageSize, out var page))
            {
                data[i] = page[at % PageSize];
            }
        }
        return data;
    }
}
