using System.Diagnostics;
using System.Text;
using CANDeviceLibrary.Interfaces;
using CANInterfaces;
using Salsa20LibraryCS;
using static CANDeviceLibrary.Phaser_Types;

namespace CANDeviceLibrary
{
    /*
     * PCP, the module's command protocol, in the style of CAN calibration protocols. It travels
     * through an ICANDevice (ParallaxDevice over BLE) addressed by the CAN id of the selected
     * module (Tx/Rx address lists, DeviceIndex 0 = main, 1 = aux).
     *
     * Command (CRO), 8 bytes, sent as a single message (Block N_PCI_SF, Length 8):
     *     [command][counter][p0 .. p5]                 counter: +1 per command, echoed in the reply
     * Reply (CRM), the 8 bytes ICANDevice.Read returns:
     *     [0xFF][error][counter][d0 .. d4]             error 0 = acknowledge, else an Errors code
     *     On the wire a reply is [command << 24 | CAN id, u32][8][error][CRM], command being that of
     *     the frame answered (5 for every block download frame, so ParallaxDevice keeps the CRM);
     *     every frame gets one reply, of 4 data bytes at least (ParallaxDevice reads byte 3).
     *     No reply at all: the module is unpowered (ignition off) or absent (no aux).
     * Multi-byte numbers in parameters are big-endian; addresses are in the unit of their address
     * extension (bytes for Main, FPGA and the LDPC targets; 4-byte words for EEPROM, Template,
     * WiFi_Socket and PCP_Dyno_Command). Ints and floats in memory are little-endian; the
     * command bank's staged value is big-endian and its results little-endian.
     *
     * Commands (p = parameters, d = reply data):
     *   CONNECT          01  p0 station (CAN id)
     *   SET_MTA          02  p0 0, p1 ext, p2..5 address         sets the memory transfer address
     *   DNLOAD           03  p0 n (1..5), p1.. data              writes at the MTA, MTA += n
     *   BUILD_CHKSUM     0E  p0..3 CRC-32 of the bytes programmed since CLEAR_MEMORY (0: check the
     *                        application at the MTA by its own header, as VERIFY_EXTENSION)
     *   SHORT_UP         0F  p0 n, p1 ext, p2..5 address -> d0.. data   (MTA unchanged)
     *   CLEAR_MEMORY     10  p0 ext, p1..4 size                  erase before programming
     *   EXCHANGE_ID      17  -> d0 length; the device information record is ready for block upload
     *   PROGRAM          18  first frame of a block download of Salsa20-encrypted flash data
     *   PROGRAM_START    20  p0 ext    enter the bootloader for ext
     *   PROGRAM_BOOT     21  p0 ext    run the bootloader
     *   PROGRAM_RESET    22  p0 ext    leave the bootloader, reset the program-good flag, restart
     *   VERIFY_EXTENSION 23  p0 ext    CRC check of the image at the MTA against its header
     *   RESET_EXTENSION  24  p0 ext    restart the processor behind ext
     *   TRANSFER_SIZE    25  p0..3 length -> d0..1 X frames per block, d2..3 Y bytes per frame
     *   BLOCK_UPLOAD     26  p0..3 count; count bytes from the MTA are ready for block upload
     *   INTERFACE_UPLOAD 27  p0 0 -> d0..1 length of the command bank's last result, ready for
     *                        block upload; p0 1, p1..2 count: count bytes of the DAQ block
     *   COMPONENT_STATE  28  -> d0 0 idle, 1 busy (the command bank)
     *   CLEAR_DTC        29
     *   READ_ERROR_LOG   2A  -> d0..3 length; the log text is ready for block upload and cleared
     * Block download (DNLOAD or PROGRAM of more data): a first frame (N_PCI_FF) holding the CRO
     *     [command][counter][total length u32][flag][0] (flag 1: new FPGA route), then consecutive
     *     frames (N_PCI_CF) of raw data, 8 bytes each, or MaxBlockBytes when DownloadLargeByteBlocks
     *     (all but the last a multiple of 8), UseProgram set for PROGRAM. Each frame gets a CRM with
     *     the first frame's counter; the one to the last frame tells how the write went.
     *     ProgramBlocks sends blocks of X frames of Y bytes (TRANSFER_SIZE), each a block download.
     * Block upload: after the CRM that readied the data, flow-control frames (N_PCI_FC)
     *     [0x30][n] each fetch the next n (<= MaxBlockBytes) bytes, returned by ReadBlocks
     *     (padded with zeros to 4 bytes at least).
     * Feature command bank (ext PCP_Dyno_Command, words): word 0 status (interface_status), word 1
     *     trigger {0,0,0,ID}, word 3 on the staged value; writing the trigger runs command ID.
     * Timeouts: each reply is awaited Timeout ms (the caller raises it for erasing); calls report
     *     failure as false, null or -1, and the reason through IncludeTextMessage.
     */
    /// <summary>
    /// The module's protocol client: every call becomes PCP commands and replies through an
    /// ICANDevice.
    /// </summary>
    public class PCPDevice : IPCPDevice
    {
        public enum DeviceIndex
        {
            Main = 0,
            Aux = 1
        }

