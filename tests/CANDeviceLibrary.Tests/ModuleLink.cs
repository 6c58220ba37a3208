using CANInterfaces;
using PlxDevice;

namespace CANDeviceLibrary.Tests;

/// <summary>
/// Test link: frames PCP messages into BLE writes exactly as DrasaRio.Models.ParallaxDevice does,
/// hands them to the module and keeps its replies as ParallaxDevice's reply callback does.
/// </summary>
class ModuleLink(PcpModule module) : ICANDevice
{
    Message _response;
    byte[] _block;

    public Func<string, string, string, string, Task<bool>> Alert { get; set; }
    public Action<string> IncludeTextMessage { get; set; }
    public int MaxBlockBytes => 128;
    public bool DownloadLargeByteBlocks { get; set; }

    public bool Write(ref Message message, int timeout_ms = 0, int multiplier = 1)
    {
        var length = message.Length * multiplier;
        byte cmd = message.Block switch
        {
            Message.BlockTypes.N_PCI_FF => 5,
            Message.BlockTypes.N_PCI_CF => 6,
            Message.BlockTypes.N_PCI_FC => 7,
            _ => 4
        };
        var data = new byte[length + 1];
        data[0] = message.Length;
        for (int i = 0; i < length && i < message.Data.Length; i++)
        {
            data[i + 1] = message.Data[i];
        }
        if (message.Block != Message.BlockTypes.N_PCI_SF && message.UseProgram)
        {
            data[0] |= 128;
        }
        byte[] write = [cmd, (byte)(message.Id >> 24), (byte)(message.Id >> 16), (byte)(message.Id >> 8), (byte)message.Id, .. data];
        foreach (var reply in module.Handle(write))
        {
            uint id = (uint)((reply[0] << 24) | (reply[1] << 16) | (reply[2] << 8) | reply[3]);
            byte[] replyData = reply[4..];
            var cmdId = id >> 24;
            if (cmdId == 4 || cmdId == 5)
            {
                _response = new Message() { Id = id, Data = replyData };
            }
            else if (cmdId == 7)
            {
                _block = replyData;
            }
        }
        return true;
    }

    public async Task<Message> Read(int timeout_ms)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeout_ms);
        while (_response == null && DateTime.UtcNow < until)
        {
            await Task.Delay(5);
        }
        var response = _response;
        _response = null;
        return response == null ? null : new Message() { Id = response.Id, Data = response.Data.Skip(2).Take(8).ToArray() };
    }

    public async Task<byte[]> ReadBlocks(int timeout_ms, int bytesRequested)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeout_ms);
        while (_block == null && DateTime.UtcNow < until)
        {
            await Task.Delay(5);
        }
        var block = _block;
        _block = null;
        return block;
    }

    public void Flush() => _response = null;
    public void Flush(Action<bool> callback) => callback?.Invoke(true);
    public string Initialize(string devicePath, Action<string> includeTextMessage, uint mask, uint filter, Action<string> userFeedbackAction = null, string baudrate_profile = "500") => null;
    public Task<string> InitializeAsync(string devicePath, Action<string> includeTextMessage, uint mask, uint filter, Action<string> userFeedbackAction = null) => Task.FromResult("success");
    public bool EnterBootloader() => true;
    public bool CommandDisconnect() => true;
    public void Release() { }
    public bool TerminateBus(bool terminate) => false;
    public Task WaitUntilBufferEmpty() => Task.CompletedTask;
    public bool Write(byte[] data, bool wait = true) => false;
    public Task<bool> StartDFU(byte[] zipBytes, string tempFilename, Action<int> progressCallback, Action<int> errorCallback, Action<int> commandCallback) => Task.FromResult(false);
}
