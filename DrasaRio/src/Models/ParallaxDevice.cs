/*
 * Adapts an IBleCentral to ICANDevice by wrapping each CAN message in a command-tagged CANMessage
 * and sending it through SendReceive. Replies arrive through the callback passed by Write(ref
 * Message), which stores them in the shared Response or BlockResponse properties. Read and
 * ReadBlocks then poll those properties until a timeout and clear them once taken, so a caller
 * writes first and reads afterwards. Flush() drops a pending Response, and Flush(callback) waits
 * for the central's queue to drain. StartDFU hands a firmware package to the central and polls a
 * local flag until one of the central's callbacks settles the result.
 */
using System;

using System.Collections.Generic;

using CANInterfaces;
using DrasaRio.Interfaces;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
namespace DrasaRio.Models
{
    public class ParallaxDevice : ICANDevice
    {
        /// <summary>
        /// Every send, receive, initialization, disconnect and firmware update goes through this
        /// central.
        /// </summary>
        private IBleCentral _central;
        public List<PCP_ID> MainIDs;
        public List<PCP_ID> AuxIDs;
        public ParallaxDevice(IBleCentral central)
        {
            _central = central;
            MainIDs = new List<PCP_ID>() { PCP_ID.mainTx, PCP_ID.mainTx };
            AuxIDs = new List<PCP_ID>() { PCP_ID.auxTx, PCP_ID.auxTx };
        }
        public Func<string, string, string, string, Task<bool>> Alert { get; set; }

        public enum Commands
        {
            COMMAND_RESET_PAIRING = 0,
            COMMAND_SET_FILTER = 1,
            COMMAND_FILTER_CLEAR_ALL = 2,
            COMMAND_BEGIN = 3,

            COMMAND_CAN_MESSAGE = 4,
            COMMAND_BLOCK_CAN_DOWNLOAD_4_MESSAGE = 5,
            COMMAND_BLOCK_CAN_DOWNLOAD_7_MESSAGE = 6,
            COMMAND_BLOCK_CAN_UPLOAD_4_MESSAGE = 7,
            COMMAND_BLOCK_CAN_UPLOAD_7_MESSAGE = 8,
            COMMAND_FORCE_DISCONNECT = 9,
            COMMAND_MTU_TEST = 10
        }

        /// <summary>
        /// Each Tx member has the same value as its Rx partner (1 for main, 16 for aux), so the two
        /// names compare equal.
        /// </summary>
        public enum PCP_ID
        {
            mainTx = 1,
            mainRx = 1,
            auxTx = 16,
            auxRx = 16
        }

        public Action<string> IncludeTextMessage { get => _includeTextMessage; set => _includeTextMessage = value; }

        public int MaxBlockBytes => 128;

        public bool DownloadLargeByteBlocks { get; set; }

        private Action<string> _includeTextMessage;

        public bool EnterBootloader()
        {
            return true;
        }

        
        /// <summary>
        /// Set by the Write(ref Message) reply callback for CAN and four-byte download replies,
        /// then consumed and cleared by Read or cleared by Flush().
        /// </summary>
        Message Response { get; set; }
        /// <summary>
        /// Set by the Write(ref Message) reply callback for four-byte upload replies, then consumed
        /// and cleared by ReadBlocks.
        /// </summary>
        byte[] BlockResponse { get; set; }
        EventWaitHandle _writeEvent;

        public void Flush()
        {
            Response = null;
        }

        /// <summary>
        /// Waits up to 15000 ms for the central's send queue to empty and passes the success flag
        /// to callback; the first (progress) lambda ignores its argument.
        /// </summary>
        public void Flush(Action<bool> callback)
        {

            
            _central.WaitForQueueEmpty((_) => {

            }, (success) => {
                if (callback != null)
                {
                    callback.Invoke(success);
                }
            }, 15000);
        }

        /// <summary>
        /// Starts the central's initialization with the Parallax UUID set without awaiting it, and
        /// returns null whether or not a central is present.
        /// </summary>
        public string Initialize(string devicePath, Action<string> includeTextMessage, uint mask, uint filter, Action<string> userFeedbackAction = null, string baudrate_profile = "500")
        {
            if (_central != null)
            {
                _central.Initialize(new ParallaxUUIDValues());
            }
            return null;
        }

