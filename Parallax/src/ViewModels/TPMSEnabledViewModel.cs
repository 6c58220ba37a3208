/*
 * Backs a settings page that shows and changes a TPMS-enabled flag held in a module, using CAN
 * frames sent through BleCentral. It handles two module variants, BCM and TIPM, and each has a
 * two-stage read and a two-stage write. A first read copies a multi-frame reply into a buffer and,
 * once the reply is complete, sets gotFirstReadMessage and starts the matching second read. That
 * second read fills another buffer and sets gotSecondReadMessage. The decoded bit lands in
 * _tpmsEnabled, which the page binds through TPMSEnabledIsToggled and the toggle command flips
 * locally. Writes send the stored buffers back with only that bit changed, so they depend on the
 * reads having filled the buffers, and each first write starts its second write once the
 * acknowledgement frame is matched.
 */
using System.Windows.Input;
using DrasaRio.Models;

namespace Parallax.ViewModels;

/// <summary>
/// Holds the reply buffers and read flags between calls, so the same instance must serve both the
/// read and the write that reuses its bytes.
/// </summary>
public class TPMSEnabledViewModel : BaseViewModel
{
    #region objects
    /// <summary>
    /// Reply bytes from the BCM read with request bytes 0x01 0x24. Three bytes come from the first
    /// reply frame (Data[5..7]) and seven from the 0x21 frame (Data[1..7]), which makes the 10
    /// entries. Index 7 holds the byte whose 0x04 bit is the flag.
    /// </summary>
    byte[] tpmsEnabledScreenSettingReplyMessage = new byte[10];
    /// <summary>
    /// Same 3 + 7 layout for the BCM read with request bytes 0xF0 0x11. The second BCM write edits
    /// the 0x04 bit of index 3, which came from Data[1] of the 0x21 frame.
    /// </summary>
    byte[] tpmsEnabledModuleSettingReplyMessage = new byte[10];
    /// <summary>
    /// TIPM reply buffer: 4 bytes from the first frame (Data[4..7]) plus 7 each from the 0x21 and
    /// 0x22 frames gives 4 + 7 + 7 = 18. The first TIPM write edits the 0x04 bit of index 4.
    /// </summary>
    byte[] tpmsEnabledReplyMessage = new byte[18];
    /// <summary>
    /// Second TIPM reply buffer with the same 18-byte layout. Index 0 is the first frame's Data[4],
    /// whose 0x01 bit is both read and written as the flag.
    /// </summary>
    byte[] tpmsEnabledModuleStatusReplyMessage = new byte[18];

    /// <summary>
    /// Set when a first read, BCM or TIPM, has stored its final reply frame. Together with
    /// gotSecondReadMessage it gates WriteTPMSEnabled.
    /// </summary>
    bool gotFirstReadMessage;
    /// <summary>
    /// Set when a second read has stored its final reply frame.
    /// </summary>
    bool gotSecondReadMessage;
    #endregion

    #region properties
    /// <summary>
    /// Single holder of the flag: read replies set it, the toggle command flips it, and the write
    /// methods read it to decide whether to set or clear the bit.
    /// </summary>
    bool _tpmsEnabled { get; set; }
    /// <summary>
    /// Read-only to the view. It changes only through SwitchToggleCommand or a read reply, and each
    /// of those is followed by a change notification for this name.
    /// </summary>
    public bool TPMSEnabledIsToggled { get => _tpmsEnabled; }

    /// <summary>
    /// Flips only the local value and notifies the view; nothing is sent to the module until a
    /// write method runs. The expression-bodied getter builds a new Command on each access.
    /// </summary>
    public ICommand SwitchToggleCommand => new Command(() => { _tpmsEnabled = !_tpmsEnabled; SafePropertyChanged("TPMSEnabledIsToggled"); });
    #endregion

    /// <summary>
    /// Subscribes to base-class events so that a read is triggered when this page is shown.
    /// </summary>
    public TPMSEnabledViewModel()
    {
        Title = "TPMS Enabled";
        // OnShowEvent is raised for page visibility changes in general, and the handler below
        // narrows it to this page.
        OnShowEvent += TPMSEnabledViewModel_OnShowEvent;
        OnStateChanged += TPMSEnabledViewModel_OnStateChanged;
    }

    /// <summary>
    /// Receives show events for any page. The name check and the Showing check limit the read to
    /// this page becoming visible, so hiding it or showing another page does nothing.
    /// </summary>
    protected void TPMSEnabledViewModel_OnShowEvent(object sender, ShowEventArgs showEventArgs)
    {
        // only when showing this page
        if (showEventArgs.ContentViewName.Equals("TPMSEnabled") && showEventArgs.Showing)
        {
            ReadTPMSEnabled();
        }
    }

    void TPMSEnabledViewModel_OnStateChanged(object sender, DrasaRio.Models.BleStatusChangedArgs e)
    {
        // base viewmodel handles showing message
    }

    /// <summary>
    /// Only sets the status text, and only when commands can be sent; when CanSendCommands is false
    /// nothing changes.
    /// </summary>
    void ReadTPMSEnabled()
    {
        if (BleCentral.CanSendCommands)
        {
            StatusMessage = "TPMS Enabled Read";
        }
    }

