/*
 * Abstracts the link PCPDevice talks through. For each exchange it flushes, writes one Message
 * frame, then calls Read until its own CRM arrives. For block upload it writes a flow-control
 * frame and collects the bytes with ReadBlocks.
 */
namespace CANInterfaces
{
    /// <summary>
    /// The link a PCP device talks through: writes messages and reads their replies.
    /// </summary>
    public interface ICANDevice
    {
        Func<string, string, string, string, Task<bool>> Alert { get; set; }
        Action<string> IncludeTextMessage { get; set; }
        /// <summary>
        /// Caps each block-upload fetch and, when DownloadLargeByteBlocks is set, each consecutive
        /// download frame.
        /// </summary>
        int MaxBlockBytes { get; }
        bool DownloadLargeByteBlocks { get; set; }
        bool EnterBootloader();
        void Flush();
        void Flush(Action<bool> callback);
        string Initialize(string devicePath, Action<string> includeTextMessage, uint mask, uint filter, Action<string> userFeedbackAction = null, string baudrate_profile = "500");
        Task<string> InitializeAsync(string devicePath, Action<string> includeTextMessage, uint mask, uint filter, Action<string> userFeedbackAction = null);
        bool CommandDisconnect();
        Task<Message> Read(int timeout_ms);
        Task<byte[]> ReadBlocks(int timeout_ms, int bytesRequested);
        void Release();
        bool TerminateBus(bool terminate);
        Task WaitUntilBufferEmpty();
        bool Write(byte[] data, bool wait = true);
        /// <summary>
        /// PCPDevice passes the frame's count of 8-byte units, (length + 7) / 8: 3 for a 20-byte
        /// frame.
        /// </summary>
        bool Write(ref Message message, int timeout_ms = 0, int multiplier = 1);
        Task<bool> StartDFU(byte[] zipBytes, string tempFilename, Action<int> progressCallback, Action<int> errorCallback, Action<int> commandCallback);
    }
}