        /// <summary>
        /// Returns "success" once the awaited initialization finishes, or null when there is no
        /// central.
        /// </summary>
        public async Task<string> InitializeAsync(string devicePath, Action<string> includeTextMessage, uint mask, uint filter, Action<string> userFeedbackAction = null)
        {
            string returnValue = null;
            if (_central != null)
            {
                await _central.Initialize(new ParallaxUUIDValues());
                returnValue = "success";
            }
            return returnValue;
        }

        /// <summary>
        /// Sends a single 0x00 data byte tagged COMMAND_FORCE_DISCONNECT with a 10 s timeout,
        /// without blocking; the reply callback returns 0 for any reply.
        /// </summary>
        public bool CommandDisconnect()
        {
            return _central.SendReceive((Message) => { return 0; }, new CANMessage()
            {
                Data = new byte[] { 0x00 },
                CmdByte = (byte)Commands.COMMAND_FORCE_DISCONNECT,
                CmdBytePresent = true
            }, 10000, false);
        }

        /// <summary>
        /// Polls every 5 ms for a Response until timeout_ms elapses. A found reply's Data is
        /// replaced by the eight bytes starting at offset 2: a 10-byte reply gives bytes 2..9, and
        /// a 6-byte reply gives bytes 2..5 followed by four zeros, with a status message set for
        /// each missing byte. Returns a copy, or null on timeout.
        /// </summary>
        public async Task<Message> Read(int timeout_ms)
        {
            var timer = new Stopwatch();
            timer.Start();
            while (timer.ElapsedMilliseconds < timeout_ms)
            {
                if (Response != null)
                {
                    var newData = new byte[8];
                    for (int i = 0; i < newData.Length; i++)
                    {
                        if (newData != null && i < newData.Length && Response != null && Response.Data != null && i + 2 < Response.Data.Length)
                        {
                            newData[i] = Response.Data[i + 2];
                        }
						else
						{
                            _central.StatusMessage = "There is an issue with the data object or Response";
						}
                        
                    }
                    Response.Data = newData;
                    break;
                }
                await Task.Delay(5);
            }
            Message message = null;

            if (Response != null)
            {
                message = new Message()
                {
                    Id = Response.Id,
                    Data = Response.Data,
                    Block = Response.Block,
                    UseProgram = Response.UseProgram,
                    Error = Response.Error
                };
            }
            // Clearing here keeps the next Read from returning the same reply again.
            Response = null;
            return message;
        }

        /// <summary>
        /// Spins on a thread-pool task with no delay until BlockResponse is set or timeout_ms
        /// passes. It then takes the block and clears it, returning null on timeout.
        /// </summary>
        public async Task<byte[]> ReadBlocks(int timeout_ms, int bytesRequested)
        {
            if (bytesRequested > MaxBlockBytes)
            {
                var stop = MaxBlockBytes;
            }
            var timer = new Stopwatch();
            timer.Start();
            byte[] data = null;
            await Task.Run(() => {
                while (timer.ElapsedMilliseconds < timeout_ms)
                {
                    if (BlockResponse != null)
                    {
                        data = BlockResponse;
                        BlockResponse = null;
                        break;
                    }
                }
            });
            return data;
        }

        public void Release()
        {
            _central.Disconnect(false);
        }

        public bool TerminateBus(bool terminate)
        {
            return false;
        }

        /// <summary>
        /// Only waits one second; it does not query the central's queue.
        /// </summary>
        public Task WaitUntilBufferEmpty()
        {
            return Task.Run(async () => {
                await Task.Delay(1000);
            });
        }

        /// <summary>
        /// Sends the bytes as given, with no ID or command byte set, using a 10 s timeout without
        /// blocking, and returns SendReceive's result.
        /// </summary>
        public bool Write(byte[] data, bool wait = true)
        {
            // The callback treats 0xFF in byte 3 of the reply as acknowledgement; a timeout reply
            // has no data.
            return _central.SendReceive((Message) => { return Message.Data != null && Message.Data[3] == 0xFF ? 0 : -1; }, new CANMessage()
            {
                Data = data
            }, 10000, false);
        }

