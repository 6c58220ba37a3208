/*
 * Reads and toggles one on/off flag of the sway bar system over BleCentral CAN messages. Showing
 * the view reads the setting: the two reply frames are cached in swayBarReplyMessage, bit 0x08 of
 * one cached byte drives SwayBarIsToggled, and gotReadMessage is set. The switch command flips the
 * local flag and calls WriteSwayBar. That method resends the cached bytes with only that bit
 * changed and is refused until a read has completed. Both methods queue their messages on the
 * calling thread and report only through StatusMessage and MainPageViewModel's busy indicator.
 */
using Microsoft.Maui.Controls;
using Parallax.Models;
using DrasaRio.Models;
using System;
using System.Windows.Input;

namespace Parallax.ViewModels
{
    public class SwayBarViewModel : BaseViewModel
    {
        /// <summary>
        /// Set only when the read's follow-on frame arrives and never cleared here, so one
        /// completed read enables writes for the life of this view model.
        /// </summary>
        private bool gotReadMessage;

        public SwayBarViewModel()
        {
            Title = "Sway Bar System";
            OnShowEvent += SwayBarViewModel_OnShowEvent;
            OnStateChanged += SwayBarViewModel_OnStateChanged;
        }

        protected void SwayBarViewModel_OnShowEvent(object sender, ShowEventArgs showEventArgs)
        {
            if (showEventArgs.ContentViewName.Equals("SwayBar") && showEventArgs.Showing)
            {
                ReadSwayBar();
            }
        }

        private void SwayBarViewModel_OnStateChanged(object sender, BleStatusChangedArgs e)
        {

        }

        /// <summary>
        /// Read-only for binding; the switch changes the state through SwitchToggleCommand instead
        /// of a setter.
        /// </summary>
        public bool SwayBarIsToggled
        {
            get
            {
                return _swayBar;
            }
        }

        /// <summary>
        /// Changed by the switch command, which then calls WriteSwayBar to send the change.
        /// </summary>
        private bool _swayBar { get; set; }

        public ICommand SwitchToggleCommand
        {
            get
            {
                return new Command(() =>
                {
                    // Toggling changes the local state and then writes it to the vehicle.
                    _swayBar = !_swayBar;
                    // The local state is flipped and announced before WriteSwayBar runs, and none
                    // of that method's early returns revert it.
                    SafePropertyChanged("SwayBarIsToggled");
                    WriteSwayBar();
                });
            }
        }

        
        /// <summary>
        /// Slots 0-2 come from Data[5..7] of the first reply frame and slots 3-9 from Data[1..7] of
        /// the follow-on frame. Slot 4 therefore holds the follow-on frame's Data[2], the byte that
        /// carries the flag.
        /// </summary>
        byte[] swayBarReplyMessage = new byte[10];
        private void ReadSwayBar()
        {
            // With no connection the read is skipped silently and busy is never raised.
            if (BleCentral.CanSendCommands)
            {
                StatusMessage = "Sway Bar System Read";
                try
                {

                    MainPageViewModel.Instance.BusyIndicator = true;

                    // Sent without a reply handler before the read request; if it fails to queue,
                    // the read stops there.
                    var diagRight = new CANMessage()
                    {
                        ID = 0x620,
                        Data = new Byte[] { 2, 0x10, 0x03, 0, 0, 0, 0, 0, 1 }
                    };

                    if (!BleCentral.SendReceive(null, diagRight))
                    {
                        MainPageViewModel.Instance.BusyIndicator = false;
                        StatusMessage = "Error queueing read Sway Bar System diagnostic can message";
                        return;
                    }

                    var txpdu = new CANMessage()
                    {
                        ID = 0x620,
                        Data = new Byte[] { 3, 0x22, 0xf0, 0x11, 0x00, 0x00, 0x00, 0x00, 1 }
                    };

                    // The handler returns 0 to keep the exchange open and -1 to end it. The first
                    // frame only fills slots 0-2 and then waits for the follow-on.
                    if (!BleCentral.SendReceive((canMessage) =>
                    {
                        if (!String.IsNullOrEmpty(canMessage.Error))
                        {
                            MainPageViewModel.Instance.BusyIndicator = false;
                            StatusMessage = "Error processing read Sway Bar System can message: " + canMessage.Error;
                            return -1;
                        }
                        else if (canMessage.Compare(0x504, new Byte[] { 0x10, 0x0B, 0x62, 0xF0, 0x11 }))
                        {
                            swayBarReplyMessage[0] = canMessage.Data[5];
                            swayBarReplyMessage[1] = canMessage.Data[6];
                            swayBarReplyMessage[2] = canMessage.Data[7];
                            return 0;
                        }
                        else if (canMessage.Compare(0x504, new Byte[] { 0x21 }))
                        {
                            swayBarReplyMessage[3] = canMessage.Data[1];
                            swayBarReplyMessage[4] = canMessage.Data[2];
                            swayBarReplyMessage[5] = canMessage.Data[3];
                            swayBarReplyMessage[6] = canMessage.Data[4];
                            swayBarReplyMessage[7] = canMessage.Data[5];
                            swayBarReplyMessage[8] = canMessage.Data[6];
                            swayBarReplyMessage[9] = canMessage.Data[7];

                            // Bit 3 of the follow-on frame's Data[2] is the flag: 0x49 & 0x08 =
                            // 0x08 gives true, while 0x41 gives false. The notification then moves
                            // the switch to the value read.
                            if ((canMessage.Data[2] & 0x08) == 0x08) {
                                _swayBar = true;
                            } else {
                                _swayBar = false;
                            }

                            SafePropertyChanged("SwayBarIsToggled");

                            MainPageViewModel.Instance.BusyIndicator = false;
                            // Only this path sets gotReadMessage; an error or a negative reply
                            // leaves writes disabled.
                            gotReadMessage = true;
                            return -1; // done
                        }
                        else if (canMessage.Compare(0x628, new Byte[] { 0x7f, 0x03, 0x22, 0xf0, 0x11 }))
                        {
                            MainPageViewModel.Instance.BusyIndicator = false;
                            StatusMessage = "Error no reply for read Sway Bar System";
                            return -1;
                            }
                            return 0;
                        }, txpdu))
                        {
                        MainPageViewModel.Instance.BusyIndicator = false;
                        StatusMessage = "Error queueing read Sway Bar System can message";
                    }
                }
                catch (Exception ex)
                {
                    MainPageViewModel.Instance.BusyIndicator = false;
                    StatusMessage = "Sway Bar System Read Exception: " + ex.Message;
                }
            }
        }