    /// <summary>
    /// Reads the BCM screen-setting flag. It sends a session frame, then the read request, and
    /// filters incoming frames in a callback until the full reply or an error arrives. The callback
    /// returns 0 to keep waiting and -1 to stop. When the reply is complete, the callback decodes
    /// the flag and starts the second BCM read.
    /// </summary>
    void ReadTPMSEnabledFirstMessageBCM()
    {
        try
        {
            // Returns before BusyIndicator is touched, so an unavailable link leaves the indicator
            // as it was.
            if (!BleCentral.CanSendCommands)
                return;

            // Cleared again on each failure path inside the try and when the final reply frame is
            // handled.
            MainPageViewModel.Instance.BusyIndicator = true;

            // start diagnostic session                
            CANMessage diagMessage = new CANMessage { ID = 0x620, Data = [0x02, 0x10
                    , 0x03, 0x00, 0x00, 0x00, 0x00, 0x00, 0x01] };

            // With a null handler, the session frame is sent without waiting on a reply. A false
            // return is reported as a queueing error and stops before the read request goes out.
            if (!BleCentral.SendReceive(null, diagMessage))
            {
                MainPageViewModel.Instance.BusyIndicator = false;
                StatusMessage = "Error queueing read TPMS Enabled diagnostic can message";
                return;
            }

            // read TPMS Enabled
            CANMessage message = new CANMessage { ID = 0x620, Data = [0x03, 0x22
                    , 0x01, 0x24, 0x00, 0x00, 0x00, 0x00, 0x01 ] };

            // Each received frame is passed to this lambda, and the request is the second argument
            // with 5000 as the third. A return of 0 keeps the wait going; -1 ends it.
            if (!BleCentral.SendReceive((canMessage) =>
            {
                // Any error stop processing
                if (!string.IsNullOrEmpty(canMessage.Error))
                {
                    MainPageViewModel.Instance.BusyIndicator = false;
                    // The error text carried on the frame is shown, and the wait ends.
                    StatusMessage = $"Error processing read TPMS Enabled can message: {canMessage.Error}";
                    return -1;
                }

                // is this the message we expecting? keep waiting if not            
                if (canMessage.Compare(0x504, [0x10, 0x0b, 0x62, 0x01, 0x24]))
                {
                    // First reply frame: the matched header bytes 0x10 0x0b 0x62 0x01 0x24 occupy
                    // Data[0..4], so only Data[5..7] carry payload. It returns 0 because the 0x21
                    // frame is still to come.
                    tpmsEnabledScreenSettingReplyMessage[0] = canMessage.Data[5];
                    tpmsEnabledScreenSettingReplyMessage[1] = canMessage.Data[6];
                    tpmsEnabledScreenSettingReplyMessage[2] = canMessage.Data[7];
                    return 0;
                }
                if (canMessage.Compare(0x504, [0x21]))
                {
                    // Continuation frame tagged 0x21: Data[1..7] go to indexes 3..9, so index 7
                    // receives Data[5], the byte decoded below.
                    tpmsEnabledScreenSettingReplyMessage[3] = canMessage.Data[1];
                    tpmsEnabledScreenSettingReplyMessage[4] = canMessage.Data[2];
                    tpmsEnabledScreenSettingReplyMessage[5] = canMessage.Data[3];
                    tpmsEnabledScreenSettingReplyMessage[6] = canMessage.Data[4];
                    tpmsEnabledScreenSettingReplyMessage[7] = canMessage.Data[5];
                    tpmsEnabledScreenSettingReplyMessage[8] = canMessage.Data[6];
                    tpmsEnabledScreenSettingReplyMessage[9] = canMessage.Data[7];

                    // offset - 00000100= TPMS_Enabled
                    if ((canMessage.Data[5] & 0x04) == 0x04)
                        _tpmsEnabled = true;
                    else
                        _tpmsEnabled = false;
                    // Example: Data[5] = 0x06 gives 0x06 & 0x04 = 0x04, so the flag becomes true;
                    // 0x03 gives 0, so it becomes false. The notification makes the switch show
                    // the module's value.
                    SafePropertyChanged("TPMSEnabledIsToggled");

                    MainPageViewModel.Instance.BusyIndicator = false;

                    // The flag is marked before chaining, so it is already set while the second
                    // read runs. The -1 below then ends this wait.
                    gotFirstReadMessage = true;
                    // Started from inside the reply handler, so the second request is queued while
                    // this callback is still executing.
                    ReadTPMSEnabledSecondMessageBCM();

                    return -1;
                }
                // no reply
                if (canMessage.Compare(0x628, [0x7F, 0x03, 0x22, 0x01, 0x24]))
                {
                    // A 0x628 frame made of 0x7F followed by the request's first four bytes ends
                    // the wait with an error.
                    MainPageViewModel.Instance.BusyIndicator = false;
                    StatusMessage = "Error no reply for read TPMS Enabled";
                    return -1;
                }

                // didn't collect exptected can message, keep waiting
                return 0;
            }, message, 5000))
            {
                // Reached only when the read request itself could not be queued; errors in the
                // reply are reported inside the callback.
                MainPageViewModel.Instance.BusyIndicator = false;
                StatusMessage = "Error queueing read TPMS Enabled can message";
            }

        }
        catch (Exception ex)
        {
            // Only the status text is set here; BusyIndicator keeps whatever value it had when the
            // exception was thrown.
            StatusMessage = $"TPMS Enabled Read Exception: {ex.Message}";
        }
    }