        public enum AddressIndex
        {
            Request = 0,
            Response = 1
        }

        public enum Commands : byte
        {
            CONNECT = 0x01,
            SET_MTA = 0x02,
            DNLOAD = 0x03,
            BUILD_CHKSUM = 0x0E,
            SHORT_UP = 0x0F,
            CLEAR_MEMORY = 0x10,
            EXCHANGE_ID = 0x17,
            PROGRAM = 0x18,
            PROGRAM_START = 0x20,
            PROGRAM_BOOT = 0x21,
            PROGRAM_RESET = 0x22,
            VERIFY_EXTENSION = 0x23,
            RESET_EXTENSION = 0x24,
            TRANSFER_SIZE = 0x25,
            BLOCK_UPLOAD = 0x26,
            INTERFACE_UPLOAD = 0x27,
            COMPONENT_STATE = 0x28,
            CLEAR_DTC = 0x29,
            READ_ERROR_LOG = 0x2A
        }

        public enum Errors : byte
        {
            Acknowledge = 0x00,
            Busy = 0x10,
            UnknownCommand = 0x30,
            Syntax = 0x31,
            OutOfRange = 0x32,
            AccessDenied = 0x33,
            NotAvailable = 0x36,
            VerifyFailed = 0x40
        }

        /// <summary>
        /// Layout of the device information record (EXCHANGE_ID): little-endian ints at these
        /// offsets, then the type text (ASCII) to the end.
        /// </summary>
        public enum InfoOffsets
        {
            SerialNumber = 0,
            HardwareVersion = 4,
            BootloaderVersion = 8,
            FirmwareVersion = 12,
            FPGAVersion = 20,
            CalibrationVersion = 28,
            FPGAType = 36,
            DSPICFlags = 40,
            dsPIC1Version = 44,
            dsPIC1BootloaderVersion = 48,
            dsPIC2Version = 52,
            dsPIC2BootloaderVersion = 56,
            Type = 60
        }

        private ICANDevice _device;
        private Action<string> _userFeedbackAction;
        private Action<int> _progressAction;
        private readonly List<uint> _txAddresses = new List<uint>();
        private readonly List<uint> _rxAddresses = new List<uint>();
        private int _deviceIndex;
        private byte _counter;
        private bool _downloadLargeByteBlocks;
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);

        public string UserFeedbackAction { set { _userFeedbackAction?.Invoke(value); } }
        public Action<int> ProgressAction { set { _progressAction = value; } }
        public Action<string> IncludeTextMessage { get; set; }
        public int Timeout { get; set; } = 2000;
        uint IPCPDevice.DeviceIndex { get => (uint)_deviceIndex; set => _deviceIndex = (int)value; }
        public int DeviceCount => _txAddresses.Count;

        public bool DownloadLargeByteBlocks
        {
            get => _downloadLargeByteBlocks;
            set
            {
                _downloadLargeByteBlocks = value;
                if (_device != null)
                {
                    _device.DownloadLargeByteBlocks = value;
                }
            }
        }

        public bool RequiresDisconnectForSwitchDevice { get; set; }
        public int TemplateVersion { get; set; }
        public List<PCPDeviceInfo> DeviceInfo { get; set; } = new List<PCPDeviceInfo>();

        /// <summary>
        /// Text for the command bank's error statuses (and -1, no answer).
        /// </summary>
        public Dictionary<int, string> InterfaceErrors { get; } = new Dictionary<int, string>()
        {
            { -1, "The module did not answer." },
            { (int)interface_status.Unknown_Command, "The module does not know this command." }
        };

