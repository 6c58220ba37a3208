/*
 * Describes the client for the module's PCP protocol: each member becomes commands and replies
 * over the ICANDevice given to InitializeAsync, addressed by the Tx and Rx ids at DeviceIndex.
 * Memory calls take an address extension whose unit is bytes or 4-byte words, and failures come
 * back as false, null or -1.
 */
using CANInterfaces;
using static CANDeviceLibrary.Phaser_Types;

namespace CANDeviceLibrary.Interfaces
{
    /// <summary>
    /// The module's PCP protocol: memory access per address extension, programming, device
    /// information and the feature command bank, spoken over an ICANDevice.
    /// </summary>
    public interface IPCPDevice
    {
        string UserFeedbackAction { set; }
        Action<int> ProgressAction { set; }
        Action<string> IncludeTextMessage { get; set; }
        int Timeout { get; set; }
        /// <summary>
        /// 0 is the main module, 1 the aux; it indexes both address lists, so each list needs an
        /// entry there.
        /// </summary>
        uint DeviceIndex { get; set; }
        int DeviceCount { get; }
        bool DownloadLargeByteBlocks { get; set; }
        bool RequiresDisconnectForSwitchDevice { get; set; }
        int TemplateVersion { get; set; }
        List<PCPDeviceInfo> DeviceInfo { get; set; }
        Dictionary<int, string> InterfaceErrors { get; }

        void ClearTxAddresses();
        void ClearRxAddresses();
        void AddTxAddress(uint address);
        void AddRxAddress(uint address);
        Task<string> InitializeAsync(string devicePath, ICANDevice device, Action<string> userFeedbackAction);
        bool CommandDisconnect();
        string SwitchDevice(int index);
        Task KickstartDeviceComms();
        Task<PCPDeviceInfo> GetDeviceInformation();

        Task<bool> SetMTA(ext extension, int address);
        Task<bool> ProgramStart(ext extension);
        Task<bool> ProgramBoot(ext extension);
        Task<bool> ProgramClear(ext extension, int size);
        /// <summary>
        /// Writes at the MTA of the last SetMTA, whose extension is the target, not this parameter.
        /// </summary>
        Task<bool> Program(byte[] data, bool useProgram, ext extension = ext.Main);
        Task<bool> Verify(uint crc);
        Task<bool> ProgramReset(ext extension = ext.Main);
        /// <summary>
        /// Returns (X &lt;&lt; 16) | Y, blocks of X frames of Y bytes, or 0 when refused; 16 frames
        /// of 64 bytes give 0x00100040.
        /// </summary>
        Task<int> TransferSize(int length);
        Task<bool> ProgramBlocks(byte[] data, int blockSizeX, int blockSizeY, bool useSalsa, bool newFpga);

        Task<byte[]> Upload(ext extension, uint address, uint count, int elementSize = 4);
        Task<int> UploadInt(ext extension, int address);
        Task<float> UploadFloat(ext extension, int address);
        Task<List<int>> UploadIntList(ext extension, int address, int count);
        Task<List<float>> UploadFloatList(ext extension, int address, int count);
        Task<byte[]> UploadLargeBlocks(ext extension, uint address, int byteCount);
        Task<bool> Download(ext extension, int address, byte[] data);
        Task<bool> Download(ext extension, int address, int value);
        Task<bool> Download(ext extension, int address, float value);

        /// <summary>
        /// True once the command bank reports idle, polled every 50 ms; false when timeout ms pass
        /// first.
        /// </summary>
        Task<bool> WaitForComponent(int timeout);
        /// <summary>
        /// The flag is true exactly when the bytes arrived, so the array is then non-null.
        /// </summary>
        Task<(byte[], bool)> InterfaceUpload(int timeout);
        Task<(byte[], bool)> InterfaceUploadRaw(int timeout, int count);

        Task<bool> ClearDTCs();
        Task<string> ReadandClearErrorLog(Action<int> progressAction);
        Task<bool> StartDFU(byte[] zipBytes, string tempFilename, Action<int> progressCallback, Action<int> errorCallback, Action<int> commandCallback);
    }
}
