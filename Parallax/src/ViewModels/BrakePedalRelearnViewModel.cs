using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Parallax.Models;
using DrasaRio.Models;

namespace Parallax.ViewModels
{
    public class BrakePedalRelearnViewModel : BaseViewModel
    {
        private bool _initializingIsVisible;

        /// <summary>
        /// The setter raises both change notifications so that bindings to the inverse property
        /// refresh together.
        /// </summary>
        public bool InitializingIsVisible
        {
            get => _initializingIsVisible;
            set
            {
                if (_initializingIsVisible != value)
                {
                    _initializingIsVisible = value;
                    SafePropertyChanged(nameof(InitializingIsVisible));
                    SafePropertyChanged(nameof(NotInitializingIsVisible));
                }
            }
        }

        public bool NotInitializingIsVisible => !InitializingIsVisible;

        public ICommand InitCancel =>
            new Microsoft.Maui.Controls.Command(() => MainPageViewModel.Instance.ExecuteBackCommand(null));

        public ICommand InitOK => new Microsoft.Maui.Controls.Command(async () =>
        {
            try
            {
                // When the adapter cannot take commands, the view switches straight to its
                // InitializingIsVisible state and nothing is sent.
                if (!BleCentral.CanSendCommands)
                {
                    InitializingIsVisible = true;
                    return;
                }

                StatusMessage = "Brake Pedal Relearn";

                // This closes by itself after 1500 ms, with no buttons, before the busy indicator
                // is raised.
                await MainPageViewModel.Instance.MessageBoxAsync("Busy",
                    "Starting Brake Pedal Learn\r\n\r\n" +
                    "Please wait...", "", "", 1500);
                MainPageViewModel.Instance.BusyIndicator = true;

                var broadcastMessage = new CANMessage
                {
                    ID = 0x07E0,
                    Data = new byte[] { 0x02, 0x3E, 0x02, 0x00, 0x00, 0x00, 0x00, 0x00, 0x02 }
                };

                // This queues the periodic message that the rest of the sequence relies on. The
                // sixth data byte 0x02 appears to start it, and StopPeriodicMessage sends the same
                // frame with 0x04. Only a queueing failure is checked here, and no reply is
                // awaited because the handler is null and the timeout is 0.
                if (!(BleCentral.SendReceive(null, broadcastMessage, 0, false)))
                {
                    StatusMessage = $"Error queueing Brake Pedal Relearn periodic can message";
                    MainPageViewModel.Instance.BusyIndicator = false;
                    InitializingIsVisible = true;
                    return;
                }

                // The engine check returns its result through a callback, so every step after it
                // runs later, off this try block. An exception thrown inside a callback is not
                // caught by the handler below.
                VehicleType.Instance.EngineRunning((engineRunning) =>
                {
                    if (engineRunning)
                    {
                        SendDiagnosticMessage((diagnosticMessageSuccess) =>
                        {
                            if (diagnosticMessageSuccess)
                            {
                                SendData1Message(async data1MessageSuccess =>
                                {
                                    if (data1MessageSuccess)
                                    {
                                        MainPageViewModel.Instance.BusyIndicator = false;
                                        // Both prompts are awaited with no timeout, so nothing is
                                        // sent until the user presses OK on each one.
                                        await MainPageViewModel.Instance.MessageBoxAsync("Information",
                                            "Do NOT Press Brake Pedal. Calibration Will Begin After Pressing OK.", "", "OK", 0);

                                        await MainPageViewModel.Instance.MessageBoxAsync("Busy", "Calibration in Progress. Do NOT Press Brake Pedal.", "", "OK", 0);
                                        MainPageViewModel.Instance.BusyIndicator = true;

                                        // From this point a failed or timed-out step ends the
                                        // sequence, as the steps before the prompts do; only the
                                        // last step's success shows the success message.
                                        SendData2Message(data2MessageSuccess =>
                                        {
                                            if (!data2MessageSuccess)
                                            {
                                                StopPeriodicMessage();
                                                InitializingIsVisible = false;
                                                return;
                                            }
                                            // Fixed waits set the pacing between steps, 4500 ms
                                            // after the second read, 5000 ms after the routine
                                            // request and 150 ms between the last reads.
                                            Task.Delay(4500)
                                                .ContinueWith((taskData2) =>
                                                    SendRoutine1Message(routine1MessageSuccess =>
                                                    {
                                                        if (!routine1MessageSuccess)
                                                        {
                                                            StopPeriodicMessage();
                                                            InitializingIsVisible = false;
                                                            return;
                                                        }
                                                        Task.Delay(5000)
                                                            .ContinueWith((taskRoutine1) =>
                                                                SendData3Message(data3MessageSuccess =>
                                                                {
                                                                    if (!data3MessageSuccess)
                                                                    {
                                                                        StopPeriodicMessage();
                                                                        InitializingIsVisible = false;
                                                                        return;
                                                                    }
                                                                    Task.Delay(150)
                                                                        .ContinueWith((taskData3) =>
                                                                            SendData4Message(data4MessageSuccess =>
                                                                            {
                                                                                if (!data4MessageSuccess)
                                                                                {
                                                                                    StopPeriodicMessage();
                                                                                    InitializingIsVisible = false;
                                                                                    return;
                                                                                }
                                                                                Task.Delay(150)
                                                                                    .ContinueWith(
                                                                                        (taskData4) =>
                                                                                            SendData5Message(
                                                                                                data5MessageSuccess =>
                                                                                                {
                                                                                                    if (!data5MessageSuccess)
                                                                                                    {
                                                                                                        StopPeriodicMessage();
                                                                                                        InitializingIsVisible = false;
                                                                                                        return;
                                                                                                    }
                                                                                                    Task.Delay(150)
                                                                                                        .ContinueWith(
                                                                                                            (taskData5) =>
                                                                                                                SendData6Message(
                                                                                                                    async data6MessageSuccess =>
                                                                                                                    {
                                                                                                                        // Ending the periodic message here is the last step
                                                                                                                        // of the whole sequence. Every path that stops early
                                                                                                                        // must also call this method, or the periodic
                                                                                                                        // message started before the engine check stays
                                                                                                                        // queued.
                                                                                                                        StopPeriodicMessage();
                                                                                                                        if (!data6MessageSuccess)
                                                                                                                        {
                                                                                                                            InitializingIsVisible = false;
                                                                                                                            return;
                                                                                                                        }

                                                                                                                        MainPageViewModel.Instance.BusyIndicator = false;
                                                                                                                        await MainPageViewModel.Instance.MessageBoxAsync(
                                                                                                                            "Information",
                                                                                                                            "Brake Pedal Has Been Learned Successfully",
                                                                                                                            "", "", 2000);
                                                                                                                    }));
                                                                                                }));
                                                                            }));
                                                                }));
                                                    }));
                                        });
                                    }
                                    else
                                    {
                                        StopPeriodicMessage();
                                        InitializingIsVisible = false;
                                    }
                                });
                            }
                            else
                            {
                                StopPeriodicMessage();
                                InitializingIsVisible = false;
                            }
                        });
                    }
                    else
                    {
                        StopPeriodicMessage();
                        InitializingIsVisible = false;
                        MainPageViewModel.Instance.MessageBox("Attention", "Engine must be on to perform Brake Pedal Relearn");
                    }
                });
            }
            catch (Exception ex)
            {
                MainPageViewModel.Instance.BusyIndicator = false;
                InitializingIsVisible = true;
                StatusMessage = "Brake Pedal Relearn Exception: " + ex.Message;
            }
        });