        private uint TxId => _txAddresses[_deviceIndex];
        private uint RxId => _rxAddresses[_deviceIndex];
        private int FrameBytes => _downloadLargeByteBlocks ? _device.MaxBlockBytes : 8;

        public void ClearTxAddresses() => _txAddresses.Clear();
        public void ClearRxAddresses() => _rxAddresses.Clear();
        public void AddTxAddress(uint address) => _txAddresses.Add(address);
        public void AddRxAddress(uint address) => _rxAddresses.Add(address);

        /// <summary>
        /// Takes the link at once (callers do not always await this), then initializes it.
        /// </summary>
        public async Task<string> InitializeAsync(string devicePath, ICANDevice device, Action<string> userFeedbackAction)
        {
            _device = device;
            _userFeedbackAction = userFeedbackAction;
            _device.DownloadLargeByteBlocks = _downloadLargeByteBlocks;
            return await _device.InitializeAsync(devicePath, IncludeTextMessage, 0, 0, userFeedbackAction);
        }

        public bool CommandDisconnect()
        {
            return _device?.CommandDisconnect() ?? false;
        }

        /// <summary>
        /// Returns null when the index names a registered module, else the reason.
        /// </summary>
        public string SwitchDevice(int index)
        {
            if (index < 0 || index >= _txAddresses.Count || index >= _rxAddresses.Count)
            {
                return $"No module at index {index}";
            }
            _deviceIndex = index;
            return null;
        }

        public Task KickstartDeviceComms()
        {
            return Locked(() => Command(Commands.CONNECT, Timeout, (byte)TxId));
        }

        public Task<PCPDeviceInfo> GetDeviceInformation()
        {
            return Locked(async () =>
            {
                var crm = await Command(Commands.EXCHANGE_ID, Timeout);
                byte[] record = crm == null ? null : await BlockUpload(crm[3], Timeout, null);
                if (record == null)
                {
                    return null;
                }
                int Int(InfoOffsets offset, int index = 0) => BitConverter.ToInt32(record, (int)offset + 4 * index);
                int flags = Int(InfoOffsets.DSPICFlags);
                return new PCPDeviceInfo()
                {
                    SerialNumber = Int(InfoOffsets.SerialNumber),
                    HardwareVersion = Int(InfoOffsets.HardwareVersion),
                    BootloaderVersion = Int(InfoOffsets.BootloaderVersion),
                    FirmwareVersion = new int[] { Int(InfoOffsets.FirmwareVersion), Int(InfoOffsets.FirmwareVersion, 1) },
                    FPGAVersion = new int[] { Int(InfoOffsets.FPGAVersion), Int(InfoOffsets.FPGAVersion, 1) },
                    CalibrationVersion = new int[] { Int(InfoOffsets.CalibrationVersion), Int(InfoOffsets.CalibrationVersion, 1) },
                    FPGAType = Int(InfoOffsets.FPGAType),
                    HasDSPIC1 = (flags & 1) != 0,
                    HasDSPIC2 = (flags & 2) != 0,
                    dsPIC1Version = Int(InfoOffsets.dsPIC1Version),
                    dsPIC1BootloaderVersion = Int(InfoOffsets.dsPIC1BootloaderVersion),
                    dsPIC2Version = Int(InfoOffsets.dsPIC2Version),
                    dsPIC2BootloaderVersion = Int(InfoOffsets.dsPIC2BootloaderVersion),
                    Type = Encoding.ASCII.GetString(record, (int)InfoOffsets.Type, record.Length - (int)InfoOffsets.Type)
                };
            });
        }

        public Task<bool> SetMTA(ext extension, int address)
        {
            return Locked(() => SetMTACore(extension, (uint)address));
        }

        public Task<bool> ProgramStart(ext extension) => Succeeds(Commands.PROGRAM_START, (byte)extension);
        public Task<bool> ProgramBoot(ext extension) => Succeeds(Commands.PROGRAM_BOOT, (byte)extension);
        public Task<bool> ProgramReset(ext extension = ext.Main) => Succeeds(Commands.PROGRAM_RESET, (byte)extension);
        public Task<bool> VerifyExtension(ext extension) => Succeeds(Commands.VERIFY_EXTENSION, (byte)extension);
        public Task<bool> ResetExtension(ext extension) => Succeeds(Commands.RESET_EXTENSION, (byte)extension);
        public Task<bool> ProgramClear(ext extension, int size) => Succeeds(Commands.CLEAR_MEMORY, Concat(new byte[] { (byte)extension }, BigEndian((uint)size)));
        public Task<bool> Verify(uint crc) => Succeeds(Commands.BUILD_CHKSUM, BigEndian(crc));
        public Task<bool> ClearDTCs() => Succeeds(Commands.CLEAR_DTC);

