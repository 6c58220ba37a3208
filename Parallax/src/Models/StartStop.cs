/*
 * Reads and writes the automatic start-stop setting by sending a single CAN frame through
 * BleCentral and inspecting replies in a handler. Each method returns false when it cannot queue
 * its request and true once it is queued. The actual outcome arrives later through the Results
 * callback, which also clears the busy indicator set at the start. A write is refused until a read
 * on the same instance has completed, tracked by gotStartStopReadMessage, and status text for each
 * step and error goes to BleCentral.Instance.StatusMessage.
 */
using DrasaRio.Models;
using DrasaRio.Services;
using Parallax.ViewModels;

namespace Parallax.Models
{
    public class StartStop
    {
        /// <summary>
        /// Outcome passed to the callback: Error for any failed or rejected exchange, otherwise Off
        /// or On as read or requested.
        /// </summary>
        public enum Results
        {
            Error,
            Off,
            On
        }

        /// <summary>
        /// Holds the last value read: true when bit 0x01 of data byte 6 in the reply was set.
        /// </summary>
        private bool _startStopDisabled {get; set;}
        /// <summary>
        /// Set only when a read reply is decoded; WriteAutoStartStop checks it before sending
        /// anything.
        /// </summary>
        bool gotStartStopReadMessage = false;

        /// <summary>
        /// A null callback or a link that cannot send commands returns false without touching the
        /// busy indicator or the status text.
        /// </summary>
        public bool ReadAutoStartStop(Action<Results> callback)
        {
            if (callback == null)
            {
                return false;
            }

            if (!BleCentral.Instance.CanSendCommands)
            {
                return false;
            }

            BleCentral.Instance.StatusMessage = "Start Stop Read";

            try
            {

                MainPageViewModel.Instance.BusyIndicator = true;

                CANMessage readStartStopCANMessage = new CANMessage
                {
                    ID = 0x137,
                    Data = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x80, 0x01 }
                };

                // Captured by the handler, so it persists across all frames delivered for this one
                // request.
                bool requestEchoSeen = false;

                // The handler returns -1 on every path that reports a result and 0 for frames it
                // ignores.
                if (!BleCentral.Instance.SendReceive((CANMessage canMessage) =>
                {
                    if (!String.IsNullOrEmpty(canMessage.Error))
                    {
                        MainPageViewModel.Instance.BusyIndicator = false;
                        BleCentral.Instance.StatusMessage = "Error processing read Start Stop can message: " + canMessage.Error;
                        callback(Results.Error);
                        return -1;
                    }

                    // The first copy of our own request echoed on the bus is not the reply.
                    if (!requestEchoSeen && canMessage.Compare(0x137, new byte[] { 0, 0, 0, 0, 0, 0, 0, 0x80 }))
                    {
                        requestEchoSeen = true;
                        return 0;
                    }

                    // The echo test must run before this one because the echo's first six data
                    // bytes are also zero. Bit 0x01 of Data[6] set means disabled and is reported
                    // as Off: 0x03 gives Off and 0x02 gives On.
                    if (canMessage.Compare(0x137, new byte[] { 0, 0, 0, 0, 0, 0 }))
                    {
                        if ((canMessage.Data[6] & 0x01) == 0x01)
                        {
                            _startStopDisabled = true;
                        }
                        else
                        {
                            _startStopDisabled = false;
                        }

                        MainPageViewModel.Instance.BusyIndicator = false;
                        gotStartStopReadMessage = true;
                        callback(_startStopDisabled == true ? Results.Off : Results.On);

                        return -1;
                    }
                    else if (canMessage.Compare(0x13f, new byte[] { 0x7f, 0, 0, 0, 0, 0, 0 }))
                    {
                        MainPageViewModel.Instance.BusyIndicator = false;
                        BleCentral.Instance.StatusMessage = "Error no reply for read Start Stop";
                        callback(Results.Error);

                        return -1;
                    }

                    return 0;
                }, readStartStopCANMessage, 5000, false))
                {
                    MainPageViewModel.Instance.BusyIndicator = false;
                    BleCentral.Instance.StatusMessage = "Error queueing read Start Stop can message";
                    return false;
                }
            }
            catch (Exception ex)
            {
                MainPageViewModel.Instance.BusyIndicator = false;
                BleCentral.Instance.StatusMessage = "Start Stop Read Exception: " + ex.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks run in order: callback, link, then prior read. Only the prior-read check writes
        /// status text before returning false.
        /// </summary>
        public bool WriteAutoStartStop(bool autoEnabled, Action<Results> callback)
        {
            if (callback == null)
            {
                return false;
            }

            if (!BleCentral.Instance.CanSendCommands)
            {
                return false;
            }

            if (!gotStartStopReadMessage)
            {
                BleCentral.Instance.StatusMessage = "Error cannot write Start Stop before read Start Stop";
                return false;
            }

            BleCentral.Instance.StatusMessage = "Auto Start Stop Write";

            try
            {
                MainPageViewModel.Instance.BusyIndicator = true;
                MainPageViewModel.Instance.AnalyticsTrackEvent("Write Auto Stop / Start", null);

                CANMessage writeStartStopCANMessage = new CANMessage
                {
                    ID = 0x297,
                    Data = new byte[] { 0xf0, 0xff, 0x03, 0x00, 0x00, 0x0c, 0x24, 0xff, 0x01 }
                };

                if (!BleCentral.Instance.SendReceive((CANMessage canMessage) =>
                {
                    if (!String.IsNullOrEmpty(canMessage.Error))
                    {
                        MainPageViewModel.Instance.BusyIndicator = false;
                        BleCentral.Instance.StatusMessage = "Error processing write Auto Start Stop can message: " + canMessage.Error;
                        callback(Results.Error);
                        return -1;
                    }

                    // A frame on 0x297 whose first eight bytes match the request counts as
                    // success. The reported result is the requested autoEnabled value, not one
                    // decoded from the reply.
                    if (canMessage.Compare(0x297, new byte[] { 0xf0, 0xff, 0x03, 0x00, 0x00, 0x0c, 0x24, 0xff }))
                    {
                        MainPageViewModel.Instance.BusyIndicator = false;
                        callback(autoEnabled ? Results.On : Results.Off);
                        return -1;
                    }
                    else if (canMessage.Compare(0x29f, new byte[] { 0x7f, 0xf0, 0xff, 0x03, 0x00, 0x00, 0x0c }))
                    {
                        MainPageViewModel.Instance.BusyIndicator = false;
                        BleCentral.Instance.StatusMessage = "Error no reply for write Auto Start Stop";
                        callback(Results.Error);

                        return -1;
                    }

                    return 0;
                }, writeStartStopCANMessage, 5000, false))
                {
                    MainPageViewModel.Instance.BusyIndicator = false;
                    BleCentral.Instance.StatusMessage = "Error queueing write Auto Start Stop can message";
                    return false;
                }
            }
            catch (Exception ex)
            {
                MainPageViewModel.Instance.BusyIndicator = false;
                BleCentral.Instance.StatusMessage = "Auto Start Stop Write Exception: " + ex.Message;
                return false;
            }

            return true;
        }
    }
}