        /// <summary>
        /// Sends the stop variant of the periodic frame, with the same ID and bytes as the start
        /// frame except the last byte, 0x04. It then always clears the busy indicator and restores
        /// the initializing view, even if queueing fails, so it can serve as a general cleanup.
        /// </summary>
        private void StopPeriodicMessage()
        {
            var broadcastMessage = new CANMessage
            {
                ID = 0x07E0,
                Data = new byte[] { 0x02, 0x3E, 0x02, 0x00, 0x00, 0x00, 0x00, 0x00, 0x04 }
            };

            if (!(BleCentral.SendReceive(null, broadcastMessage, 0, false)))
            {
                StatusMessage = $"Error queueing Brake Pedal Relearn stop periodic can message";
            }

            MainPageViewModel.Instance.BusyIndicator = false;
            InitializingIsVisible = true;
        }


        /// <summary>
        /// Every SendXMessage method follows one pattern. Each one rejects a null callback at once
        /// on the calling thread, then does its work on a new task. Each calls its callback exactly
        /// once per outcome: a queue failure, an error on the message, the expected reply, a listed
        /// negative reply or an exception. One exception is when a positive and a negative match
        /// both fail. The handler then returns 0, and the callback fires only if a later frame or
        /// error arrives within the 5000 ms timeout.
        /// </summary>
        private void SendDiagnosticMessage(Action<bool> callback)
        {
            if (callback == null)
            {
                throw new Exception("SendDiagnosticMessage Callback is null");
            }

            // The task is created and then started rather than awaited, so this method returns
            // before any frame is sent. The callback therefore runs on a worker thread.
            var task = new Task(() =>
            {
                try
                {
                    if (!BleCentral.CanSendCommands)
                    {
                        callback(false);
                        return;
                    }

                    var broadcastMessage = new CANMessage
                    {
                        ID = 0x07E0,
                        Data = new byte[] { 0x02, 0x10, 0x92, 0x00, 0x00, 0x00, 0x00, 0x00, 0x01 }
                    };

                    if (!(BleCentral.SendReceive(
                        (canMessage) =>
                        {
                            // When the reply handler returns -1, it appears to end the wait for
                            // that request. When it returns 0, it appears to keep listening for
                            // more frames until the timeout.
                            if (!string.IsNullOrEmpty(canMessage.Error))
                            {
                                StatusMessage =
                                    $"Error processing Brake Pedal Relearn diagnostic can message: {canMessage.Error}";
                                callback(false);
                                return -1;
                            }

                            // The response comes on 0x07E8, which is the request ID 0x07E0 plus 8.
                            // Compare appears to check only the bytes given, from the start of the
                            // payload.
                            if (canMessage.Compare(0x07E8, new byte[] { 0x02, 0x50, 0x92 }))
                            {
                                callback(true);
                                return -1;
                            }

                            // This pattern matches a negative response to the request sent. Its
                            // status text says "no reply" even though a reply did arrive.
                            if (canMessage.Compare(0x07E8, new byte[] { 0x7f, 0x02, 0x10, 0x92 }))
                            {
                                StatusMessage = $"Error no reply for Brake Pedal Relearn";
                                callback(false);
                                return -1;
                            }

                            return 0;
                        }, broadcastMessage, 5000, false)))
                    {
                        StatusMessage = $"Error queueing Brake Pedal Relearn diagnostic can message";
                        callback(false);
                    }
                }
                catch (Exception ex)
                {
                    MainPageViewModel.Instance.BusyIndicator = false;
                    StatusMessage = "Brake Pedal Relearn Exception: " + ex.Message;
                    callback(false);
                }
            });

            task.Start();
        }

