/*
 * Keeps one shared record of the detected vehicle make, with flags that ToString turns into a
 * label, and probes the car through the dongle behind BleCentral.Instance with OBD-style requests
 * sent to ID 0x7E0, whose replies come back as CANMessage objects. KeyInOnPosition and
 * EngineRunning each send one request from a new Task and report through their callback.
 * VehiclePresent repeats a PID 0x0C request until a reply satisfies it, the user cancels a prompt,
 * or queueing fails. Every probe checks BleCentral.Instance.CanSendCommands before sending
 * anything.
 */
using System;
using System.Threading.Tasks;
using Parallax.ViewModels;
using DrasaRio.Models;
using DrasaRio.Services;

#pragma warning disable CS0168

namespace Parallax.Models
{
    public class VehicleType
    {
        /// <summary>
        /// Set by Initialize to the last non-null VIN passed in.
        /// </summary>
        private string _vin = null;

        private static VehicleType _instance = null;

        public bool IsFord67 { get; set; }
        public bool IsDodge { get; set; }

        public bool IsTellevikS58 { get; set; }

        /// <summary>
        /// Read from the main view model on each access, not stored.
        /// </summary>
        public bool IsDemoMode => MainPageViewModel.Instance.IsDemoMode;

        public int Year { get; set; }


        /// <summary>
        /// Created once, on first access. The brand is read only then, so IsTellevikS58 reflects
        /// the brand at that moment.
        /// </summary>
        public static VehicleType Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new VehicleType();
                    _instance.IsTellevikS58 = ParallaxMAUI.App.Instance.BrandType == ParallaxMAUI.App.BrandTypes.DINANPCU;
                }

