/*
 * Implements IVehicle with standard OBD-II requests sent through a ZeusDevice and the BLE central.
 * Identify must run first: it sets up the CAN bus and filter, requests the VIN, reassembles the
 * multi-frame reply, and for a 17-character VIN looks up an OEM vehicle. That OEM vehicle may
 * later supply alternate request bytes or replace the startup PID configuration. The
 * CreateStartupConfiguration methods append ZeusEsp32Message commands to a list while threading a
 * byte command index through, and each returns the next free index. SendReceiveAsync is the shared
 * request/response path: it wraps the central's SendReceive with a callback that collects matching
 * frames and then polls until that callback signals completion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DrasaRio.Interfaces;
using DrasaRio.Services;
using System.Threading.Tasks;

namespace DrasaRio.Models
{
    public class SAEVehicle : IVehicle
    {
        /// <summary>
        /// Created on first access, bound to BleCentral.Instance.
        /// </summary>
        private static SAEVehicle _instance;
        public static SAEVehicle Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new SAEVehicle(Services.BleCentral.Instance);
                }
                return _instance;
            }
        }


        private IBleCentral _bleCentral;
        private ZeusDevice _zeusDevice;
        /// <summary>
        /// Set only by Identify when the VIN has 17 characters; otherwise null, which the callers
        /// handle with ?. and null checks.
        /// </summary>
        private IOemVehicle _oemVehicle;

		/// <summary>
		/// Receives ErrorHandler's list, which can be null when the reply's Error text alone
		/// triggered the call.
		/// </summary>
		public Action<System.Collections.Generic.List<int>> ErrorCallback;

        private string _vin;
        public string Vin => _vin;

        public bool IsValid => !string.IsNullOrEmpty(Vin);

        private bool _isDaqing;
        public ZeusEsp32Message.CommandTypes CanSpeed => ZeusEsp32Message.CommandTypes.CANSpeed500K;

        public SAEVehicle(IBleCentral bleCentral)
        {
            _bleCentral = bleCentral;
        }

        public async Task<string> Identify(ZeusDevice zeusDevice)
        {
            _zeusDevice = zeusDevice;
            _vin = "";

            // Block CAN traffic is closed while the speed is set to 500 kbit/s and the filter to
            // 2024 (0x7E8), then reopened.
            await _zeusDevice.OpenBlockCAN(false);

            await _zeusDevice.SetCANSpeed(ZeusEsp32Message.CommandTypes.CANSpeed500K);

            await _zeusDevice.SetCANFilter(true, false, ZeusEsp32Message.CANFilterTypes.List, new List<uint> { 2024 });

            await _zeusDevice.OpenBlockCAN(true);

            // Up to three attempts. Each attempt first empties the CAN queue so that an older
            // frame is not taken as the VIN reply.
            for (int i = 0; i < 3; i++)
            {
                await _zeusDevice.FlushCANMessageQueue();

                _bleCentral.StatusMessage = "*********** starting VIN request";
                // OBD-II single frame of length 2 for service 09 PID 02 (VIN), sent on 2016
                // (0x7E0), answered on 2024 (0x7E8), expecting three frames within 1 s.
                var reply = await SendReceiveAsync(new ZeusCANMessage() 
                { 
                    ID = 2016,
                    ResponseID = 2024,
                    Data = new byte[] { 0x02, 0x09, 0x02, 0x00, 0x00, 0x00, 0x00, 0x00 }
                }, 1000, true, 3);

                // Three 8-byte frames arrive as one 24-byte buffer: the first frame (0x10) at 0
                // and consecutive frames 0x21 at 8 and 0x22 at 16. Removing indexes 16 and 8,
                // highest first so the lower index stays valid, leaves 22 bytes. Dropping the
                // first five header bytes then leaves 3 + 7 + 7 = 17 VIN characters.
                if (reply != null && reply.Data.Length >= 24 && reply.Data[0] == 0x10 && reply.Data[8] == 0x21 && reply.Data[16] == 0x22)
                {
                    var newData = reply.Data.ToList();
                    newData.RemoveAt(16);
                    newData.RemoveAt(8);
                    newData.RemoveRange(0, 5);
                    _vin = Encoding.UTF8.GetString(newData.ToArray());
                    BleCentral.Instance.StatusMessage = $"VIN Found: {_vin}";

                    // Only a full 17-character VIN triggers the GM lookup; otherwise _oemVehicle
                    // stays as before.
                    if (_vin.Length == 17)
                    {
                        _oemVehicle = await GMVehicle.Identify(_vin, zeusDevice);
                    }
                    break;
                }
                _bleCentral.StatusMessage = "*********** ending VIN request";
            }

            return _vin;
        }

        /// <summary>
        /// Reapplies the 2024 filter, opens traffic and waits one second; it always returns true.
        /// </summary>
        public async Task<bool> VerifyVehicleHasPidSetup()
        {
            await _zeusDevice.SetCANFilter(true, false, ZeusEsp32Message.CANFilterTypes.List, new List<uint> { 2024 });

            await _zeusDevice.OpenBlockCAN(true);

            await Task.Delay(1000);
            return true;
        }

        /// <summary>
        /// Returns how many of up to five requests got a positive reply; names containing "Boost"
        /// return 0 at once. A one-byte request is padded to [id, 0].
        /// </summary>
        public async Task<int> VerifyVehicleHasPid(string pidName, uint canTxId, uint canRxId, byte mode, byte[] requestBytes)
        {
            var returnValue = 0;
            if (pidName.Contains("Boost"))
            {
                return returnValue;
            }
            if (requestBytes.Length == 1)
            {
                requestBytes = new byte[] { requestBytes[0], 0 };
            }
            for (int i = 0; i < 5; i++)
            {
                byte newMode;
                var overrideBytes = false;
                (overrideBytes, newMode, requestBytes) = _oemVehicle?.GetAlternateRequestBytes(pidName, canTxId, canRxId, mode, requestBytes, i) ?? (true, mode, requestBytes);
                if (newMode == 0xFF)
                {
                    break;
                }
                // Each frame is a leading 0x08 followed by eight bytes. Mode 1 sends a two-byte
                // request using requestBytes[1], and any other mode sends a three-byte request
                // with both bytes.
                CANMessage c = new CANMessage()
                {
                    ID = (int)canTxId,
                    Data = new byte[] { 0x08, 0x02, newMode , requestBytes[1], 0, 0, 0, 0, 0 },
                };
                if (newMode != 1)
                {
                    c = new CANMessage()
                    {
                        ID = (int)canTxId,
                        Data = new byte[] { 0x08, 0x03, newMode, requestBytes[0], requestBytes[1], 0, 0, 0, 0 }
                    };
                }
                var reply = await SendReceiveAsync(c, 300, true);
                
                // A reply counts when it has more than two bytes, no error text, and byte 1 is not
                // 0x7F, the OBD-II negative-response marker.
                if (reply is not null && reply.Data?.Length > 2 && string.IsNullOrEmpty(reply.Error) && reply.Data[1] != 0x7F)
                {
                    returnValue++;
                    // With overrideBytes false the loop keeps trying further alternates, counting
                    // each success.
                    if (overrideBytes)
                    {
                        break;
                    }
                }
                await Task.Delay(500);
            }
            return returnValue;
        }

        public bool VerifyPidDefinition(string pidName)
        {
            return true;
        }

        /// <summary>
        /// Appends seven commands: set the 2024 filter, open traffic, send the VIN request, expect
        /// frames starting 0x10, 0x21 and 0x22, then compare. Starting at index 10, it fills 10..16
        /// and returns (true, 17, 16), where 16 is the compare step.
        /// </summary>
        public async Task<(bool, byte, byte)> CreateStartupConfigurationInitialization(List<ZeusEsp32Message> commandList, byte commandIndex)
        {
            commandList.Add(ZeusEsp32Message.SetCANFilter(ZeusEsp32Message.CANFilterOptions.DoNotEraseIfExisting, false, ZeusEsp32Message.CANFilterTypes.List, new List<uint> { 2024 }, commandIndex));
            commandIndex++;
            commandList.Add(ZeusEsp32Message.OpenBlockCANTraffic(commandIndex, true, true));
            commandIndex++;
            commandList.Add(ZeusEsp32Message.SendCANMessage(commandIndex, 2016, new byte[] { 0x02, 0x09, 0x02, 0x00, 0x00, 0x00, 0x00, 0x00 }));
            commandIndex++;

            commandList.Add(ZeusEsp32Message.CANReceiveTransmitSaveTemporaryOrJump(commandIndex, 2024, new byte[] { 0x10 }, 5));
            commandIndex++;
            commandList.Add(ZeusEsp32Message.CANReceiveTransmitSaveTemporaryOrJump(commandIndex, 2024, new byte[] { 0x21 }, 1));
            commandIndex++;
            commandList.Add(ZeusEsp32Message.CANReceiveTransmitSaveTemporaryOrJump(commandIndex, 2024, new byte[] { 0x22 }, 1));
            commandIndex++;
            var trueIndex = commandIndex;
            // Compares against the VIN found by Identify.
            commandList.Add(ZeusEsp32Message.CompareAndJump(commandIndex, Encoding.UTF8.GetBytes(Vin), 0));
            commandIndex++;

            return (true, commandIndex, trueIndex);
        }

        /// <summary>
        /// Adds nothing and returns the index unchanged.
        /// </summary>
        public async Task<(bool, byte)> CreateStartupConfigurationAfterInitializtion(List<ZeusEsp32Message> commandList, byte commandIndex)
        {
            return (true, commandIndex);
        }

        /// <summary>
        /// When the OEM vehicle does not take over the PID, appends five commands: a mode 01
        /// request, a delay of 7, a receive step, a math step with saeM and saeB, and a serial line
        /// such as "$GDS2, ,%f, " for port 2.
        /// </summary>
        public async Task<(bool, byte)> CreateStartupConfigurationRunning(List<ZeusEsp32Message> commandList, byte commandIndex, string pidName, uint saeCanTxId, uint saeCanRxId, byte saeRequestId, byte saeDataType, float saeM, float saeB, int port, int alternatePidIndex = 0)
        {
            var pidNameOverridden = false;
            if (_oemVehicle != null)
            {
                (pidNameOverridden, commandIndex) = await _oemVehicle.OverrideStartupPidConfiguration(commandList, commandIndex, pidName, port, alternatePidIndex);
            }
            if (!pidNameOverridden)
            {
                commandList.Add(ZeusEsp32Message.SendCANMessage(commandIndex, saeCanTxId, new byte[] { 0x02, 0x01, saeRequestId, 0x00, 0x00, 0x00, 0x00, 0x00 }));
                commandIndex++;
                commandList.Add(ZeusEsp32Message.Delay(commandIndex, 7));
                commandIndex++;
                // The expected first byte is the single-frame length: the low nibble of
                // saeDataType minus 1 plus 3, so a type of 2 expects 0x04 followed by 0x41 and the
                // PID. The last argument, the receive index + 3, is the index just after the
                // serial-send step.
                commandList.Add(ZeusEsp32Message.CANReceiveTransmitSaveTemporaryOrJump(commandIndex, saeCanRxId, new byte[] { (byte)((saeDataType & 0xF) - 1 + 3), 0x41, saeRequestId }, 3, saeDataType, (byte)(commandIndex + 3)));
                commandIndex++;
                commandList.Add(ZeusEsp32Message.PerformMathOperation(commandIndex, saeM, saeB));
                commandIndex++;
                commandList.Add(ZeusEsp32Message.SerialSendFormattedString(commandIndex, $"$GDS{port}, ,%f, "));
                commandIndex++;
            }

            return (true, commandIndex);
        }

        public virtual CANMessage GetDAQCANMessage(string pidName)
		{
            return null;
		}

        /// <summary>
        /// Only sets _isDaqing and returns true; the PID list and onData are not used here.
        /// </summary>
        public async Task<bool> StartCANDaqing(List<SAEPid> obdiiPidList, System.Func<ZeusDevice.ZeusPID, Task> onData)
        {
            _isDaqing = true;
            return true;
        }

        /// <summary>
        /// Returns true whether or not daqing was running.
        /// </summary>
        public async Task<bool> StopCANDaqing()
        {
            var returnValue = false;
            if (_isDaqing)
            {
                _isDaqing = false;
                returnValue = true;
            }
            else
            {
                returnValue = true;
            }
            return returnValue;
        }

        /// <summary>
        /// Returns null for every input, so errors reach ErrorCallback only through a message's
        /// Error text.
        /// </summary>
        protected List<int> ErrorHandler(byte[] bytes)
        {
            return null;
        }

        /// <summary>
        /// Returns null when there is no central or it cannot send commands. When sendMessage is a
        /// ZeusCANMessage, only frames with its ResponseID are collected. Matching frames are
        /// appended until responsePacketCount is used up: for the VIN request with 3, the callback
        /// returns 0, 0, then -1 after the 0x22 frame, leaving 24 bytes.
        /// </summary>
        public async Task<CANMessage> SendReceiveAsync(CANMessage sendMessage, int timeout_ms = 0, bool blockUntilCallback = true, int responsePacketCount = 1)
        {
            CANMessage returnMessage = null;
            if (_bleCentral != null && _bleCentral.CanSendCommands)
            {
                var waiting = true;
                var responseId = -1;
                if (sendMessage is ZeusCANMessage)
                {
                    responseId = ((ZeusCANMessage)sendMessage).ResponseID;
                }
                Func<CANMessage, int> receiveFunction = (fromDeviceMessage) =>
                {
                    List<int> errorList = null;
                    if (fromDeviceMessage != null && fromDeviceMessage.Data != null)
                    {
                        errorList = ErrorHandler(fromDeviceMessage.Data);
                    }
                    if (errorList != null || !string.IsNullOrEmpty(fromDeviceMessage?.Error))
                    {
                        if (ErrorCallback != null)
                        {
                            ErrorCallback.Invoke(errorList);
                        }
                    }
                    else if (fromDeviceMessage != null)
                    {
                        if (responseId == -1 || fromDeviceMessage.ID == responseId)
                        {
                            if (returnMessage == null)
                            {
                                returnMessage = new CANMessage();
                            }
                            // When several packets are expected, a leading consecutive frame (0x21
                            // or above) arriving before anything is collected is skipped, so
                            // assembly starts at a first frame.
                            if (returnMessage.DataLength == 0 && fromDeviceMessage.DataLength > 0 && fromDeviceMessage.Data[0] >= 0x21 && responsePacketCount > 1)
                            {
                                return 0;
                            }
                            returnMessage.Append(fromDeviceMessage);
                            BleCentral.Instance.StatusMessage = $"************* returnMessage: {returnMessage.ID.ToString("X4")} : {BitConverter.ToString(returnMessage.Data)}";
                            if (--responsePacketCount > 0)
                            {
                                return 0;
                            }
                        }
                        else if(responseId != -1)
						{
                            // A non-matching frame also falls through to end the wait, keeping
                            // whatever was collected so far.
                            BleCentral.Instance.StatusMessage = $"************* CAN message not matched: {fromDeviceMessage.ID.ToString("X4")} : {(fromDeviceMessage.Data != null ? BitConverter.ToString(fromDeviceMessage.Data) : string.Empty)}";
                        }
                    }
                    waiting = false;
                    return -1;
                };
                if(_bleCentral.SendReceive(receiveFunction, sendMessage, timeout_ms, blockUntilCallback))
                {
                    // This loop has no timeout of its own; it ends only when the callback clears
                    // waiting, and is skipped entirely when blockUntilCallback is false.
                    while (waiting && blockUntilCallback)
                    {
                        await Task.Delay(10);
                    }
                }
                else
				{
                    _bleCentral.StatusMessage = "Error sending / receiving from Zeus CAN";
				}
            }
            return returnMessage;
        }
    }
}