        /// <summary>
        /// Payload is [Length, data...] sized Length × multiplier + 1, and the command byte follows
        /// the block type: FF → block download 4, CF → block download 7, FC → block upload 4,
        /// anything else → plain CAN message. For example, Length 8 and multiplier 1 gives a 9-byte
        /// payload [8, d0..d7], with zeros where message.Data is shorter.
        /// </summary>
        public bool Write(ref Message message, int timeout_ms = 0, int multiplier = 1)
        {
            var length = message.Length * multiplier;
            var cmd = message.Block == Message.BlockTypes.N_PCI_FF ? (byte)Commands.COMMAND_BLOCK_CAN_DOWNLOAD_4_MESSAGE : (message.Block == Message.BlockTypes.N_PCI_CF ? (byte)Commands.COMMAND_BLOCK_CAN_DOWNLOAD_7_MESSAGE : (message.Block == Message.BlockTypes.N_PCI_FC ? (byte)Commands.COMMAND_BLOCK_CAN_UPLOAD_4_MESSAGE : (byte)Commands.COMMAND_CAN_MESSAGE));
            var sendMessage = new CANMessage()
            {
                ID = (int)message.Id,
                Data = new byte[length + 1],
                CmdByte = cmd,
                CmdBytePresent = true
            };
            sendMessage.Data[0] = message.Length;
            for (int i = 0; i < length && i < message.Data.Length; i++)
            {
                sendMessage.Data[i + 1] = message.Data[i];
            }
            // Program-mode block frames set the top bit of the length byte, so a length of 7 is
            // sent as 0x87.
            if (message.Block != Message.BlockTypes.N_PCI_SF && message.UseProgram)
            {
                sendMessage.Data[0] |= 128;
            }
            // Sends with blocking on and a 2000 ms timeout when timeout_ms is 0. The callback
            // returns -1 on every path after reporting an error or storing the reply.
            return _central.SendReceive((Message) =>
            {
                if (!string.IsNullOrEmpty(Message.Error))
                {
                    Message.Error = $"error: {Message.Error}";
                    return -1;
                }
                else if (Message.Data[3] != 255 & Message.ID == (int)Commands.COMMAND_CAN_MESSAGE)
                {
                    Message.Error = $"PCP error: {Message.Data[1].ToString()}";
                    return -1;
                }

                // The top byte of the reply ID names the command, so 0x04000123 >> 24 = 4 selects
                // COMMAND_CAN_MESSAGE.
                var cmdId = Message.ID >> 0x18;
                if (cmdId == (int)Commands.COMMAND_CAN_MESSAGE || cmdId == (int)Commands.COMMAND_BLOCK_CAN_DOWNLOAD_4_MESSAGE)
                {
                    Response = new Message()
                    {
                        Id = (uint)Message.ID,
                        Data = Message.Data
                    };
                }
                else if (cmdId == (int)Commands.COMMAND_BLOCK_CAN_UPLOAD_4_MESSAGE)
                {
                    BlockResponse = Message.Data;
                }
                return -1;
            }, sendMessage, timeout_ms == 0 ? 2000 : timeout_ms, true);
        }

        /// <summary>
        /// Completes when the error callback reports a negative code or a firmware version failure,
        /// or when the completion callback fires first.
        /// </summary>
        public async Task<bool> StartDFU(byte[] zipBytes, string tempFilename, Action<int> progressCallback, Action<int> errorCallback, Action<int> commandCallback)
        {
            var returnValue = false;
            // Polled every 10 ms below; it is cleared only by the error or completion callbacks.
            var waiting = true;
            await _central.StartDFU(zipBytes, tempFilename, progressCallback, (errorCode) =>
            {
                // Negative codes end the wait with false without calling errorCallback, and other
                // non-negative codes besides the version failure are ignored.
                if (errorCode < 0)
                {
                    returnValue = false;
                    waiting = false;
                }
                else if (errorCode == SecureDfuError.EXT_ERROR_FW_VERSION_FAILURE)
                {
                    if (errorCallback != null)
                    {
                        errorCallback.Invoke(errorCode);
                    }
                    returnValue = false;
                    waiting = false;
                }
            }, commandCallback, 
            () => {
                // Completion counts as success only if no error has already ended the wait.
                if (waiting)
                {
                    returnValue = true;
                    waiting = false;
                }
            });
            // This loop has no timeout of its own and ends only when a callback clears waiting.
            while (waiting)
            {
                await Task.Delay(10);
            }
            return returnValue;
        }
    }
}