        /// <summary>
        /// Reads identifier 0x13 0x95. This step succeeds only when the first data byte of the
        /// reply is 0x02.
        /// </summary>
        private void SendData1Message(Action<bool> callback)
        {
            if (callback == null)
            {
                throw new Exception("SendData1Message Callback is null");
            }

            var task = new Task(() =>
            {
                try
                {
                    if (!BleCentral.CanSendCommands)
                    {
                        callback(false);
                        return;
                    }

                    var broadcastMessage = new CANMessage
                    {
                        ID = 0x07E0,
                        Data = new byte[] { 0x03, 0x22, 0x13, 0x95, 0x00, 0x00, 0x00, 0x00, 0x01 }
                    };

                    if (!(BleCentral.SendReceive(
                        (canMessage) =>
                        {
                            if (!string.IsNullOrEmpty(canMessage.Error))
                            {
                                StatusMessage =
                                    $"Error processing Brake Pedal Relearn Data can message: {canMessage.Error}";
                                callback(false);
                                return -1;
                            }

                            if (canMessage.Compare(0x07E8, new byte[] { 0x04, 0x62, 0x13, 0x95, 0x02 }))
                            {
                                callback(true);
                                return -1;
                            }

                            if (canMessage.Compare(0x07E8, new byte[] { 0x7F, 0x03, 0x22, 0x13, 0x95 }))
                            {
                                StatusMessage = $"Error no reply for Brake Pedal Relearn";
                                callback(false);
                                return -1;
                            }

                            return 0;
                        }, broadcastMessage, 5000, false)))
                    {
                        StatusMessage = $"Error queueing Brake Pedal Relearn Data can message";
                        callback(false);
                    }
                }
                catch (Exception ex)
                {
                    MainPageViewModel.Instance.BusyIndicator = false;
                    StatusMessage = "Brake Pedal Relearn Exception: " + ex.Message;
                    callback(false);
                }
            });

            task.Start();
        }