    /// <summary>
    /// Second BCM read. It follows the same flow as the first, but with request bytes 0xF0 0x11. It
    /// stores the reply without decoding the flag and ends the read chain by setting
    /// gotSecondReadMessage.
    /// </summary>
    void ReadTPMSEnabledSecondMessageBCM()
    {
        try
        {
            if (!BleCentral.CanSendCommands)
                return;

            MainPageViewModel.Instance.BusyIndicator = true;

            // start diagnostic session                
            CANMessage diagMessage = new CANMessage { ID = 0x620, Data = [0x02, 0x10
                    , 0x03, 0x00, 0x00, 0x00, 0x00, 0x00, 0x01] };

            // A fresh session frame precedes this request as well, just as in the first read.
            if (!BleCentral.SendReceive(null, diagMessage))
            {
                MainPageViewModel.Instance.BusyIndicator = false;
                StatusMessage = "Error queueing read TPMS Enabled diagnostic can message";
                return;
            }

            // read TPMS Enabled
            CANMessage message = new CANMessage { ID = 0x620, Data = [0x03, 0x22
                    , 0xF0, 0x11, 0x00, 0x00, 0x00, 0x00, 0x01 ] };

            if (!BleCentral.SendReceive((canMessage) =>
            {
                // Any error stop processing
                if (!string.IsNullOrEmpty(canMessage.Error))
                {
                    MainPageViewModel.Instance.BusyIndicator = false;
                    StatusMessage = $"Error processing read TPMS can message: {canMessage.Error}";
                    return -1;
                }

                // is this the message we expecting? keep waiting if not            
                if (canMessage.Compare(0x504, [0x10, 0x0b, 0x62, 0xF0, 0x11]))
                {
                    // The header again fills Data[0..4], which leaves Data[5..7] as the first
                    // three stored bytes.
                    tpmsEnabledModuleSettingReplyMessage[0] = canMessage.Data[5];
                    tpmsEnabledModuleSettingReplyMessage[1] = canMessage.Data[6];
                    tpmsEnabledModuleSettingReplyMessage[2] = canMessage.Data[7];
                    return 0;
                }
                if (canMessage.Compare(0x504, [0x21]))
                {
                    // The 0x21 frame completes the 10 bytes. Index 3 gets Data[1], the byte the
                    // second BCM write edits.
                    tpmsEnabledModuleSettingReplyMessage[3] = canMessage.Data[1];
                    tpmsEnabledModuleSettingReplyMessage[4] = canMessage.Data[2];
                    tpmsEnabledModuleSettingReplyMessage[5] = canMessage.Data[3];
                    tpmsEnabledModuleSettingReplyMessage[6] = canMessage.Data[4];
                    tpmsEnabledModuleSettingReplyMessage[7] = canMessage.Data[5];
                    tpmsEnabledModuleSettingReplyMessage[8] = canMessage.Data[6];
                    tpmsEnabledModuleSettingReplyMessage[9] = canMessage.Data[7];

                    MainPageViewModel.Instance.BusyIndicator = false;
                    // With both flags now set, WriteTPMSEnabled no longer refuses.
                    gotSecondReadMessage = true;

                    return -1;
                }
                // no reply
                if (canMessage.Compare(0x628, [0x7F, 0x03, 0x22, 0xF0, 0x11]))
                {
                    // The negative-reply pattern echoes this request's first four bytes after
                    // 0x7F.
                    MainPageViewModel.Instance.BusyIndicator = false;
                    StatusMessage = "Error no reply for read TPMS";
                    return -1;
                }

                // didn't collect exptected can message, keep waiting
                return 0;
            }, message, 5000))
            {
                // Queueing failure of the read request itself.
                MainPageViewModel.Instance.BusyIndicator = false;
                StatusMessage = "Error queueing read TPMS can message";
            }

        }
        catch (Exception ex)
        {
            StatusMessage = $"TPMS Enabled Read Exception: {ex.Message}";
        }
    }

