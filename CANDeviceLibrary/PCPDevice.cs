using CANDeviceLibrary.Interfaces;
using CANInterfaces;
using static CANDeviceLibrary.Phaser_Types;

namespace CANDeviceLibrary
{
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

        public string UserFeedbackAction { set { } }
        public Action<int> ProgressAction { set { } }
        public Action<string> IncludeTextMessage { get; set; }
        public int Timeout { get; set; } = 2000;
        uint IPCPDevice.DeviceIndex { get; set; }
        public int DeviceCount => 0;
        public bool DownloadLargeByteBlocks { get; set; }
        public bool RequiresDisconnectForSwitchDevice { get; set; }
        public int TemplateVersion { get; set; }
        public List<PCPDeviceInfo> DeviceInfo { get; set; } = new List<PCPDeviceInfo>();
        public Dictionary<int, string> InterfaceErrors { get; } = new Dictionary<int, string>();

        public void ClearTxAddresses() => throw new NotImplementedException();
        public void ClearRxAddresses() => throw new NotImplementedException();
        public void AddTxAddress(uint address) => throw new NotImplementedException();
        public void AddRxAddress(uint address) => throw new NotImplementedException();
        public Task<string> InitializeAsync(string devicePath, ICANDevice device, Action<string> userFeedbackAction) => throw new NotImplementedException();
        public bool CommandDisconnect() => throw new NotImplementedException();
        public string SwitchDevice(int index) => throw new NotImplementedException();
        public Task KickstartDeviceComms() => throw new NotImplementedException();
        public Task<PCPDeviceInfo> GetDeviceInformation() => throw new NotImplementedException();
        public Task<bool> SetMTA(ext extension, int address) => throw new NotImplementedException();
        public Task<bool> ProgramStart(ext extension) => throw new NotImplementedException();
        public Task<bool> ProgramBoot(ext extension) => throw new NotImplementedException();
        public Task<bool> ProgramClear(ext extension, int size) => throw new NotImplementedException();
        public Task<bool> Program(byte[] data, bool useProgram, ext extension = ext.Main) => throw new NotImplementedException();
        public Task<bool> Verify(uint crc) => throw new NotImplementedException();
        public Task<bool> VerifyExtension(ext extension) => throw new NotImplementedException();
        public Task<bool> ResetExtension(ext extension) => throw new NotImplementedException();
        public Task<bool> ProgramReset(ext extension = ext.Main) => throw new NotImplementedException();
        public Task<int> TransferSize(int length) => throw new NotImplementedException();
        public Task<bool> ProgramBlocks(byte[] data, int blockSizeX, int blockSizeY, bool useSalsa, bool newFpga) => throw new NotImplementedException();
        public Task<byte[]> Upload(ext extension, uint address, uint count, int elementSize = 4) => throw new NotImplementedException();
        public Task<int> UploadInt(ext extension, int address) => throw new NotImplementedException();
        public Task<float> UploadFloat(ext extension, int address) => throw new NotImplementedException();
        public Task<List<int>> UploadIntList(ext extension, int address, int count) => throw new NotImplementedException();
        public Task<List<float>> UploadFloatList(ext extension, int address, int count) => throw new NotImplementedException();
        public Task<byte[]> UploadLargeBlocks(ext extension, uint address, int byteCount) => throw new NotImplementedException();
        public Task<bool> Download(ext extension, int address, byte[] data) => throw new NotImplementedException();
        public Task<bool> Download(ext extension, int address, int value) => throw new NotImplementedException();
        public Task<bool> Download(ext extension, int address, float value) => throw new NotImplementedException();
        public Task<bool> WaitForComponent(int timeout) => throw new NotImplementedException();
        public Task<(byte[], bool)> InterfaceUpload(int timeout) => throw new NotImplementedException();
        public Task<(byte[], bool)> InterfaceUploadRaw(int timeout, int count) => throw new NotImplementedException();
        public Task<bool> ClearDTCs() => throw new NotImplementedException();
        public Task<string> ReadandClearErrorLog(Action<int> progressAction) => throw new NotImplementedException();
        public Task<bool> StartDFU(byte[] zipBytes, string tempFilename, Action<int> progressCallback, Action<int> errorCallback, Action<int> commandCallback) => throw new NotImplementedException();
    }
}
