/*
 * Reads and writes a three-way splash screen choice held in a vehicle setting, using BleCentral
 * CAN messages, and exposes it as "0", "1" or "2" in SplashScreenSetting. Showing the view
 * re-points the information command and starts a read. The read caches ten data bytes from two
 * reply frames in splashScreenReplyMessage and sets gotReadMessage. UpdateCommand checks the
 * ignition through VehicleType, then WriteSplashScreen sends the cached bytes back with only the
 * low three bits of one byte replaced, so a write is refused until a read has completed. Progress
 * and errors go to StatusMessage, and MainPageViewModel's busy indicator is raised while work is
 * pending.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Parallax.Models;
using Parallax.Views;
using DrasaRio.Models;
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Parallax.ViewModels
{
    public class SplashScreenViewModel : BaseViewModel
    {
        /// <summary>
        /// Set once the follow-on reply frame of a read has been cached. Nothing here clears it, so
        /// a read from an earlier showing still permits writes.
        /// </summary>
        private bool gotReadMessage;

        string _splashScreenSetting;
        /// <summary>
        /// Holds "0", "1" or "2". The read maps the vehicle's value into this range and the write
        /// maps it back; any other string is written as if it were "0".
        /// </summary>
        public string SplashScreenSetting
        {
            get
            {
                return _splashScreenSetting;
            }

            set
            {
                if (_splashScreenSetting != value)
                {
                    _splashScreenSetting = value;
                    SafePropertyChanged("SplashScreenSetting");
                }
            }
        }

        public SplashScreenViewModel()
        {
            OnShowEvent += SplashScreenViewModel_OnShowEvent;
        }

        protected void SplashScreenViewModel_OnShowEvent(object sender, ShowEventArgs showEventArgs)
        {
            // Every showing re-points the info button and starts a fresh read.
            if (showEventArgs.ContentViewName.Equals("SplashScreen") && showEventArgs.Showing)
            {
                if (MainPageViewModel.Instance != null)
                {
                    // Replaces the shared InfoCommand so the main page's info button opens the
                    // splash screen detail. This is skipped when no main page instance exists.
                    MainPageViewModel.Instance.InfoCommand = new Command(() =>
                    {
                        MainPageViewModel.Instance.ShowInformation(InfoHelpViewModel.Views.SplashScreenDetail);
                    });
                }
                ReadSplashScreen();
            }
        }

        public ICommand UpdateCommand
        {
            get
            {
                return new Command(() =>
                {
                    // Busy is raised before the ignition check. It is cleared either on the
                    // key-not-on path or in the write callback.
                    MainPageViewModel.Instance.BusyIndicator = true;
                    // KeyInOnPosition reports through a callback. A false result stops the update
                    // with an instruction to turn the ignition on without starting the engine, and
                    // no message is sent.
                    VehicleType.Instance.KeyInOnPosition((keyInOnPosition) =>
                    {
                        if (!keyInOnPosition)
                        {
                            MainPageViewModel.Instance.BusyIndicator = false;
                            MainPageViewModel.Instance.MessageBox("Attention", "Turn Ignition to ON, Do not start engine");
                            return;
                        }
                        BleCentral.StatusMessage = "Update Splash Screen";
                        // This callback can run on the write task's thread rather than the
                        // caller's. It clears busy and awaits the result message.
                        WriteSplashScreen(async (writeSplashScreenSuccess) =>
                        {
                            MainPageViewModel.Instance.BusyIndicator = false;
                            if (writeSplashScreenSuccess)
                            {
                                await MainPageViewModel.Instance.MessageBoxAsync("Success",
                                "Modification Was Successful, Please Power Cycle Ignition", "", "OK", 0, false, Colors.Green, null);
                            }
                            else
                            {
                                await MainPageViewModel.Instance.MessageBoxAsync("Splash Screen Modification Was Not Successful",
                                    "", "", "OK", 0, false, null, null);
                            }

                        });
                    });

                });
            }
        }


        /// <summary>
        /// Slots 0-2 hold Data[5..7] of the first reply frame, and slots 3-9 hold Data[1..7] of the
        /// follow-on frame. The write sends them back in the same order.
        /// </summary>
        byte[] splashScreenReplyMessage = new byte[10];
        private void ReadSplashScreen()
        {
            // In demo or vehicle-not-supported mode no messages are sent and the setting is fixed
            // to "2". gotReadMessage stays false, so a later write is refused.
            if (MainPageViewModel.Instance.IsDemoMode || MainPageViewModel.Instance.IsVehicleNotSupportedMode)
            {
                SplashScreenSetting = "2";  // Rubicon
                return;
            }

            // When commands cannot be sent the method does nothing, leaving the setting, the
            // status and the busy indicator as they were.
            if (BleCentral.CanSendCommands)
            {
                StatusMessage = "Splash Screen Read";
                try
                {

                    MainPageViewModel.Instance.BusyIndicator = true;

                    // Sent first with no reply handler; the read request follows only if this one
                    // was queued.
                    var diagRight = new CANMessage()
                    {
                        ID = 0x620,
                        Data = new Byte[] { 2, 0x10, 0x03, 0, 0, 0, 0, 0, 1 }
                    };

                    if (!BleCentral.SendReceive(null, diagRight))
                    {
                        MainPageViewModel.Instance.BusyIndicator = false;
                        StatusMessage = "Error queueing read Splash Screen diagnostic can message";
                        return;
                    }

                    var txpdu = new CANMessage()
                    {
                        ID = 0x620,
                        Data = new Byte[] { 3, 0x22, 0x01, 0x23, 0x00, 0x00, 0, 0x00, 1 }  // Data already has the number of data bytes included
                    };

                    // The handler returns 0 to keep the exchange open and -1 to end it, as the
                    // follow-on branch marks. The first reply frame must arrive before the
                    // follow-on frame for slots 0-2 to hold this read's data.
                    if (!BleCentral.SendReceive((canMessage) =>
                    {
                        if (!String.IsNullOrEmpty(canMessage.Error))
                        {
                            MainPageViewModel.Instance.BusyIndicator = false;
                            StatusMessage = "Error processing read Splash Screen can message: " + canMessage.Error;
                            return -1;
                        }
                        else if (canMessage.Compare(0x504, new Byte[] { 0x10, 0x0B, 0x62, 0x01, 0x23 }))
                        {
                            splashScreenReplyMessage[0] = canMessage.Data[5];
                            splashScreenReplyMessage[1] = canMessage.Data[6];
                            splashScreenReplyMessage[2] = canMessage.Data[7];

                            // Only the low three bits of Data[7] select the screen. For example,
                            // 0x2D & 7 = 5 sets "1"; values other than 4, 5 or 6 fall back to "0".
                            if ((canMessage.Data[7] & 7) == 4)
                            {
                                SplashScreenSetting = "0";  // Sport
                            }
                            else if ((canMessage.Data[7] & 7) == 5)
                            {
                                SplashScreenSetting = "1";  // Sahara
                            }
                            else if ((canMessage.Data[7] & 7) == 6)
                            {
                                SplashScreenSetting = "2";  // Rubicon
                            }
                            else
                            {
                                SplashScreenSetting = "0";  // Sport
                            }

                            // Returning 0 waits for the follow-on frame, and busy stays raised
                            // until it arrives.
                            return 0;
                        }
                        else if (canMessage.Compare(0x504, new Byte[] { 0x21 }))
                        {
                            // The follow-on frame completes the cache. Only here is busy cleared
                            // on success and gotReadMessage set.
                            splashScreenReplyMessage[3] = canMessage.Data[1];
                            splashScreenReplyMessage[4] = canMessage.Data[2];
                            splashScreenReplyMessage[5] = canMessage.Data[3];
                            splashScreenReplyMessage[6] = canMessage.Data[4];
                            splashScreenReplyMessage[7] = canMessage.Data[5];
                            splashScreenReplyMessage[8] = canMessage.Data[6];
                            splashScreenReplyMessage[9] = canMessage.Data[7];
                            MainPageViewModel.Instance.BusyIndicator = false;
                            gotReadMessage = true;
                            return -1; // done
                        }
                        else if (canMessage.Compare(0x628, new Byte[] { 0x7f, 0x03, 0x22, 0x01, 0x23 }))
                        {
                            // A matching negative reply ends the read without setting
                            // gotReadMessage.
                            MainPageViewModel.Instance.BusyIndicator = false;
                            StatusMessage = "Error no reply for read Splash Screen";
                            return -1;
                        }
                        // Messages that match none of the patterns are ignored and the exchange
                        // continues.
                        return 0;
                    }, txpdu))
                    {
                        MainPageViewModel.Instance.BusyIndicator = false;
                        StatusMessage = "Error queueing read Splash Screen can message";
                    }
                }
                catch (Exception ex)
                {
                    MainPageViewModel.Instance.BusyIndicator = false;
                    StatusMessage = "Splash Screen Read Exception: " + ex.Message;
                }
            }
        }


        /// <summary>
        /// Runs the write on a started Task, so the method returns at once and reports only through
        /// callback(true) or callback(false). A null callback throws synchronously, before any task
        /// starts.
        /// </summary>
        private void WriteSplashScreen(Action<bool> callback)
        {
            if (callback == null)
            {
                throw new Exception("WriteSplashScreen Callback is null");
            }

            Task task = new Task(() =>
            {
                // The connection and prior-read checks run inside the task, so their failures also
                // arrive through the callback.
                if (!BleCentral.CanSendCommands)
                {
                    callback(false);
                    return;
                }

                if (!gotReadMessage)
                {
                    StatusMessage = "Error cannot write Splash Screen before read Splash Screen";
                    callback(false);
                    return;
                }

                StatusMessage = "Splash Screen Write";
                try
                {
                    // Send CAN message
                    byte writeByte = (byte)(splashScreenReplyMessage[2] & 0xf8);
                    string analyticsMessage = "";
                    // writeByte keeps the upper five bits of cached slot 2 (mask 0xf8) and takes
                    // its low three bits from the choice. A cached 0x2D with "2" gives 0x28 | 6 =
                    // 0x2E. An unknown setting writes 4, the same as "0".
                    switch (SplashScreenSetting)
                    {
                        case "0":
                            writeByte |= 4;
                            analyticsMessage = "Sport";
                            break;
                        case "1":
                            writeByte |= 5;
                            analyticsMessage = "Sahara";
                            break;
                        case "2":
                            writeByte |= 6;
                            analyticsMessage = "Rubicon";
                            break;
                        default:
                            writeByte |= 4;
                            analyticsMessage = "Sport";
                            break;
                    }
                    // The event is logged before any message is queued, so an attempt is tracked
                    // even if queueing then fails.
                    MainPageViewModel.Instance.AnalyticsTrackEvent("Write Splash Screen: "+ analyticsMessage, null);

                    var diagRight = new CANMessage()
                    {
                        ID = 0x620,
                        Data = new Byte[] { 2, 0x10, 0x03, 0, 0, 0, 0, 0, 1 }
                    };
                    if (!BleCentral.SendReceive(null, diagRight))
                    {
                        StatusMessage = "Error queueing write Splash Screen diagnostic can message";
                        callback(false);
                        return;
                    }

                    // This frame carries cached slots 0 and 1 unchanged plus the modified byte,
                    // and txpdu2 carries slots 3-9 exactly as read. Every bit except the low three
                    // of slot 2 therefore goes back as the vehicle sent it.
                    var txpdu = new CANMessage()
                    {
                        ID = 0x620,
                        Data = new Byte[] { 0x10, 0x0B, 0x2E, 0x01, 0x23,
                            splashScreenReplyMessage[0], splashScreenReplyMessage[1], writeByte, 1 }
                    };



                    // Queued with no handler; only the follow-on frame below has a reply handler.
                    if (!BleCentral.SendReceive(null, txpdu))
                    {
                        StatusMessage = "Error queueing write Splash Screen can message";
                        callback(false);
                        return;
                    }

                    var txpdu2 = new CANMessage()
                    {
                        ID = 0x620,
                        Data = new Byte[] { 0x21,
                            splashScreenReplyMessage[3], splashScreenReplyMessage[4], splashScreenReplyMessage[5],
                            splashScreenReplyMessage[6], splashScreenReplyMessage[7], splashScreenReplyMessage[8],
                            splashScreenReplyMessage[9], 1 }
                    };

                    // Calls callback(true) on the matching positive reply and callback(false) on
                    // an error or a matching negative reply. Other messages return 0 and leave the
                    // callback pending.
                    if (!BleCentral.SendReceive((canMessage) =>
                    {
                        if (!String.IsNullOrEmpty(canMessage.Error))
                        {
                            StatusMessage = "Error processing write Splash Screen can message: " + canMessage.Error;
                            callback(false);
                            return -1;
                        }
                        else if (canMessage.Compare(0x504, new Byte[] { 0x03, 0x6e, 0x01, 0x23 }))
                        {
                            callback(true);
                            return -1;
                        }
                        else if (canMessage.Compare(0x628, new Byte[] { 0x7f, 0x10, 0x0b, 0x2e, 0x01, 0x23 }))
                        {
                            StatusMessage = "Error no reply for write Splash Screen";
                            callback(false);
                            return -1;
                        }
                        return 0;
                    }, txpdu2))
                    {
                        StatusMessage = "Error queueing write Splash Screen can message";
                        callback(false);
                    }

                }
                catch (Exception ex)
                {
                    StatusMessage = "Splash Screen Write Exception: " + ex.Message;
                    callback(false);
                }
            });

            // The task starts here, and WriteSplashScreen returns before any message is sent.
            task.Start();
        }
    }
}