        /// <summary>
        /// Writes at the MTA of the last SetMTA (its extension, not this one's, is the target):
        /// flash data (useProgram, encrypted by the caller) or plain data.
        /// </summary>
        public Task<bool> Program(byte[] data, bool useProgram, ext extension = ext.Main)
        {
            return Locked(() => BlockDownload(useProgram ? Commands.PROGRAM : Commands.DNLOAD, data, FrameBytes, 0, _progressAction));
        }

        /// <summary>
        /// (X &lt;&lt; 16) | Y: the module takes blocks of X frames of Y bytes; 0 when it refuses.
        /// </summary>
        public Task<int> TransferSize(int length)
        {
            return Locked(async () =>
            {
                var crm = await Command(Commands.TRANSFER_SIZE, Timeout, BigEndian((uint)length));
                return crm == null ? 0 : (crm[3] << 24) | (crm[4] << 16) | (crm[5] << 8) | crm[6];
            });
        }

        /// <summary>
        /// Programs data at the MTA in blocks of blockSizeX frames of blockSizeY bytes, encrypted
        /// with the Salsa20 key stream the caller set up when useSalsa.
        /// </summary>
        public Task<bool> ProgramBlocks(byte[] data, int blockSizeX, int blockSizeY, bool useSalsa, bool newFpga)
        {
            return Locked(async () =>
            {
                var bytes = (byte[])data.Clone();
                if (useSalsa)
                {
                    Salsa20.EncryptBytes(bytes, true);
                }
                int blockBytes = blockSizeX * blockSizeY;
                for (int offset = 0; offset < bytes.Length; offset += blockBytes)
                {
                    var block = bytes.Skip(offset).Take(blockBytes).ToArray();
                    if (!await BlockDownload(useSalsa ? Commands.PROGRAM : Commands.DNLOAD, block, blockSizeY, newFpga ? (byte)1 : (byte)0, null))
                    {
                        return false;
                    }
                    _progressAction?.Invoke((offset + block.Length) * 100 / bytes.Length);
                }
                return true;
            });
        }

        /// <summary>
        /// count elements of elementSize bytes from address; null on failure.
        /// </summary>
        public Task<byte[]> Upload(ext extension, uint address, uint count, int elementSize = 4)
        {
            return UploadLargeBlocks(extension, address, (int)count * elementSize);
        }

        /// <summary>
        /// One word; -1 when the module does not answer.
        /// </summary>
        public Task<int> UploadInt(ext extension, int address)
        {
            return Locked(async () =>
            {
                var word = await ShortUpload(extension, address);
                return word == null ? -1 : BitConverter.ToInt32(word);
            });
        }

        public Task<float> UploadFloat(ext extension, int address)
        {
            return Locked(async () =>
            {
                var word = await ShortUpload(extension, address);
                return word == null ? -1 : BitConverter.ToSingle(word);
            });
        }

        public async Task<List<int>> UploadIntList(ext extension, int address, int count)
        {
            var bytes = await UploadLargeBlocks(extension, (uint)address, count * 4);
            return bytes?.Chunk(4).Select(word => BitConverter.ToInt32(word)).ToList();
        }

        public async Task<List<float>> UploadFloatList(ext extension, int address, int count)
        {
            var bytes = await UploadLargeBlocks(extension, (uint)address, count * 4);
            return bytes?.Chunk(4).Select(word => BitConverter.ToSingle(word)).ToList();
        }

        /// <summary>
        /// byteCount bytes from address by block upload; null on failure.
        /// </summary>
        public Task<byte[]> UploadLargeBlocks(ext extension, uint address, int byteCount)
        {
            return Locked(async () =>
            {
                if (await SetMTACore(extension, address) &&
                    await Command(Commands.BLOCK_UPLOAD, Timeout, BigEndian((uint)byteCount)) != null)
                {
                    return await BlockUpload(byteCount, Timeout, null);
                }
                return null;
            });
        }