    /// <summary>
    /// TIPM variant of the first read. It uses a different session frame and a request whose reply
    /// spans three frames (0x10, 0x21, 0x22). Only the 0x22 frame ends the wait and chains the
    /// second TIPM read. This stage stores bytes without decoding the flag.
    /// </summary>
    void ReadTPMSEnabledFirstMessageTIPM()
    {
        try
        {
            if (!BleCentral.CanSendCommands)
                return;

            MainPageViewModel.Instance.BusyIndicator = true;

            // start diagnostic session                
            CANMessage diagMessage = new CANMessage { ID = 0x620, Data = [0x02, 0x10
                    , 0x92, 0x00, 0x00, 0x00, 0x00, 0x00, 0x01] };

            // The session frame here carries 0x92 where the BCM methods use 0x03; both TIPM reads
            // and both TIPM writes send this same frame.
            if (!BleCentral.SendReceive(null, diagMessage))
            {
                MainPageViewModel.Instance.BusyIndicator = false;
                StatusMessage = "Error queueing read TPMS Enabled diagnostic can message";
                return;
            }

            // read TPMS Enabled
            CANMessage message = new CANMessage { ID = 0x620, Data = [0x02, 0x21
                    ,0x0D, 0x00, 0x00, 0x00, 0x00, 0x00, 0x01] };

            if (!BleCentral.SendReceive((canMessage) =>
            {
                // Any error stop processing
                if (!string.IsNullOrEmpty(canMessage.Error))
                {
                    MainPageViewModel.Instance.BusyIndicator = false;
                    StatusMessage = $"Error processing read TPMS can message: {canMessage.Error}";
                    return -1;
                }

                // is this the message we expecting? keep waiting if not            
                if (canMessage.Compare(0x504, [0x10, 0x10, 0x61, 0x0D]))
                {
                    // The header 0x10 0x10 0x61 0x0D fills only Data[0..3], so the payload starts
                    // one byte earlier than in the BCM reply: Data[4..7] go to indexes 0..3.
                    tpmsEnabledReplyMessage[0] = canMessage.Data[4];
                    tpmsEnabledReplyMessage[1] = canMessage.Data[5];
                    tpmsEnabledReplyMessage[2] = canMessage.Data[6];
                    tpmsEnabledReplyMessage[3] = canMessage.Data[7];
                    return 0;
                }
                if (canMessage.Compare(0x504, [0x21]))
                {
                    // Indexes 4..10 come from the 0x21 frame. Returning 0 keeps waiting for the
                    // 0x22 frame.
                    tpmsEnabledReplyMessage[4] = canMessage.Data[1];
                    tpmsEnabledReplyMessage[5] = canMessage.Data[2];
                    tpmsEnabledReplyMessage[6] = canMessage.Data[3];
                    tpmsEnabledReplyMessage[7] = canMessage.Data[4];
                    tpmsEnabledReplyMessage[8] = canMessage.Data[5];
                    tpmsEnabledReplyMessage[9] = canMessage.Data[6];
                    tpmsEnabledReplyMessage[10] = canMessage.Data[7];
                    return 0;
                }
                if (canMessage.Compare(0x504, [0x22]))
                {
                    // Indexes 11..17 from the 0x22 frame complete the 18 bytes.
                    tpmsEnabledReplyMessage[11] = canMessage.Data[1];
                    tpmsEnabledReplyMessage[12] = canMessage.Data[2];
                    tpmsEnabledReplyMessage[13] = canMessage.Data[3];
                    tpmsEnabledReplyMessage[14] = canMessage.Data[4];
                    tpmsEnabledReplyMessage[15] = canMessage.Data[5];
                    tpmsEnabledReplyMessage[16] = canMessage.Data[6];
                    tpmsEnabledReplyMessage[17] = canMessage.Data[7];

                    MainPageViewModel.Instance.BusyIndicator = false;

                    // Set only after the 0x22 frame, so a reply that stops after 0x21 leaves this
                    // flag unset.
                    gotFirstReadMessage = true;
                    ReadTPMSEnabledSecondMessageTIPM();

                    return -1;
                }
                // no reply
                if (canMessage.Compare(0x628, [0x7F, 0x02, 0x21, 0x0D]))
                {
                    // The negative-reply pattern echoes the request's first three bytes after
                    // 0x7F.
                    MainPageViewModel.Instance.BusyIndicator = false;
                    StatusMessage = "Error no reply for read TPMS Enabled";
                    return -1;
                }

                // didn't collect exptected can message, keep waiting
                return 0;
            }, message, 5000))
            {
                // Queueing failure of the read request; errors in the reply are handled in the
                // callback above.
                MainPageViewModel.Instance.BusyIndicator = false;
                StatusMessage = "Error queueing read TPMS Enabled can message";
            }

        }
        catch (Exception ex)
        {
            StatusMessage = $"TPMS Enabled Read Exception: {ex.Message}";
        }
    }