        /// <summary>
        /// Reads identifier 0x01 0xD5. This step succeeds only when both data bytes in the reply
        /// are 0x00.
        /// </summary>
        private void SendData2Message(Action<bool> callback)
        {
            if (callback == null)
            {
                throw new Exception("SendData2Message Callback is null");
            }

            var task = new Task(() =>
            {
                try
                {
                    if (!BleCentral.CanSendCommands)
                    {
                        callback(false);
                        return;
                    }

                    var broadcastMessage = new CANMessage
                    {
                        ID = 0x07E0,
                        Data = new byte[] { 0x03, 0x22, 0x01, 0xD5, 0x00, 0x00, 0x00, 0x00, 0x01 }
                    };

                    if (!(BleCentral.SendReceive(
                        (canMessage) =>
                        {
                            if (!string.IsNullOrEmpty(canMessage.Error))
                            {
                                StatusMessage =
                                    $"Error processing Brake Pedal Relearn Data can message: {canMessage.Error}";
                                callback(false);
                                return -1;
                            }

                            if (canMessage.Compare(0x07E8, new byte[] { 0x05, 0x62, 0x01, 0xD5, 0x00, 0x00 }))
                            {
                                callback(true);
                                return -1;
                            }

                            if (canMessage.Compare(0x07E8, new byte[] { 0x7F, 0x03, 0x22, 0x01, 0xD5 }))
                            {
                                StatusMessage = $"Error no reply for Brake Pedal Relearn";
                                callback(false);
                                return -1;
                            }

                            return 0;
                        }, broadcastMessage, 5000, false)))
                    {
                        StatusMessage = $"Error queueing Brake Pedal Relearn Data can message";
                        callback(false);
                    }
                }
                catch (Exception ex)
                {
                    MainPageViewModel.Instance.BusyIndicator = false;
                    StatusMessage = "Brake Pedal Relearn Exception: " + ex.Message;
                    callback(false);
                }
            });

            task.Start();
        }

        /// <summary>
        /// Sends the routine request 0x31 0x74. The positive reply echoes 0x71 0x74.
        /// </summary>
        private void SendRoutine1Message(Action<bool> callback)
        {
            if (callback == null)
            {
                throw new Exception("SendRoutine1Message Callback is null");
            }

            var task = new Task(() =>
            {
                try
                {
                    if (!BleCentral.CanSendCommands)
                    {
                        callback(false);
                        return;
                    }

                    var broadcastMessage = new CANMessage
                    {
                        ID = 0x07E0,
                        Data = new byte[] { 0x02, 0x31, 0x74, 0x00, 0x00, 0x00, 0x00, 0x00, 0x01 }
                    };

                    if (!(BleCentral.SendReceive(
                        (canMessage) =>
                        {
                            if (!string.IsNullOrEmpty(canMessage.Error))
                            {
                                StatusMessage =
                                    $"Error processing Brake Pedal Relearn Routine can message: {canMessage.Error}";
                                callback(false);
                                return -1;
                            }

                            if (canMessage.Compare(0x07E8, new byte[] { 0x02, 0x71, 0x74 }))
                            {
                                callback(true);
                                return -1;
                            }

                            if (canMessage.Compare(0x07E8, new byte[] { 0x7F, 0x02, 0x31, 0x74 }))
                            {
                                StatusMessage = $"Error no reply for Brake Pedal Relearn";
                                callback(false);
                                return -1;
                            }

                            return 0;
                        }, broadcastMessage, 5000, false)))
                    {
                        StatusMessage = $"Error queueing Brake Pedal Relearn Routine can message";
                        callback(false);
                    }
                }
                catch (Exception ex)
                {
                    MainPageViewModel.Instance.BusyIndicator = false;
                    StatusMessage = "Brake Pedal Relearn Exception: " + ex.Message;
                    callback(false);
                }
            });

            task.Start();
        }