        /// <summary>
        /// Writes the bytes as given at address: up to 5 in one DNLOAD, more by block download.
        /// </summary>
        public Task<bool> Download(ext extension, int address, byte[] data)
        {
            return Locked(async () =>
            {
                if (!await SetMTACore(extension, (uint)address))
                {
                    return false;
                }
                if (data.Length <= 5)
                {
                    return await Command(Commands.DNLOAD, Timeout, Concat(new byte[] { (byte)data.Length }, data)) != null;
                }
                return await BlockDownload(Commands.DNLOAD, data, FrameBytes, 0, null);
            });
        }

        public Task<bool> Download(ext extension, int address, int value)
        {
            return Download(extension, address, BitConverter.GetBytes(value));
        }

        /// <summary>
        /// Big-endian when staged for the command bank, as WriteInt stages ints; else a memory word.
        /// </summary>
        public Task<bool> Download(ext extension, int address, float value)
        {
            var bytes = BitConverter.GetBytes(value);
            return Download(extension, address, extension == ext.PCP_Dyno_Command ? bytes.Reverse().ToArray() : bytes);
        }

        /// <summary>
        /// Polls the command bank until it is idle (true) or timeout passes (false).
        /// </summary>
        public async Task<bool> WaitForComponent(int timeout)
        {
            var watch = Stopwatch.StartNew();
            do
            {
                var crm = await Locked(() => Command(Commands.COMPONENT_STATE, Math.Min(Timeout, timeout)));
                if (crm != null && crm[3] == 0)
                {
                    return true;
                }
                await Task.Delay(50);
            }
            while (watch.ElapsedMilliseconds < timeout);
            return false;
        }

        /// <summary>
        /// The result of the command bank's last command.
        /// </summary>
        public Task<(byte[], bool)> InterfaceUpload(int timeout)
        {
            return Locked(async () =>
            {
                var crm = await Command(Commands.INTERFACE_UPLOAD, timeout, 0);
                byte[] bytes = crm == null ? null : await BlockUpload((crm[3] << 8) | crm[4], timeout, null);
                return (bytes, bytes != null);
            });
        }

        /// <summary>
        /// count bytes of the module's DAQ block.
        /// </summary>
        public Task<(byte[], bool)> InterfaceUploadRaw(int timeout, int count)
        {
            return Locked(async () =>
            {
                var crm = await Command(Commands.INTERFACE_UPLOAD, timeout, 1, (byte)(count >> 8), (byte)count);
                byte[] bytes = crm == null ? null : await BlockUpload(count, timeout, null);
                return (bytes, bytes != null);
            });
        }

        /// <summary>
        /// The module's error log text, which the module clears once read; null on failure.
        /// </summary>
        public Task<string> ReadandClearErrorLog(Action<int> progressAction)
        {
            return Locked(async () =>
            {
                var crm = await Command(Commands.READ_ERROR_LOG, Timeout);
                byte[] bytes = crm == null ? null : await BlockUpload((int)FromBigEndian(crm, 3), Timeout, progressAction);
                return bytes == null ? null : Encoding.UTF8.GetString(bytes);
            });
        }

        public Task<bool> StartDFU(byte[] zipBytes, string tempFilename, Action<int> progressCallback, Action<int> errorCallback, Action<int> commandCallback)
        {
            return _device.StartDFU(zipBytes, tempFilename, progressCallback, errorCallback, commandCallback);
        }

        /// <summary>
        /// One exchange at a time: the link holds a single reply.
        /// </summary>
        private async Task<T> Locked<T>(Func<Task<T>> action)
        {
            await _lock.WaitAsync();
            try
            {
                return await action();
            }
            finally
            {
                _lock.Release();
            }
        }

        private async Task<bool> Succeeds(Commands command, params byte[] parameters)
        {
            return await Locked(() => Command(command, Timeout, parameters)) != null;
        }

        private async Task<bool> SetMTACore(ext extension, uint address)
        {
            return await Command(Commands.SET_MTA, Timeout, Concat(new byte[] { 0, (byte)extension }, BigEndian(address))) != null;
        }

        private async Task<byte[]> ShortUpload(ext extension, int address)
        {
            var crm = await Command(Commands.SHORT_UP, Timeout, Concat(new byte[] { 4, (byte)extension }, BigEndian((uint)address)));
            return crm?.Skip(3).Take(4).ToArray();
        }