        /// <summary>
        /// Checks for a prior read before checking the connection. Either failure returns without
        /// raising busy.
        /// </summary>
        private void WriteSwayBar()
        {
            if (!gotReadMessage)
            {
                StatusMessage = "Error cannot write Sway Bar System before read Sway Bar System";
                return;
            }

            if (BleCentral.CanSendCommands)
            {
                StatusMessage = "Sway Bar System Write";
                try
                {

                    MainPageViewModel.Instance.BusyIndicator = true;
                    MainPageViewModel.Instance.AnalyticsTrackEvent("Write Sway Bar", null);

                    // Send CAN message
                    byte writeByte;
                    // Only bit 3 of cached slot 4 changes. A cached 0x41 becomes 0x49 when
                    // enabling, and 0x49 becomes 0x41 through mask 0xf7 when disabling; the other
                    // seven bits go back as read.
                    if (_swayBar)
                    {
                        writeByte = (byte)(swayBarReplyMessage[4] | 0x08);
                    }
                    else
                    {
                        writeByte = (byte)(swayBarReplyMessage[4] & 0xf7);
                    }

                    var diagRight = new CANMessage()
                    {
                        ID = 0x620,
                        Data = new Byte[] { 2, 0x10, 0x03, 0, 0, 0, 0, 0, 1 }
                    };
                    if (!BleCentral.SendReceive(null, diagRight))
                    {
                        MainPageViewModel.Instance.BusyIndicator = false;
                        StatusMessage = "Error queueing write Sway Bar System diagnostic can message";
                        return;
                    }

                    // The first frame resends cached slots 0-2 unchanged. The follow-on frame
                    // below puts writeByte in place of slot 4.
                    var txpdu = new CANMessage()
                    {
                        ID = 0x620,
                        Data = new Byte[] { 0x10, 0x0B, 0x2E, 0xF0, 0x11, 
                            swayBarReplyMessage[0], swayBarReplyMessage[1], swayBarReplyMessage[2], 1 }
                    };

                    if (!BleCentral.SendReceive(null, txpdu))
                    {
                        MainPageViewModel.Instance.BusyIndicator = false;
                        StatusMessage = "Error queueing write Sway Bar System can message";
                        return;
                    }

                    var txpdu2 = new CANMessage()
                    {
                        ID = 0x620,
                        Data = new Byte[] { 0x21, 
                            swayBarReplyMessage[3], writeByte, swayBarReplyMessage[5], swayBarReplyMessage[6], swayBarReplyMessage[7],
                            swayBarReplyMessage[8], swayBarReplyMessage[9], 1 }
                    };

                    // A matching positive reply only clears busy, with no success message. The
                    // cache keeps the originally read bytes, so the next toggle is built from them
                    // with the new flag.
                    if (!BleCentral.SendReceive((canMessage) =>
                    {
                        if (!String.IsNullOrEmpty(canMessage.Error))
                        {
                            MainPageViewModel.Instance.BusyIndicator = false;
                            StatusMessage = "Error processing write Sway Bar System can message: " + canMessage.Error;
                            return -1;
                        }
                        else if (canMessage.Compare(0x504, new Byte[] { 0x03, 0x6e, 0xF0, 0x11 }))
                        {
                            MainPageViewModel.Instance.BusyIndicator = false;
                            return -1;
                        }
                        else if (canMessage.Compare(0x628, new Byte[] { 0x7f, 0x10, 0x0b, 0x2e, 0xF0, 0x11 }))
                        {
                            MainPageViewModel.Instance.BusyIndicator = false;
                            StatusMessage = "Error no reply for write Sway Bar System";
                            return -1;
                        }
                        return 0;
                    }, txpdu2))
                    {
                        MainPageViewModel.Instance.BusyIndicator = false;
                        StatusMessage = "Error queueing write Sway Bar System can message";
                    }

                }
                catch (Exception ex)
                {
                    MainPageViewModel.Instance.BusyIndicator = false;
                    StatusMessage = "Sway Bar System Write Exception: " + ex.Message;
                }
            }
        }
    }
}