        private void SendData3Message(Action<bool> callback)
        {
            if (callback == null)
            {
                throw new Exception("SendData3Message Callback is null");
            }

            var task = new Task(() =>
            {
                try
                {
                    if (!BleCentral.CanSendCommands)
                    {
                        callback(false);
                        return;
                    }

                    var broadcastMessage = new CANMessage
                    {
                        ID = 0x07E0,
                        Data = new byte[] { 0x03, 0x22, 0x21, 0xD8, 0x00, 0x00, 0x00, 0x00, 0x01 }
                    };

                    if (!(BleCentral.SendReceive(
                        (canMessage) =>
                        {
                            if (!string.IsNullOrEmpty(canMessage.Error))
                            {
                                StatusMessage =
                                    $"Error processing Brake Pedal Relearn Data can message: {canMessage.Error}";
                                callback(false);
                                return -1;
                            }

                            // The reply must have a single data byte of 0x00 to count as success.
                            if (canMessage.Compare(0x07E8, new byte[] { 0x04, 0x62, 0x21, 0xD8, 0x00 }))
                            {
                                callback(true);
                                return -1;
                            }

                            if (canMessage.Compare(0x07E8, new byte[] { 0x7F, 0x03, 0x22, 0x21, 0xD8 }))
                            {
                                StatusMessage = $"Error no reply for Brake Pedal Relearn";
                                callback(false);
                                return -1;
                            }

                            return 0;
                        }, broadcastMessage, 5000, false)))
                    {
                        StatusMessage = $"Error queueing Brake Pedal Relearn Data can message";
                        callback(false);
                    }
                }
                catch (Exception ex)
                {
                    MainPageViewModel.Instance.BusyIndicator = false;
                    StatusMessage = "Brake Pedal Relearn Exception: " + ex.Message;
                    callback(false);
                }
            });

            task.Start();
        }

        private void SendData4Message(Action<bool> callback)
        {
            if (callback == null)
            {
                throw new Exception("SendData4Message Callback is null");
            }

            var task = new Task(() =>
            {
                try
                {
                    if (!BleCentral.CanSendCommands)
                    {
                        callback(false);
                        return;
                    }

                    var broadcastMessage = new CANMessage
                    {
                        ID = 0x07E0,
                        Data = new byte[] { 0x03, 0x22, 0x21, 0xD9, 0x00, 0x00, 0x00, 0x00, 0x01 }
                    };

                    if (!(BleCentral.SendReceive(
                        (canMessage) =>
                        {
                            if (!string.IsNullOrEmpty(canMessage.Error))
                            {
                                StatusMessage =
                                    $"Error processing Brake Pedal Relearn Data can message: {canMessage.Error}";
                                callback(false);
                                return -1;
                            }

                            if (canMessage.Compare(0x07E8, new byte[] { 0x04, 0x62, 0x21, 0xD9, 0x00 }))
                            {
                                callback(true);
                                return -1;
                            }

                            if (canMessage.Compare(0x07E8, new byte[] { 0x7F, 0x03, 0x22, 0x21, 0xD9 }))
                            {
                                StatusMessage = $"Error no reply for Brake Pedal Relearn";
                                callback(false);
                                return -1;
                            }

                            return 0;
                        }, broadcastMessage, 5000, false)))
                    {
                        StatusMessage = $"Error queueing Brake Pedal Relearn Data can message";
                        callback(false);
                    }
                }
                catch (Exception ex)
                {
                    MainPageViewModel.Instance.BusyIndicator = false;
                    StatusMessage = "Brake Pedal Relearn Exception: " + ex.Message;
                    callback(false);
                }
            });

            task.Start();
        }