        /// <summary>
        /// Sends one command; its CRM when acknowledged, else null (the error is reported).
        /// </summary>
        private async Task<byte[]> Command(Commands command, int timeout, params byte[] parameters)
        {
            byte counter = ++_counter;
            var data = new byte[8];
            data[0] = (byte)command;
            data[1] = counter;
            Array.Copy(parameters, 0, data, 2, parameters.Length);
            var message = new Message() { Id = TxId, Data = data, Length = 8, Block = Message.BlockTypes.N_PCI_SF };
            return Checked(command, await Exchange(message, counter, timeout, 1));
        }

        /// <summary>
        /// Writes one frame and waits for the CRM carrying counter; null when none came in time.
        /// </summary>
        private async Task<byte[]> Exchange(Message message, byte counter, int timeout, int multiplier)
        {
            _device.Flush();
            _device.Write(ref message, timeout, multiplier);
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < timeout)
            {
                var reply = await _device.Read(timeout - (int)watch.ElapsedMilliseconds);
                if (reply == null)
                {
                    break;
                }
                // A late reply to an earlier command is passed over.
                if ((reply.Id & 0xFFFFFF) == RxId && reply.Data[0] == 0xFF && reply.Data[2] == counter)
                {
                    return reply.Data;
                }
            }
            return null;
        }

        private byte[] Checked(Commands command, byte[] crm)
        {
            if (crm == null)
            {
                IncludeTextMessage?.Invoke($"PCP {command}: no answer");
            }
            else if (crm[1] != (byte)Errors.Acknowledge)
            {
                IncludeTextMessage?.Invoke($"PCP {command}: {(Errors)crm[1]}");
                return null;
            }
            return crm;
        }

        /// <summary>
        /// A first frame with the command, then the data in frames of frameBytes; true when the
        /// module acknowledged every frame.
        /// </summary>
        private async Task<bool> BlockDownload(Commands command, byte[] data, int frameBytes, byte flag, Action<int> progressAction)
        {
            byte counter = ++_counter;
            var header = Concat(new byte[] { (byte)command, counter }, BigEndian((uint)data.Length), new byte[] { flag, 0 });
            bool useProgram = command == Commands.PROGRAM;
            var first = new Message() { Id = TxId, Data = header, Length = 8, Block = Message.BlockTypes.N_PCI_FF, UseProgram = useProgram };
            if (Checked(command, await Exchange(first, counter, Timeout, 1)) == null)
            {
                return false;
            }
            for (int offset = 0; offset < data.Length; offset += frameBytes)
            {
                var frameData = data.Skip(offset).Take(frameBytes).ToArray();
                var frame = new Message() { Id = TxId, Data = frameData, Length = 8, Block = Message.BlockTypes.N_PCI_CF, UseProgram = useProgram };
                if (Checked(command, await Exchange(frame, counter, Timeout, (frameData.Length + 7) / 8)) == null)
                {
                    return false;
                }
                progressAction?.Invoke((offset + frameData.Length) * 100 / data.Length);
            }
            return true;
        }

        /// <summary>
        /// Fetches count readied bytes with flow-control frames; null on failure.
        /// </summary>
        private async Task<byte[]> BlockUpload(int count, int timeout, Action<int> progressAction)
        {
            var result = new byte[count];
            for (int offset = 0; offset < count;)
            {
                int n = Math.Min(_device.MaxBlockBytes, count - offset);
                var request = new Message() { Id = TxId, Data = new byte[] { 0x30, (byte)n, 0, 0, 0, 0, 0, 0 }, Length = 8, Block = Message.BlockTypes.N_PCI_FC };
                _device.Write(ref request, timeout);
                var block = await _device.ReadBlocks(timeout, n);
                if (block == null || block.Length < n)
                {
                    IncludeTextMessage?.Invoke($"PCP block upload: {offset} of {count} bytes");
                    return null;
                }
                Array.Copy(block, 0, result, offset, n);
                offset += n;
                progressAction?.Invoke(offset * 100 / count);
            }
            return result;
        }

        private static byte[] BigEndian(uint value)
        {
            return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        private static uint FromBigEndian(byte[] bytes, int offset)
        {
            return (uint)((bytes[offset] << 24) | (bytes[offset + 1] << 16) | (bytes[offset + 2] << 8) | bytes[offset + 3]);
        }

        private static byte[] Concat(params byte[][] parts)
        {
            return parts.SelectMany(part => part).ToArray();
        }
    }
}
