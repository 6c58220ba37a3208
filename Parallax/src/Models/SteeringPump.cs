/*
 * Reads and changes one flag, bit 0x04 of a stored byte, in a ten-byte block held by a module
 * reached over CAN through BleCentral. A read sends a session message, then a request whose reply
 * arrives in two frames; the handler copies both frames into steeringPumpReplyMessage and reports
 * On or Off from the flag. A write depends on that buffer: it sends all ten bytes back unchanged
 * except the flag, again as two frames after a session message. Both methods return true once
 * their last request is queued and report the outcome later through the Results callback, which
 * clears the busy indicator.
 */
using DrasaRio.Models;
using DrasaRio.Services;
using Parallax.ViewModels;

namespace Parallax.Models
{
    public class SteeringPump
    {
        /// <summary>
        /// Error covers failed or rejected exchanges; On means bit 0x04 is set.
        /// </summary>
        public enum Results
        {
            Error,
            Off,
            On
        }

        /// <summary>
        /// True when bit 0x04 of the first reply frame's Data[6] was set. It is assigned from that
        /// frame but only reported after the second frame arrives.
        /// </summary>
        private bool _steeringPump { get; set; }
        /// <summary>
        /// Reassembled reply: slots 0 to 2 come from Data[5..7] of the first frame, and slots 3 to
        /// 9 come from Data[1..7] of the frame starting with 0x21. WriteSteeringPump sends these
        /// bytes back, so they must come from a finished read.
        /// </summary>
        byte[] steeringPumpReplyMessage = new byte[10];
        /// <summary>
        /// Set only after both reply frames have arrived; until then WriteSteeringPump refuses to
        /// send.
        /// </summary>
        bool gotStreeringPumpReadMessage = false;