        private void SendData5Message(Action<bool> callback)
        {
            if (callback == null)
            {
                throw new Exception("SendData5Message Callback is null");
            }

            var task = new Task(() =>
            {
                try
                {
                    if (!BleCentral.CanSendCommands)
                    {
                        callback(false);
                        return;
                    }

                    var broadcastMessage = new CANMessage
                    {
                        ID = 0x07E0,
                        Data = new byte[] { 0x03, 0x22, 0x21, 0xDA, 0x00, 0x00, 0x00, 0x00, 0x01 }
                    };

                    if (!(BleCentral.SendReceive(
                        (canMessage) =>
                        {
                            if (!string.IsNullOrEmpty(canMessage.Error))
                            {
                                StatusMessage =
                                    $"Error processing Brake Pedal Relearn Data can message: {canMessage.Error}";
                                callback(false);
                                return -1;
                            }

                            // Success needs the exact two data bytes 0x00 0xEA in the reply.
                            if (canMessage.Compare(0x07E8, new byte[] { 0x05, 0x62, 0x21, 0xDA, 0x00, 0xEA }))
                            {
                                callback(true);
                                return -1;
                            }

                            if (canMessage.Compare(0x07E8, new byte[] { 0x7F, 0x03, 0x22, 0x21, 0xDA }))
                            {
                                StatusMessage = $"Error no reply for Brake Pedal Relearn";
                                callback(false);
                                return -1;
                            }

                            return 0;
                        }, broadcastMessage, 5000, false)))
                    {
                        StatusMessage = $"Error queueing Brake Pedal Relearn Data can message";
                        callback(false);
                    }
                }
                catch (Exception ex)
                {
                    MainPageViewModel.Instance.BusyIndicator = false;
                    StatusMessage = "Brake Pedal Relearn Exception: " + ex.Message;
                    callback(false);
                }
            });

            task.Start();
        }

        /// <summary>
        /// This is the last read in the sequence. Its caller runs StopPeriodicMessage and shows the
        /// success message no matter which outcome it reports.
        /// </summary>
        private void SendData6Message(Action<bool> callback)
        {
            if (callback == null)
            {
                throw new Exception("SendData6Message Callback is null");
            }

            var task = new Task(() =>
            {
                try
                {
                    if (!BleCentral.CanSendCommands)
                    {
                        callback(false);
                        return;
                    }

                    var broadcastMessage = new CANMessage
                    {
                        ID = 0x07E0,
                        Data = new byte[] { 0x03, 0x22, 0x21, 0xD7, 0x00, 0x00, 0x00, 0x00, 0x01 }
                    };

                    if (!(BleCentral.SendReceive(
                        (canMessage) =>
                        {
                            if (!string.IsNullOrEmpty(canMessage.Error))
                            {
                                StatusMessage =
                                    $"Error processing Brake Pedal Relearn Data can message: {canMessage.Error}";
                                callback(false);
                                return -1;
                            }

                            if (canMessage.Compare(0x07E8, new byte[] { 0x04, 0x62, 0x21, 0xD7 }))
                            {
                                callback(true);
                                return -1;
                            }

                            if (canMessage.Compare(0x07E8, new byte[] { 0x7F, 0x03, 0x22, 0x21, 0xD7 }))
                            {
                                StatusMessage = $"Error no reply for Brake Pedal Relearn";
                                callback(false);
                                return -1;
                            }

                            return 0;
                        }, broadcastMessage, 5000, false)))
                    {
                        StatusMessage = $"Error queueing Brake Pedal Relearn Data can message";
                        callback(false);
                    }
                }
                catch (Exception ex)
                {
                    MainPageViewModel.Instance.BusyIndicator = false;
                    StatusMessage = "Brake Pedal Relearn Exception: " + ex.Message;
                    callback(false);
                }
            });

            task.Start();
        }


        /// <summary>
        /// Hides the initializing state before navigating back, so the page opens in its initial
        /// state next time.
        /// </summary>
        public ICommand InitDoneOK => new Microsoft.Maui.Controls.Command(() =>
        {
            InitializingIsVisible = false;
            MainPageViewModel.Instance.ExecuteBackCommand(null);
        });



        public BrakePedalRelearnViewModel()
        {
            OnShowEvent += BrakePedalRelearnViewModel_OnShowEvent;
        }

        /// <summary>
        /// Replaces the shared info command only when this view is being shown. Hiding the view, or
        /// showing another view, leaves the command unchanged.
        /// </summary>
        protected void BrakePedalRelearnViewModel_OnShowEvent(object sender, ShowEventArgs showEventArgs)
        {
            if (showEventArgs.ContentViewName.Equals("BrakePedalRelearn") && showEventArgs.Showing)
            {
                if (MainPageViewModel.Instance != null)
                {
                    MainPageViewModel.Instance.InfoCommand =
                        new Microsoft.Maui.Controls.Command(() => MainPageViewModel.Instance.ShowInformation(InfoHelpViewModel.Views.BrakePedalRelearn));
                }
            }
        }



    }
}