                return _instance;
            }
        }

        public override string ToString()
        {
            // Flags are checked in a fixed order, so a vehicle with both IsFord67 and
            // IsTellevikS58 set reports "Ford"; with no flag set and no demo mode the label is
            // "SAE".
            if (IsFord67)
            {
                return "Ford";
            } else if (IsDodge)
            {
                return "Dodge";
            } else if (IsTellevikS58)
            {
                return "S58";
            } else if (IsDemoMode)
            {
                return "Demo Mode";
            }

            return "SAE";
        }

        /// <summary>
        /// Clears the Ford and Dodge flags, then for a non-null VIN reports through callback: null
        /// when the dongle is connected and can take commands, or an error text otherwise; a null
        /// VIN leaves the callback uncalled.
        /// </summary>
        public void Initialize(string vin, Action<string> callback)
        {
            IsFord67 = false;
            IsDodge = false;
            if (vin != null)
            {
                _vin = vin;

                if (BleCentral.Instance.Connected)
                {
                    if (BleCentral.Instance.CanSendCommands)
                    {
                        if (callback != null)
                        {
                            callback(null);
                            return;
                        }
                    }
                    else
                    {
                        callback("Can't send commands to the dongle");
                        return;
                    }
                }
                else
                {
                    callback("Not connected to the dongle.");
                }
            }
        }

        /// <summary>
        /// Returns true once a PID 0x0C reply satisfies requireEngineRunning; the title, message
        /// and button texts feed the prompt shown when the reply doesn't satisfy it or carries an
        /// error.
        /// </summary>
        public async Task<bool> VehiclePresent(bool requireEngineRunning, 
             string title, string message, string cancelText, string okText)
        {
            bool result = false;
            // result, waiting and sendRequest are captured by the local function and its
            // callbacks; both loops stop when waiting turns false, which happens only on success,
            // on Cancel, or when SendReceive refuses the request.
            bool waiting = true;
            bool sendRequest = true;
            // Without a dongle able to take commands, no request is sent and false is returned.
            if (BleCentral.Instance != null && BleCentral.Instance.CanSendCommands)
            {
                MainPageViewModel.Instance.BusyIndicator = true;
                // Because the local function is async void, this Task completes at its first
                // await, so progress is tracked through the waiting flag rather than through the
                // Task.
                Task task = new Task(ReqquestToSendEngineRunning);
                task.Start();
                while (waiting)
                {
                    await Task.Delay(100);
                }
                MainPageViewModel.Instance.BusyIndicator = false;
            }
            System.Console.WriteLine($"Result: {result}");
            return result;

            async void ReqquestToSendEngineRunning()

            {
                CANMessage sendMessage = new CANMessage()
                {
                    ID = 0x7E0,
                    Data = new byte[] { 0x02, 0x01, 0x0C, 0x00, 0x00,
                        0x00, 0x00, 0x00, 0x01 }
                };

                // Returns -1 once it has dealt with an error or a matching reply, and 0 for any
                // other message.
                Func <CANMessage, int> callback = (canMessage) =>
                {
                    bool messageShowing = false;
                    Action showMessageBox = () =>
                    {
                        if (!messageShowing)
                        {
                            MainPageViewModel.Instance.BusyIndicator = false;
                            messageShowing = true;
                            // Cancel ends the wait with false; OK turns the busy indicator back on
                            // and sets sendRequest, so the loop below sends the request again.
                            MainPageViewModel.Instance.MessageBox(title,
                                message,
                                cancelText, //cancel.. result is false (we don't have a valid vehicle for this transfer case)
                                okText,
                                () =>
                                {
                                    messageShowing = false;
                                    result = false;
                                    waiting = false;
                                },
                                () =>
                                {
                                    MainPageViewModel.Instance.BusyIndicator = true;
                                    messageShowing = false;
                                    sendRequest = true;
                                },
                                false);
                        }
                    };

                    if (! string.IsNullOrEmpty(canMessage.Error))
                    {
                        showMessageBox();
                        return -1;
                    }

                    Console.WriteLine("6");

                    // Bytes 0x04, 0x41, 0x0C mark a positive reply to the PID 0x0C request; bytes
                    // 3 and 4 hold the value and any nonzero byte counts as running, e.g. 0x00
                    // 0x00 brings up the prompt when requireEngineRunning is set.
                    if (canMessage.Data[0] == 0x04 &&
                        canMessage.Data[1] == 0x41 &&
                        canMessage.Data[2] == 0x0C)
                    {
                        if (! requireEngineRunning || 
                            (canMessage.Data[3] | canMessage.Data[4]) != 0)
                        {
                            result = true;
                            waiting = false;
                        }
                        else
                        {
                            showMessageBox();
                        }
                        return -1;
                    }
                    return 0;
                };

                while (waiting)
                {
                    // A request is sent only when sendRequest is set, which happens at the start
                    // and after OK in the prompt; a successful queue clears it, so the loop then
                    // just waits for the callback.
                    if (sendRequest)
                    {
                        if (
                          BleCentral.Instance.SendReceive(callback, sendMessage, 3000, true))
                        {
                            sendRequest = false;
                        }
                        else
                        {
                            // If SendReceive returns false the probe gives up, leaving result
                            // false.
                            waiting = false;
                        }
                    }
                    if (waiting)
                    {
                        await Task.Delay(100);
                    }
                }
            }
        }


        /// <summary>
        /// Private so that Instance is the only way to get an object.
        /// </summary>
        private VehicleType()
        {

        }

        /// <summary>
        /// Returns at once; the check runs on a new Task and the answer arrives on callback, which
        /// must be non-null because the paths below call it without checking.
        /// </summary>
        public void KeyInOnPosition(Action<bool> callback)
        {
            if (callback == null)
            {
                throw new Exception("KeyInOnPosition Callback is null");
            }
                new Task(()=> {
                try
                {
                    if (!BleCentral.Instance.CanSendCommands)
                    {
                        callback(false);
                        return;
                    }

                    Func<CANMessage, int> action = (canMessage) =>
                    {
                            if (!string.IsNullOrEmpty(canMessage.Error))
                            {
                                BleCentral.Instance.StatusMessage = "Error processing Key Position can message: " + canMessage.Error;
                                callback(false);
                                return -1;
                            }
                        // A reply from 0x7E8 matching this header counts as key-on without looking
                        // at its data bytes; the 0x7F match is reported as no reply.
                        if (canMessage.Compare(0x7E8, 0x04, 0x41, 0x42))
                        {
                            callback(true);
                            return -1;

                        }
                        else if (canMessage.Compare(0x7E8, 0x7F, 0x02, 0x01, 0x42))
                        {
                            BleCentral.Instance.StatusMessage = "Error no reply for Key Position";
                            callback(false);
                            return -1;
                        }
                        return 0;
                    };

                    CANMessage sendMessage = new CANMessage()
                    {
                        ID = 0x7E0,
                        Data = new byte[] { 0x02, 0x01, 0x42, 0x00, 0x00, 0x00, 0x00, 0x00, 0x01 }
                    };

                        // When SendReceive returns false, callback gets false here and
                        // StatusMessage gets a queueing error.
                        if (!BleCentral.Instance.SendReceive(action, sendMessage, 5000))
                        {
                            BleCentral.Instance.StatusMessage = "Error queueing Key Position can message";
                            callback(false);
                            return;
                        }
                }
                catch (Exception ex)
                {
                    // Exceptions clear the busy indicator, put the message in StatusMessage, and
                    // answer false.
                    MainPageViewModel.Instance.BusyIndicator = false;
                    BleCentral.Instance.StatusMessage = "KeyInOnPosition Exception: " + ex.Message;
                    callback(false);
                }

            }).Start();

            return;

        }

        /// <summary>
        /// Follows the same pattern as KeyInOnPosition, but asks for PID 0x0C and answers true only
        /// for a nonzero value.
        /// </summary>
        public void EngineRunning(Action<bool> callback)
        {
            if (callback == null)
            {
                throw new Exception("EngineRunning Callback is null");
            }
            new Task(() => {
                try
                {
                    if (!BleCentral.Instance.CanSendCommands)
                    {
                        callback(false);
                        return;
                    }

                    Func<CANMessage, int> action = (canMessage) =>
                    {
                        if (!string.IsNullOrEmpty(canMessage.Error))
                        {
                            BleCentral.Instance.StatusMessage = "Error processing RPM can message: " + canMessage.Error;
                            callback(false);
                            return -1;
                        }
                        if (canMessage.Compare(0x7E8, 0x04, 0x41, 0x0C))
                        {
                                // 0.25 multiplies the shifted byte 3 before byte 4 is added:
                                // Data[3]=0x0B and Data[4]=0x40 give 0.25*2816 + 64 = 768; the
                                // maximum, 64*255 + 255 = 16575, fits a ushort, so value is zero
                                // only when both bytes are zero.
                                ushort value = (ushort)(0.25 * (canMessage.Data[3] << 8) + canMessage.Data[4]);
                                if (value > 0)
                                {
                                    callback(true);
                                }
                                else
                                {
                                    callback(false);
                                }
                                return -1;
                            }
                        else if (canMessage.Compare(0x7E8, 0x7F, 0x02, 0x01, 0x0C))
                        {
                            BleCentral.Instance.StatusMessage = "Error no reply for RPM";
                            callback(false);
                            return -1;
                        }
                        return 0;
                    };

                    CANMessage sendMessage = new CANMessage()
                    {
                        ID = 0x7E0,
                        Data = new byte[] { 0x02, 0x01, 0x0C, 0x00, 0x00, 0x00, 0x00, 0x00, 0x01 }
                    };

                    if ( !BleCentral.Instance.SendReceive(action, sendMessage, 5000))
                    {
                        BleCentral.Instance.StatusMessage = "Error queueing RPM can message";
                        callback(false);
                       return;
                    }
                }
                catch (Exception ex)
                {
                    MainPageViewModel.Instance.BusyIndicator = false;
                    BleCentral.Instance.StatusMessage = "EngineRunning Exception: " + ex.Message;
                    callback(false);
                }

            }).Start();
        }
    }
}