        public bool ReadSteeringPump(Action<Results> callback)
        {
            if (callback == null)
            {
                return false;
            }

            if (!BleCentral.Instance.CanSendCommands)
            {
                return false;
            }

            BleCentral.Instance.StatusMessage = "Steering Pump Read";

            try
            {
                MainPageViewModel.Instance.BusyIndicator = true;

                CANMessage diagnosticSessionControlCANMessage = new CANMessage
                {
                    ID = 0x620,
                    Data = new byte[] { 0x02, 0x10, 0x03, 0x00, 0x00, 0x00, 0x00, 0x00, 0x01 }
                };

                // Passed with a null handler, so this method inspects no reply to the session
                // message; only the read request below has a handler.
                if (!BleCentral.Instance.SendReceive(null, diagnosticSessionControlCANMessage, 0, false))
                {
                    MainPageViewModel.Instance.BusyIndicator = false;
                    BleCentral.Instance.StatusMessage = "Error queueing read Steering Pump diagnostic can message";
                    return false;
                }

                CANMessage readSteeringPumpCANMessage = new CANMessage
                {
                    ID = 0x620,
                    Data = new byte[] { 0x03, 0x22, 0xF0, 0x11, 0x00, 0x00, 0x00, 0x00, 0x01 }
                };

                if (!BleCentral.Instance.SendReceive((CANMessage canMessage) =>
                {
                    if (!String.IsNullOrEmpty(canMessage.Error))
                    {
                        MainPageViewModel.Instance.BusyIndicator = false;
                        BleCentral.Instance.StatusMessage = "Error processing read Steering Pump can message: " + canMessage.Error;
                        callback(Results.Error);
                        return -1;
                    }

                    // First reply frame: it fills buffer slots 0 to 2 and sets the flag, then
                    // returns 0 as for ignored frames, so no result is reported yet.
                    if (canMessage.Compare(0x504, new byte[] { 0x10, 0x0B, 0x62, 0xF0, 0x11 }))
                    {
                        steeringPumpReplyMessage[0] = canMessage.Data[5];
                        steeringPumpReplyMessage[1] = canMessage.Data[6];
                        steeringPumpReplyMessage[2] = canMessage.Data[7];

                        if ((canMessage.Data[6] & 0x04) == 0x04)
                        {
                            _steeringPump = true;
                        }
                        else
                        {
                            _steeringPump = false;
                        }

                        return 0;
                    }
                    else if (canMessage.Compare(0x504, new byte[] { 0x21 }))
                    {
                        steeringPumpReplyMessage[3] = canMessage.Data[1];
                        steeringPumpReplyMessage[4] = canMessage.Data[2];
                        steeringPumpReplyMessage[5] = canMessage.Data[3];
                        steeringPumpReplyMessage[6] = canMessage.Data[4];
                        steeringPumpReplyMessage[7] = canMessage.Data[5];
                        steeringPumpReplyMessage[8] = canMessage.Data[6];
                        steeringPumpReplyMessage[9] = canMessage.Data[7];

                        MainPageViewModel.Instance.BusyIndicator = false;
                        gotStreeringPumpReadMessage = true;
                        callback(_steeringPump == true ? Results.On : Results.Off);
                        return -1;
                    }
                    else if (canMessage.Compare(0x628, new byte[] { 0x7f, 0x03, 0x22, 0xF0, 0x11 }))
                    {
                        MainPageViewModel.Instance.BusyIndicator = false;
                        BleCentral.Instance.StatusMessage = "Error no reply for read Steering Pump";
                        callback(Results.Error);

                        return -1;
                    }

                    return 0;
                }, readSteeringPumpCANMessage, 5000, false))
                {
                    MainPageViewModel.Instance.BusyIndicator = false;
                    BleCentral.Instance.StatusMessage = "Error queueing read Steering Pump can message";
                    return false;
                }
            }
            catch (Exception ex)
            {
                MainPageViewModel.Instance.BusyIndicator = false;
                BleCentral.Instance.StatusMessage = "Steering Pump Read Exception: " + ex.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Unlike the read, the prior-read check comes before the link check, and it is the only
        /// early exit that writes status text.
        /// </summary>
        public bool WriteSteeringPump(bool steeringPump, Action<Results> callback)
        {
            if (callback == null)
            {
                return false;
            }

            if (!gotStreeringPumpReadMessage)
            {
                BleCentral.Instance.StatusMessage = "Error cannot write Steering Pump before read Steering Pump";
                return false;
            }

            if (!BleCentral.Instance.CanSendCommands)
            {
                return false;
            }

            BleCentral.Instance.StatusMessage = "Steering Pump Write";

            try
            {
                MainPageViewModel.Instance.BusyIndicator = true;
                MainPageViewModel.Instance.AnalyticsTrackEvent("Write Steering Pump", null);

                byte data;

                // Only bit 0x04 of slot 1 changes, and all other bits are preserved. For example,
                // 0x31 becomes 0x35 when enabling, and 0x35 becomes 0x31 when disabling.
                if (steeringPump)
                {
                    data = (byte)(steeringPumpReplyMessage[1] | 0x04);
                }
                else
                {
                    data = (byte)(steeringPumpReplyMessage[1] & ~0x04);
                }

                CANMessage diagnosticSessionControlCANMessage = new CANMessage
                {
                    ID = 0x620,
                    Data = new byte[] { 0x02, 0x10, 0x03, 0x00, 0x00, 0x00, 0x00, 0x00, 0x01 }
                };

                if (!BleCentral.Instance.SendReceive(null, diagnosticSessionControlCANMessage, 0, false))
                {
                    MainPageViewModel.Instance.BusyIndicator = false;
                    BleCentral.Instance.StatusMessage = "Error queueing write Steering Pump diagnostic can message";
                    return false;
                }

                // Same layout as the first read reply frame: bytes 5 to 7 carry slot 0, the edited
                // slot 1 and slot 2. The prefix differs from the reply's only in its third byte
                // (0x2E instead of 0x62).
                CANMessage writeSteeringPumpCANMessage0x10 = new CANMessage
                {
                    ID = 0x620,
                    Data = new byte[] { 0x10, 0x0B, 0x2E, 0xF0, 0x11, steeringPumpReplyMessage[0], data, steeringPumpReplyMessage[2], 0x01 }
                };

                if (!BleCentral.Instance.SendReceive(null, writeSteeringPumpCANMessage0x10, 0, false))
                {
                    MainPageViewModel.Instance.BusyIndicator = false;
                    BleCentral.Instance.StatusMessage = "Error queueing write Steering Pump can message";
                    return false;
                }

                // Second frame with slots 3 to 9 unchanged. Only this last send has a handler, so
                // replies to the earlier sends are not inspected.
                CANMessage writeSteeringPumpCANMessage0x21 = new CANMessage
                {
                    ID = 0x620,
                    Data = new byte[] { 0x21, steeringPumpReplyMessage[3], steeringPumpReplyMessage[4], steeringPumpReplyMessage[5], steeringPumpReplyMessage[6], steeringPumpReplyMessage[7], steeringPumpReplyMessage[8], steeringPumpReplyMessage[9], 0x01 }
                };

                if (!BleCentral.Instance.SendReceive((CANMessage canMessage) =>
                {
                    if (!String.IsNullOrEmpty(canMessage.Error))
                    {
                        MainPageViewModel.Instance.BusyIndicator = false;
                        BleCentral.Instance.StatusMessage = "Error processing write Steering Pump can message: " + canMessage.Error;
                        callback(Results.Error);
                        return -1;
                    }

                    // Success is a frame on 0x504 starting with 0x03 0x6E 0xF0 0x11. The reported
                    // state is the requested one, and the buffer is not updated, so it keeps the
                    // values from the last read.
                    if (canMessage.Compare(0x504, new byte[] { 0x03, 0x6E, 0xF0, 0x11 }))
                    {
                        MainPageViewModel.Instance.BusyIndicator = false;
                        callback(steeringPump == true ? Results.On : Results.Off);
                        return -1;
                    }
                    else if (canMessage.Compare(0x628, new byte[] { 0x7f, 0x10, 0x0B, 0x2E, 0xF0, 0x11 }))
                    {
                        MainPageViewModel.Instance.BusyIndicator = false;
                        BleCentral.Instance.StatusMessage = "Error no reply for write Steering Pump";
                        callback(Results.Error);

                        return -1;
                    }

                    return 0;
                }, writeSteeringPumpCANMessage0x21, 5000, false))
                {
                    MainPageViewModel.Instance.BusyIndicator = false;
                    BleCentral.Instance.StatusMessage = "Error queueing write Steering Pump can message";
                    return false;
                }
            }
            catch (Exception ex)
            {
                MainPageViewModel.Instance.BusyIndicator = false;
                BleCentral.Instance.StatusMessage = "Steering Pump Write Exception: " + ex.Message;
                return false;
            }

            return true;
        }
    }
}