    /// <summary>
    /// Second TIPM read with request byte 0x0B. It decodes bit 0x01 of the first frame's Data[4] as
    /// soon as that frame arrives, then keeps collecting the 0x21 and 0x22 frames before setting
    /// gotSecondReadMessage.
    /// </summary>
    void ReadTPMSEnabledSecondMessageTIPM()
    {
        try
        {
            if (!BleCentral.CanSendCommands)
                return;

            MainPageViewModel.Instance.BusyIndicator = true;

            // start diagnostic session                
            CANMessage diagMessage = new CANMessage { ID = 0x620, Data = [0x02, 0x10
                    , 0x92, 0x00, 0x00, 0x00, 0x00, 0x00, 0x01] };

            if (!BleCentral.SendReceive(null, diagMessage))
            {
                MainPageViewModel.Instance.BusyIndicator = false;
                StatusMessage = "Error queueing read TPMS Enabled diagnostic can message";
                return;
            }

            // read TPMS Enabled
            CANMessage message = new CANMessage { ID = 0x620, Data = [0x02, 0x21
                    ,0x0B, 0x00, 0x00, 0x00, 0x00, 0x00, 0x01] };

            if (!BleCentral.SendReceive((canMessage) =>
            {
                // Any error stop processing
                if (!string.IsNullOrEmpty(canMessage.Error))
                {
                    MainPageViewModel.Instance.BusyIndicator = false;
                    StatusMessage = $"Error processing read TPMS Enabled can message: {canMessage.Error}";
                    return -1;
                }

                // is this the message we expecting? keep waiting if not            
                if (canMessage.Compare(0x504, [0x10, 0x10, 0x61, 0x0B]))
                {
                    // Index 0 receives Data[4], the byte tested just below and later edited by the
                    // second TIPM write.
                    tpmsEnabledModuleStatusReplyMessage[0] = canMessage.Data[4];
                    tpmsEnabledModuleStatusReplyMessage[1] = canMessage.Data[5];
                    tpmsEnabledModuleStatusReplyMessage[2] = canMessage.Data[6];
                    tpmsEnabledModuleStatusReplyMessage[3] = canMessage.Data[7];

                    // offset - 00000001= TPMS_Enabled
                    if ((canMessage.Data[4] & 0x1) == 0x1)
                        _tpmsEnabled = true;
                    else
                        _tpmsEnabled = false;
                    // Example: Data[4] = 0x05 gives 0x05 & 0x1 = 1, so the flag is true; 0x04
                    // gives 0, so it is false. The flag updates here even if the later frames
                    // never arrive.
                    SafePropertyChanged("TPMSEnabledIsToggled");

                    return 0;
                }
                if (canMessage.Compare(0x504, [0x21]))
                {
                    tpmsEnabledModuleStatusReplyMessage[4] = canMessage.Data[1];
                    tpmsEnabledModuleStatusReplyMessage[5] = canMessage.Data[2];
                    tpmsEnabledModuleStatusReplyMessage[6] = canMessage.Data[3];
                    tpmsEnabledModuleStatusReplyMessage[7] = canMessage.Data[4];
                    tpmsEnabledModuleStatusReplyMessage[8] = canMessage.Data[5];
                    tpmsEnabledModuleStatusReplyMessage[9] = canMessage.Data[6];
                    tpmsEnabledModuleStatusReplyMessage[10] = canMessage.Data[7];
                    // Returns 0 because the 0x22 frame still has to fill indexes 11..17.
                    return 0;
                }
                if (canMessage.Compare(0x504, [0x22]))
                {
                    tpmsEnabledModuleStatusReplyMessage[11] = canMessage.Data[1];
                    tpmsEnabledModuleStatusReplyMessage[12] = canMessage.Data[2];
                    tpmsEnabledModuleStatusReplyMessage[13] = canMessage.Data[3];
                    tpmsEnabledModuleStatusReplyMessage[14] = canMessage.Data[4];
                    tpmsEnabledModuleStatusReplyMessage[15] = canMessage.Data[5];
                    tpmsEnabledModuleStatusReplyMessage[16] = canMessage.Data[6];
                    tpmsEnabledModuleStatusReplyMessage[17] = canMessage.Data[7];

                    MainPageViewModel.Instance.BusyIndicator = false;
                    // Set only once all three frames are stored, which completes the pair that
                    // WriteTPMSEnabled checks.
                    gotSecondReadMessage = true;

                    return -1;
                }
                // no reply
                if (canMessage.Compare(0x628, [0x7F, 0x02, 0x21, 0x0B]))
                {
                    MainPageViewModel.Instance.BusyIndicator = false;
                    StatusMessage = "Error no reply for read TPMS Enabled";
                    return -1;
                }

                // didn't collect exptected can message, keep waiting
                return 0;
            }, message, 5000))
            {
                MainPageViewModel.Instance.BusyIndicator = false;
                StatusMessage = "Error queueing read TPMS Enabledcan message";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"TPMS Enabled Read Exception: {ex.Message}";
        }
    }

    /// <summary>
    /// Gatekeeper for writing. The write methods rebuild their frames from the stored reply bytes,
    /// so it requires both read stages to be complete. It then sets the status text and records an
    /// analytics event.
    /// </summary>
    void WriteTPMSEnabled()
    {
        // If either flag is false, it reports the error and returns before the status text and
        // analytics event below.
        if(!gotFirstReadMessage || !gotSecondReadMessage)
        {
            StatusMessage = $"Error cannot write TPMS Enabled before read TPMS Enabled";
            return;
        }

        StatusMessage = $"TPMS Enabled Write";

        MainPageViewModel.Instance.AnalyticsTrackEvent("Write TPMS");
    }

    /// <summary>
    /// Writes the BCM screen-setting bytes back. It sends a session frame, then a first frame and a
    /// 0x21 frame rebuilt from tpmsEnabledScreenSettingReplyMessage, with only the 0x04 bit of
    /// index 7 changed to match _tpmsEnabled. A matched acknowledgement chains the second BCM
    /// write.
    /// </summary>
    void WriteTPMSEnabledFirstMessageBCM()
    {
        try
        {
            if (!BleCentral.CanSendCommands)
                return;

            MainPageViewModel.Instance.BusyIndicator = true;

            // modify configured bit which is bit 2
            byte screenSettings;
            // Example: a stored byte of 0x03 with the flag on gives 0x03 | 0x04 = 0x07; a stored
            // 0x07 with the flag off gives 0x07 & ~0x04 = 0x03. All other bits keep their read
            // values.
            if (_tpmsEnabled)
                screenSettings = (byte)(tpmsEnabledScreenSettingReplyMessage[7] | 0x4);
            else
                screenSettings = (byte)(tpmsEnabledScreenSettingReplyMessage[7] & ~0x4);   // mask off 00000100

            // start diagnostic session                
            CANMessage diagMessage = new CANMessage { ID = 0x620, Data = [0x02, 0x10
                    , 0x03, 0x00, 0x00, 0x00, 0x00, 0x00, 0x01] };

            if (!BleCentral.SendReceive(null, diagMessage))
            {
                MainPageViewModel.Instance.BusyIndicator = false;
                StatusMessage = "Error queueing write TPMS Enabled diagnostic can message";
                return;
            }

            // write TPMS Enabled settings
            CANMessage message = new CANMessage               {
                ID = 0x620, Data = [0x10, 0x0b, 0x2E, 0x01, 0x24,
                    tpmsEnabledScreenSettingReplyMessage[0], tpmsEnabledScreenSettingReplyMessage[1],
                    tpmsEnabledScreenSettingReplyMessage[2], 0x01] };

            // The first data frame goes out without a handler. Only the last frame waits, so the
            // acknowledgement is awaited after all data is queued.
            if (!BleCentral.SendReceive(null, message))
            {
                MainPageViewModel.Instance.BusyIndicator = false;
                StatusMessage = "Error queueing write TPMS Enabled can message";
                return;
            }

            // write TPMS Enabled settings              
            CANMessage message2 = new CANMessage               {
                ID = 0x620, Data = [0x21, tpmsEnabledScreenSettingReplyMessage[3],
                    tpmsEnabledScreenSettingReplyMessage[4], tpmsEnabledScreenSettingReplyMessage[5],
                    tpmsEnabledScreenSettingReplyMessage[6], screenSettings,
                    tpmsEnabledScreenSettingReplyMessage[8], tpmsEnabledScreenSettingReplyMessage[9], 0x01] };

            // The 0x21 frame carries screenSettings at Data[5], the same position index 7 was read
            // from, and the reply handler is attached to it.
            if (!BleCentral.SendReceive((canMessage) =>
            {
                // Any error stop processing
                if (!string.IsNullOrEmpty(canMessage.Error))
                {
                    MainPageViewModel.Instance.BusyIndicator = false;
                    StatusMessage = $"Error processing write TPMS Enabled can message: {canMessage.Error}";
                    return -1;
                }

                // is this the message we expecting? keep waiting if not            
                if (canMessage.Compare(0x504, [0x03, 0x6E, 0x01, 0x24]))
                {
                    // The acknowledgement echoes request bytes 0x01 0x24. BusyIndicator is cleared
                    // here and set again by the second write it starts.
                    MainPageViewModel.Instance.BusyIndicator = false;
                    WriteTPMSEnabledSecondMessageBCM();

                    return -1;
                }
                // no reply
                if (canMessage.Compare(0x628, [0x7F, 0x10, 0x0b, 0x2E, 0x01, 0x24]))
                {
                    // The negative-reply pattern repeats the first data frame's leading bytes
                    // after 0x7F.
                    MainPageViewModel.Instance.BusyIndicator = false;
                    StatusMessage = "Error no reply for write TPMS Enabled";
                    return -1;
                }

                // didn't collect exptected can message, keep waiting
                return 0;
            }, message2, 5000))
            {
                // Queueing failure of the final frame; earlier frames have already been sent by
                // this point.
                MainPageViewModel.Instance.BusyIndicator = false;
                StatusMessage = "Error queueing write TPMS Enabled can message";
            }

        }
        catch (Exception ex)
        {
            StatusMessage = $"TPMS Enabled Write Exception: {ex.Message}";
        }
    }

    /// <summary>
    /// Second BCM write for request bytes 0xF0 0x11. It is rebuilt from
    /// tpmsEnabledModuleSettingReplyMessage with the 0x04 bit of index 3 edited. Its
    /// acknowledgement ends the write chain.
    /// </summary>
    void WriteTPMSEnabledSecondMessageBCM()
    {
        try
        {
            if (!BleCentral.CanSendCommands)
                return;

            MainPageViewModel.Instance.BusyIndicator = true;

            // modify configured bit which is bit 2
            byte screenSettings;
            // Index 3 came from Data[1] of the 0x21 reply frame, so the edited byte goes back at
            // Data[1] of the 0x21 frame below. Example: 0x10 with the flag on becomes 0x14.
            if (_tpmsEnabled)
                screenSettings = (byte)(tpmsEnabledModuleSettingReplyMessage[3] | 0x4);
            else
                screenSettings = (byte)(tpmsEnabledModuleSettingReplyMessage[3] & ~0x4);   // mask off 00000100

            // start diagnostic session                
            CANMessage diagMessage = new CANMessage { ID = 0x620, Data = [0x02, 0x10
                    , 0x03, 0x00, 0x00, 0x00, 0x00, 0x00, 0x01] };

            if (!BleCentral.SendReceive(null, diagMessage))
            {
                MainPageViewModel.Instance.BusyIndicator = false;
                StatusMessage = "Error queueing write TPMS Enabled diagnostic can message";
                return;
            }

            // write TPMS Enabled settings
            CANMessage message = new CANMessage               {
                ID = 0x620, Data = [0x10, 0x0b, 0x2E, 0xF0, 0x11,
                    tpmsEnabledModuleSettingReplyMessage[0], tpmsEnabledModuleSettingReplyMessage[1],
                    tpmsEnabledModuleSettingReplyMessage[2], 0x01] };

            // Sent without a handler, like the first data frame of the BCM first write.
            if (!BleCentral.SendReceive(null, message))
            {
                MainPageViewModel.Instance.BusyIndicator = false;
                StatusMessage = "Error queueing write TPMS Enabled can message";
                return;
            }

            // write TPMS Enabled settings              
            CANMessage message2   = new CANMessage               {
                ID = 0x620, Data = [0x21, screenSettings,
                    tpmsEnabledModuleSettingReplyMessage[4], tpmsEnabledModuleSettingReplyMessage[5],
                    tpmsEnabledModuleSettingReplyMessage[6], tpmsEnabledModuleSettingReplyMessage[7],
                    tpmsEnabledModuleSettingReplyMessage[8], tpmsEnabledModuleSettingReplyMessage[9], 0x01] };

            // Only this last frame has a handler, so the acknowledgement is matched after both
            // data frames are queued.
            if (!BleCentral.SendReceive((canMessage) =>
            {
                // Any error stop processing
                if (!string.IsNullOrEmpty(canMessage.Error))
                {
                    MainPageViewModel.Instance.BusyIndicator = false;
                    StatusMessage = $"Error processing write TPMS Enabled can message: {canMessage.Error}";
                    return -1;
                }

                // is this the message we expecting? keep waiting if not            
                if (canMessage.Compare(0x504, [0x03, 0x6E, 0xF0, 0x11]))
                {
                    // Success only clears BusyIndicator; StatusMessage keeps its earlier text.
                    MainPageViewModel.Instance.BusyIndicator = false;
                    return -1;
                }
                // no reply
                if (canMessage.Compare(0x628, [0x7F, 0x10, 0x0b, 0x2E, 0xF0, 0x11]))
                {
                    MainPageViewModel.Instance.BusyIndicator = false;
                    StatusMessage = "Error no reply for write TPMS Enabled";
                    return -1;
                }

                // didn't collect exptected can message, keep waiting
                return 0;
            }, message2, 5000))
            {
                MainPageViewModel.Instance.BusyIndicator = false;
                StatusMessage = "Error queueing write TPMS Enabled can message";
            }

        }
        catch (Exception ex)
        {
            StatusMessage = $"TPMS Enabled Write Exception: {ex.Message}";
        }
    }

    /// <summary>
    /// TIPM first write. It sends the same session frame as the TIPM reads, then three frames
    /// rebuilt from tpmsEnabledReplyMessage with the 0x04 bit of index 4 set or cleared. The
    /// acknowledgement starts the second TIPM write.
    /// </summary>
    void WriteTPMSEnabledFirstMessageTIPM()
    {
        try
        {
            if (!BleCentral.CanSendCommands)
                return;

            MainPageViewModel.Instance.BusyIndicator = true;

            // modify configured bit which is bit 2
            byte screenSettings;
            // Index 4 is the 0x21 reply frame's Data[1] and is sent back at Data[1] of message2.
            // Example: 0x10 with the flag off stays 0x10, and with it on becomes 0x14.
            if (_tpmsEnabled)
                screenSettings = (byte)(tpmsEnabledReplyMessage[4] | 0x4);
            else
                screenSettings = (byte)(tpmsEnabledReplyMessage[4] & ~0x4);   // mask off 00000100

            // start diagnostic session                
            CANMessage diagMessage = new CANMessage { ID = 0x620, Data = [0x02, 0x10
                    , 0x92, 0x00, 0x00, 0x00, 0x00, 0x00, 0x01] };

            if (!BleCentral.SendReceive(null, diagMessage))
            {
                MainPageViewModel.Instance.BusyIndicator = false;
                StatusMessage = "Error queueing write TPMS Enabled diagnostic can message";
                return;
            }

            // write TPMS Enabled settings
            CANMessage message = new CANMessage               {
                ID = 0x620, Data = [0x10, 0x10, 0x3B, 0x0D, 
                    tpmsEnabledReplyMessage[0], tpmsEnabledReplyMessage[1],
                    tpmsEnabledReplyMessage[2], tpmsEnabledReplyMessage[3], 0x01] };

            // The first and middle frames go out without handlers; only message3 waits for a
            // reply.
            if (!BleCentral.SendReceive(null, message))
            {
                MainPageViewModel.Instance.BusyIndicator = false;
                StatusMessage = "Error queueing write TPMS Enabled can message";
                return;
            }

            // write TPMS Enabled settings              
            CANMessage message2 = new CANMessage               {
                ID = 0x620, Data = [0x21, screenSettings,
                    tpmsEnabledReplyMessage[5], tpmsEnabledReplyMessage[6], tpmsEnabledReplyMessage[7],
                    tpmsEnabledReplyMessage[8], tpmsEnabledReplyMessage[9],
                    tpmsEnabledReplyMessage[10], 0x01] };

            if (!BleCentral.SendReceive(null, message2))
            {
                MainPageViewModel.Instance.BusyIndicator = false;
                StatusMessage = "Error queueing write TPMS Enabled can message";
                return;
            }

            // write TPMS Enabled settings              
            CANMessage message3 = new CANMessage               {
                ID = 0x620, Data = [0x22,
                    tpmsEnabledReplyMessage[11], tpmsEnabledReplyMessage[12],
                    tpmsEnabledReplyMessage[13], tpmsEnabledReplyMessage[14],
                    tpmsEnabledReplyMessage[15], tpmsEnabledReplyMessage[16],
                    tpmsEnabledReplyMessage[17], 0x01] };

            // The handler is attached to the last of the three data frames.
            if (!BleCentral.SendReceive((canMessage) =>
            {
                // Any error stop processing
                if (!string.IsNullOrEmpty(canMessage.Error))
                {
                    MainPageViewModel.Instance.BusyIndicator = false;
                    StatusMessage = $"Error processing write TPMS Enabled can message: {canMessage.Error}";
                    return -1;
                }

                // is this the message we expecting? keep waiting if not            
                if (canMessage.Compare(0x504, [0x02, 0x7B, 0x0D]))
                {
                    // A 0x504 frame starting 0x02 0x7B 0x0D acknowledges this write and chains the
                    // second TIPM write.
                    MainPageViewModel.Instance.BusyIndicator = false;
                    WriteTPMSEnabledSecondMessageTIPM();

                    return -1;
                }
                // no reply
                if (canMessage.Compare(0x628, [0x7F, 0x10, 0x10, 0x3B, 0x0D]))
                {
                    // The negative-reply pattern repeats the first data frame's leading bytes
                    // after 0x7F.
                    MainPageViewModel.Instance.BusyIndicator = false;
                    StatusMessage = "Error no reply for write TPMS Enabled";
                    return -1;
                }

                // didn't collect exptected can message, keep waiting
                return 0;
            }, message3, 5000))
            {
                MainPageViewModel.Instance.BusyIndicator = false;
                StatusMessage = "Error queueing write TPMS Enabled can message";
            }

        }
        catch (Exception ex)
        {
            StatusMessage = $"TPMS Enabled Write Exception: {ex.Message}";
        }
    }

    /// <summary>
    /// Second TIPM write for request byte 0x0B. It is rebuilt from
    /// tpmsEnabledModuleStatusReplyMessage with bit 0x01 of index 0 edited. Its acknowledgement
    /// ends the write chain.
    /// </summary>
    void WriteTPMSEnabledSecondMessageTIPM()
    {
        try
        {
            if (!BleCentral.CanSendCommands)
                return;

            MainPageViewModel.Instance.BusyIndicator = true;

            // modify configured bit which is bit 0
            byte screenSettings;
            // Index 0 was the first reply frame's Data[4] and goes back at Data[4] of the first
            // data frame, so the bit returns to where it was read. Example: 0x05 with the flag off
            // gives 0x05 & ~0x01 = 0x04.
            if (_tpmsEnabled)
                screenSettings = (byte)(tpmsEnabledModuleStatusReplyMessage[0] | 0x1);
            else
                screenSettings = (byte)(tpmsEnabledModuleStatusReplyMessage[0] & ~0x1);   // mask off 00000001

            // start diagnostic session                
            CANMessage diagMessage = new CANMessage { ID = 0x620, Data = [0x02, 0x10
                    , 0x92, 0x00, 0x00, 0x00, 0x00, 0x00, 0x01] };

            if (!BleCentral.SendReceive(null, diagMessage))
            {
                MainPageViewModel.Instance.BusyIndicator = false;
                StatusMessage = "Error queueing write TPMS Enabled diagnostic can message";
                return;
            }

            // write TPMS Enabled settings
            CANMessage message = new CANMessage               {
                ID = 0x620, Data = [0x10, 0x10, 0x3B, 0x0B,
                    screenSettings, tpmsEnabledModuleStatusReplyMessage[1],
                    tpmsEnabledModuleStatusReplyMessage[2], tpmsEnabledModuleStatusReplyMessage[3], 0x01] };

            if (!BleCentral.SendReceive(null, message))
            {
                MainPageViewModel.Instance.BusyIndicator = false;
                StatusMessage = "Error queueing write TPMS Enabled can message";
                return;
            }

            // write TPMS Enabled settings              
            CANMessage message2 = new CANMessage               {
                ID = 0x620, Data = [0x21,
                    tpmsEnabledModuleStatusReplyMessage[4], tpmsEnabledModuleStatusReplyMessage[5],
                    tpmsEnabledModuleStatusReplyMessage[6], tpmsEnabledModuleStatusReplyMessage[7],
                    tpmsEnabledModuleStatusReplyMessage[8], tpmsEnabledModuleStatusReplyMessage[9],
                    tpmsEnabledModuleStatusReplyMessage[10], 0x01] };

            // Middle frame carrying indexes 4..10, sent without a handler.
            if (!BleCentral.SendReceive(null, message2))
            {
                MainPageViewModel.Instance.BusyIndicator = false;
                StatusMessage = "Error queueing write TPMS Enabled can message";
                return;
            }

            // write TPMS Enabled settings              
            CANMessage message3 = new CANMessage               {
                ID = 0x620, Data = [0x22,
                    tpmsEnabledModuleStatusReplyMessage[11], tpmsEnabledModuleStatusReplyMessage[12],
                    tpmsEnabledModuleStatusReplyMessage[13], tpmsEnabledModuleStatusReplyMessage[14],
                    tpmsEnabledModuleStatusReplyMessage[15], tpmsEnabledModuleStatusReplyMessage[16],
                    tpmsEnabledModuleStatusReplyMessage[17], 0x01] };

            // The 0x22 frame carries indexes 11..17, and the reply handler waits on it.
            if (!BleCentral.SendReceive((canMessage) =>
            {
                // Any error stop processing
                if (!string.IsNullOrEmpty(canMessage.Error))
                {
                    MainPageViewModel.Instance.BusyIndicator = false;
                    StatusMessage = $"Error processing write TPMS Enabled can message: {canMessage.Error}";
                    return -1;
                }

                // is this the message we expecting? keep waiting if not            
                if (canMessage.Compare(0x504, [0x02, 0x7B, 0x0B]))
                {
                    // Success clears only BusyIndicator and leaves StatusMessage unchanged.
                    MainPageViewModel.Instance.BusyIndicator = false;
                    return -1;
                }
                // no reply
                if (canMessage.Compare(0x628, [0x7F, 0x10, 0x10, 0x3B, 0x0B]))
                {
                    MainPageViewModel.Instance.BusyIndicator = false;
                    StatusMessage = "Error no reply for write TPMS Enabled";
                    return -1;
                }

                // didn't collect exptected can message, keep waiting
                return 0;
            }, message3, 5000))
            {
                MainPageViewModel.Instance.BusyIndicator = false;
                StatusMessage = "Error queueing write TPMS Enabled can message";
            }

        }
        catch (Exception ex)
        {
            // As in the other methods, the exception text is written to StatusMessage only.
            StatusMessage = $"TPMS Enabled Write Exception: {ex.Message}";
        }
    }

}
