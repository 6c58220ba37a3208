/*
 * Reads and writes one on/off TPMS flag in a vehicle module by exchanging CAN frames through the
 * shared BleCentral connection, and reports each outcome through a callback that runs on a worker
 * thread. A read runs two request/reply exchanges in order. Each exchange copies its reply payload
 * into a byte buffer and sets a received flag, and one of the two also derives _tpmsEnabled from a
 * single bit of that payload. A write is allowed only after both flags are set: it sends the
 * captured payloads back unchanged except for one byte, in which the flag bit is set or cleared.
 * The public entry points chain the BCM pair of steps; the TIPM pair shares the same fields and
 * flags but uses different request bytes, reply layouts and buffers.
 */
using DrasaRio.Services;
using DrasaRio.Models;
using Parallax.ViewModels;

namespace Parallax.Models;

/// <summary>
/// State is held per instance, so a write only sees buffers filled by reads made through the same
/// instance.
/// </summary>
public class TPMSEnabled
{
    /// <summary>
    /// Outcome passed to ReadTPMSEnabled's callback. Error covers a closed connection, a queueing
    /// failure, an error or refusal reply and an exception; On and Off come from _tpmsEnabled once
    /// both reads have succeeded.
    /// </summary>
    public enum Results
    {
        Error,
        Off,
        On
    }

    /// <summary>
    /// Current flag value as far as this class knows it. Reads overwrite it from a reply bit, and
    /// WriteTPMSEnabled overwrites it with the requested value before the write steps use it to
    /// choose whether to set or clear their bit.
    /// </summary>
    private bool _tpmsEnabled = false;

    /// <summary>
    /// Set true when a first-step read (BCM or TIPM) has stored its last expected reply frame.
    /// Nothing in this class resets either flag, so once they are set they keep WriteTPMSEnabled
    /// unlocked for the lifetime of the instance.
    /// </summary>
    private bool _gotFirstTPMSReadMessage = false;
    /// <summary>
    /// Same rule for the second-step reads. WriteTPMSEnabled refuses to run unless both flags are
    /// true.
    /// </summary>
    private bool _gotSecondTPMSReadMessage = false;

    /// <summary>
    /// Ten payload bytes from the BCM first read. Slots 0–2 come from bytes 5–7 of the reply frame
    /// starting 0x10 0x0B 0x62 0x01 0x24, and slots 3–9 come from bytes 1–7 of the following 0x21
    /// frame. WriteTPMSEnabledFirstMessageBCM sends them back in the same split, with slot 7, the
    /// byte holding bit 0x04, replaced.
    /// </summary>
    private byte[] tpmsEnabledScreenSettingReplyMessage = new byte[10];
    /// <summary>
    /// Same ten-byte layout for the BCM second read, whose reply header is 0x62 0xF0 0x11. Its
    /// write counterpart replaces slot 3, which is byte 1 of the 0x21 frame, using bit 0x04.
    /// </summary>
    private byte[] tpmsEnabledModuleSettingReplyMessage = new byte[10];

    /// <summary>
    /// Eighteen payload bytes from the TIPM first read. Slots 0–3 come from bytes 4–7 of the frame
    /// starting 0x10 0x10 0x61 0x0D, slots 4–10 from bytes 1–7 of the 0x21 frame, and slots 11–17
    /// from bytes 1–7 of the 0x22 frame.
    /// </summary>
    private byte[] tpmsEnabledReplyMessage = new byte[18];
    /// <summary>
    /// Same eighteen-byte layout for the TIPM second read, whose header is 0x61 0x0B. Slot 0, bit
    /// 0x01, is both where _tpmsEnabled comes from on a read and the byte changed on a write.
    /// </summary>
    private byte[] tpmsEnabledModuleStatusReplyMessage = new byte[18];

    /// <summary>
    /// Runs the BCM first read and, only if that succeeds, the BCM second read. The outcome is On
    /// or Off from _tpmsEnabled (taken from bit 0x04 by the first read) when both succeed, and
    /// Error otherwise. A null callback throws on the caller's thread before any task starts; every
    /// other outcome arrives later on a worker thread.
    /// </summary>
    public void ReadTPMSEnabled(Action<Results> callback)
    {
        if (callback == null)
        {
            throw new Exception("ReadTPMSEnabled Callback is null");
        }

        // The task is created unstarted and launched by t.Start below, so the method returns at
        // once without waiting for any reply.
        var t = new Task(() =>
        {
            // Each private step repeats this check when its own task runs, so a connection that
            // drops between the steps also ends in Error.
            if (!BleCentral.Instance.CanSendCommands)
            {
                callback(Results.Error);

                return;
            }

            BleCentral.Instance.StatusMessage = "TPMS Enabled Read";

            // This try covers only the call that starts the first step's task. Failures inside the
            // steps are caught there and arrive here as firstSuccess or secondSuccess being false.
            try
            {
                ReadTPMSEnabledFirstMessageBCM((firstSuccess) =>
                {
                    if (!firstSuccess)
                    {
                        callback(Results.Error);

                        return;
                    }

                    // Started from inside the first step's reply handler, so the second request is
                    // queued only after the first exchange has stored its closing frame and set
                    // _tpmsEnabled.
                    ReadTPMSEnabledSecondMessageBCM((secondSuccess) =>
                    {
                        // Example: byte 5 of the first read's 0x21 frame is 0x35, and 0x35 & 0x04
                        // = 0x04, so _tpmsEnabled is true and the result is On if the second read
                        // succeeds. A failed second read gives Error whatever the bit was.
                        callback(secondSuccess ? (_tpmsEnabled ? Results.On : Results.Off) : Results.Error);
                    });
                });
            }
            catch (Exception e)
            {
                BleCentral.Instance.StatusMessage = "TPMS Enabled Read Exception: " + e.Message;

                callback(Results.Error);
            }
        });

        t.Start();
    }

    /// <summary>
    /// Sets the flag to enabled by sending back the buffers captured by the last reads with one bit
    /// changed: first the BCM screen-setting record, then, only if that write succeeds, the
    /// module-setting record. Reports true only when both writes get their positive reply. A closed
    /// connection, missing reads, a queueing failure, an error or refusal reply, or an exception
    /// reports false.
    /// </summary>
    public void WriteTPMSEnabled(Action<bool> callback, bool enabled)
    {
        if (callback == null)
        {
            throw new Exception("WriteTPMSEnabled Callback is null");
        }

        var t = new Task(() =>
        {
            if (!BleCentral.Instance.CanSendCommands)
            {
                callback(false);

                return;
            }

            BleCentral.Instance.StatusMessage = "TPMS Enabled Write";

            try
            {
                // Both read flags are required because the write frames are rebuilt byte for byte
                // from the captured buffers. Writing before a read would send bytes the module
                // never supplied.
                if (!_gotFirstTPMSReadMessage || !_gotSecondTPMSReadMessage)
                {
                    BleCentral.Instance.StatusMessage = "Error cannot write TPMS Enabled before read TPMS Enabled";

                    callback(false);

                    return;
                }

                MainPageViewModel.Instance.AnalyticsTrackEvent("Write TPMS: " + (_tpmsEnabled ? "On" : "Off"), null);

                // Must be assigned before the write steps start, because each of them reads
                // _tpmsEnabled to decide whether to set or clear its bit. If a write fails, the
                // field keeps the requested value until the next read overwrites it.
                _tpmsEnabled = enabled;

                WriteTPMSEnabledFirstMessageBCM((firstSuccess) =>
                {
                    if (!firstSuccess)
                    {
                        callback(false);

                        return;
                    }

                    // The caller's callback is passed straight to the second step, so that step's
                    // result becomes the overall result.
                    WriteTPMSEnabledSecondMessageBCM(callback);
                });
            }
            catch (Exception e)
            {
                BleCentral.Instance.StatusMessage = "TPMS Enabled Write Exception: " + e.Message;

                callback(false);
            }
        });

        t.Start();
    }

    /// <summary>
    /// Queues a preliminary frame, then a request to ID 0x620, and collects the two-frame reply
    /// from ID 0x504 into tpmsEnabledScreenSettingReplyMessage. On the closing 0x21 frame it takes
    /// _tpmsEnabled from bit 0x04 of reply byte 5 and sets the first-read flag before reporting
    /// true. An error string, a matching 0x628 frame, a queueing failure or an exception reports
    /// false.
    /// </summary>
    private void ReadTPMSEnabledFirstMessageBCM(Action<bool> callback)
    {
        if (callback == null)
        {
            throw new Exception("ReadTPMSEnabledFirstMessageBCM Callback is null");
        }

        var t = new Task(() =>
        {
            if (!BleCentral.Instance.CanSendCommands)
            {
                callback(false);

                return;
            }

            try
            {
                // Sent with no handler and a zero timeout; only whether it could be queued is
                // checked. A failure here stops the step before the request is sent.
                var canMessage1 = new CANMessage { ID = 0x620, Data = [0x02, 0x10, 0x03, 0, 0, 0, 0, 0, 0x01] };

                if (!BleCentral.Instance.SendReceive(null, canMessage1, 0, false))
                {
                    BleCentral.Instance.StatusMessage = "Error queueing read TPMS Enabled diagnostic can message";

                    callback(false);

                    return;
                }

                var canMessage2 = new CANMessage
                    { ID = 0x620, Data = [0x03, 0x22, 0x01, 0x24, 0, 0, 0, 0, 0x01] };

                // The handler receives incoming frames. It returns -1 on every path that invokes
                // callback and 0 on every path that does not, including the path for frames it
                // does not recognise.
                if (!BleCentral.Instance.SendReceive((canMessage) =>
                    {
                        if (!string.IsNullOrEmpty(canMessage.Error))
                        {
                            BleCentral.Instance.StatusMessage =
                                "Error processing read TPMS Enabled can message: " + canMessage.Error;

                            callback(false);

                            return -1;
                        }

                        // Compare matches the frame ID and the listed leading bytes. This first
                        // frame carries only three payload bytes (5–7), so the handler stores them
                        // and returns 0 without calling back.
                        if (canMessage.Compare(0x504, [0x10, 0x0B, 0x62, 0x01, 0x24]))
                        {
                            tpmsEnabledScreenSettingReplyMessage[0] = canMessage.Data[5];
                            tpmsEnabledScreenSettingReplyMessage[1] = canMessage.Data[6];
                            tpmsEnabledScreenSettingReplyMessage[2] = canMessage.Data[7];

                            return 0;
                        }

                        // Any 0x504 frame starting with 0x21 is taken as the continuation. Its
                        // seven payload bytes fill slots 3–9, which completes the ten-byte record.
                        if (canMessage.Compare(0x504, [0x21]))
                        {
                            tpmsEnabledScreenSettingReplyMessage[3] = canMessage.Data[1];
                            tpmsEnabledScreenSettingReplyMessage[4] = canMessage.Data[2];
                            tpmsEnabledScreenSettingReplyMessage[5] = canMessage.Data[3];
                            tpmsEnabledScreenSettingReplyMessage[6] = canMessage.Data[4];
                            tpmsEnabledScreenSettingReplyMessage[7] = canMessage.Data[5];
                            tpmsEnabledScreenSettingReplyMessage[8] = canMessage.Data[6];
                            tpmsEnabledScreenSettingReplyMessage[9] = canMessage.Data[7];

                            // Data[5] is also stored above as slot 7, the byte the write step
                            // later changes. Example: 0x35 & 0x04 = 0x04 gives true; 0x31 & 0x04 =
                            // 0 gives false.
                            if ((canMessage.Data[5] & 0x04) == 0x04)
                            {
                                _tpmsEnabled = true;
                            }
                            else
                            {
                                _tpmsEnabled = false;
                            }

                            // Set only after both frames have been copied. Together with the
                            // second flag, this is what unlocks WriteTPMSEnabled.
                            _gotFirstTPMSReadMessage = true;

                            callback(true);

                            return -1;
                        }

                        // A 0x628 frame that repeats the request bytes after 0x7F is treated as a
                        // refusal of this request and ends the exchange with false.
                        if (canMessage.Compare(0x628, [0x7F, 0x03, 0x22, 0x01, 0x24]))
                        {
                            BleCentral.Instance.StatusMessage = "Error no reply for read TPMS Enabled";

                            callback(false);

                            return -1;
                        }

                        // Frames with other IDs or other leading bytes are skipped without calling
                        // back.
                        return 0;
                    }, canMessage2, 5000, false))
                {
                    // Reached when the request itself could not be queued; this path reports false
                    // on its own.
                    BleCentral.Instance.StatusMessage = "Error queueing read TPMS Enabled can message";

                    callback(false);
                }
            }
            catch (Exception e)
            {
                BleCentral.Instance.StatusMessage = "TPMS Enabled Read Exception: " + e.Message;

                callback(false);
            }
        });

        t.Start();
    }


    /// <summary>
    /// Same exchange as the BCM first read, but with request bytes 0x22 0xF0 0x11, and it fills
    /// tpmsEnabledModuleSettingReplyMessage. Unlike the first read it leaves _tpmsEnabled alone:
    /// its closing 0x21 frame only sets the second-read flag and reports true.
    /// </summary>
    private void ReadTPMSEnabledSecondMessageBCM(Action<bool> callback)
    {
        if (callback == null)
        {
            throw new Exception("ReadTPMSEnabledSecondMessageBCM Callback is null");
        }

        var t = new Task(() =>
        {
            if (!BleCentral.Instance.CanSendCommands)
            {
                callback(false);

                return;
            }

            try
            {
                // Same preliminary frame as the first BCM read, queued again so that this step can
                // also run on its own.
                var canMessage1 = new CANMessage { ID = 0x620, Data = [0x02, 0x10, 0x03, 0, 0, 0, 0, 0, 0x01] };

                if (!BleCentral.Instance.SendReceive(null, canMessage1, 0, false))
                {
                    BleCentral.Instance.StatusMessage = "Error queueing read TPMS Enabled diagnostic can message";

                    callback(false);

                    return;
                }

                var canMessage2 = new CANMessage
                    { ID = 0x620, Data = [0x03, 0x22, 0xF0, 0x11, 0, 0, 0, 0, 0x01] };

                if (!BleCentral.Instance.SendReceive((canMessage) =>
                    {
                        if (!string.IsNullOrEmpty(canMessage.Error))
                        {
                            BleCentral.Instance.StatusMessage =
                                "Error processing read TPMS can message: " + canMessage.Error;

                            callback(false);

                            return -1;
                        }

                        // First reply frame: bytes 5–7 become slots 0–2, and the handler returns 0
                        // without reporting.
                        if (canMessage.Compare(0x504, [0x10, 0x0B, 0x62, 0xF0, 0x11]))
                        {
                            tpmsEnabledModuleSettingReplyMessage[0] = canMessage.Data[5];
                            tpmsEnabledModuleSettingReplyMessage[1] = canMessage.Data[6];
                            tpmsEnabledModuleSettingReplyMessage[2] = canMessage.Data[7];

                            return 0;
                        }

                        // Slot 3 here is Data[1], the byte that WriteTPMSEnabledSecondMessageBCM
                        // later changes using bit 0x04.
                        if (canMessage.Compare(0x504, [0x21]))
                        {
                            tpmsEnabledModuleSettingReplyMessage[3] = canMessage.Data[1];
                            tpmsEnabledModuleSettingReplyMessage[4] = canMessage.Data[2];
                            tpmsEnabledModuleSettingReplyMessage[5] = canMessage.Data[3];
                            tpmsEnabledModuleSettingReplyMessage[6] = canMessage.Data[4];
                            tpmsEnabledModuleSettingReplyMessage[7] = canMessage.Data[5];
                            tpmsEnabledModuleSettingReplyMessage[8] = canMessage.Data[6];
                            tpmsEnabledModuleSettingReplyMessage[9] = canMessage.Data[7];

                            _gotSecondTPMSReadMessage = true;

                            callback(true);

                            return -1;
                        }

                        // A refusal frame echoing this request's bytes after 0x7F ends the
                        // exchange with false.
                        if (canMessage.Compare(0x628, [0x7F, 0x03, 0x22, 0xF0, 0x11]))
                        {
                            BleCentral.Instance.StatusMessage = "Error no reply for read TPMS";

                            callback(false);

                            return -1;
                        }

                        return 0;
                    }, canMessage2, 5000, false))
                {
                    BleCentral.Instance.StatusMessage = "Error queueing read TPMS can message";

                    callback(false);
                }
            }
            catch (Exception e)
            {
                BleCentral.Instance.StatusMessage = "TPMS Enabled Read Exception: " + e.Message;

                callback(false);
            }
        });

        t.Start();
    }


    /// <summary>
    /// Variant for a module that answers in three reply frames. It queues a different preliminary
    /// frame (0x10 0x92) and request (0x21 0x0D) and assembles 4 + 7 + 7 = 18 bytes into
    /// tpmsEnabledReplyMessage. Only the closing 0x22 frame sets the first-read flag and reports
    /// true; this step does not change _tpmsEnabled.
    /// </summary>
    private void ReadTPMSEnabledFirstMessageTIPM(Action<bool> callback)
    {
        if (callback == null)
        {
            throw new Exception("ReadTPMSEnabledFirstMessageTIPM Callback is null");
        }

        var t = new Task(() =>
        {
            if (!BleCentral.Instance.CanSendCommands)
            {
                callback(false);

                return;
            }

            try
            {
                var canMessage1 = new CANMessage { ID = 0x620, Data = [0x02, 0x10, 0x92, 0, 0, 0, 0, 0, 0x01] };

                if (!BleCentral.Instance.SendReceive(null, canMessage1, 0, false))
                {
                    BleCentral.Instance.StatusMessage = "Error queueing read TPMS Enabled diagnostic can message";

                    callback(false);

                    return;
                }

                var canMessage2 = new CANMessage
                    { ID = 0x620, Data = [0x02, 0x21, 0x0D, 0, 0, 0, 0, 0, 0x01] };

                if (!BleCentral.Instance.SendReceive((canMessage) =>
                    {
                        if (!string.IsNullOrEmpty(canMessage.Error))
                        {
                            BleCentral.Instance.StatusMessage =
                                "Error processing read TPMS can message: " + canMessage.Error;

                            callback(false);

                            return -1;
                        }

                        // First frame: the header takes four bytes here, so the payload is
                        // Data[4..7] and fills slots 0–3.
                        if (canMessage.Compare(0x504, [0x10, 0x10, 0x61, 0x0D]))
                        {
                            tpmsEnabledReplyMessage[0] = canMessage.Data[4];
                            tpmsEnabledReplyMessage[1] = canMessage.Data[5];
                            tpmsEnabledReplyMessage[2] = canMessage.Data[6];
                            tpmsEnabledReplyMessage[3] = canMessage.Data[7];

                            return 0;
                        }

                        // Middle frame: fills slots 4–10 and returns 0 because one more frame is
                        // expected.
                        if (canMessage.Compare(0x504, [0x21]))
                        {
                            tpmsEnabledReplyMessage[4] = canMessage.Data[1];
                            tpmsEnabledReplyMessage[5] = canMessage.Data[2];
                            tpmsEnabledReplyMessage[6] = canMessage.Data[3];
                            tpmsEnabledReplyMessage[7] = canMessage.Data[4];
                            tpmsEnabledReplyMessage[8] = canMessage.Data[5];
                            tpmsEnabledReplyMessage[9] = canMessage.Data[6];
                            tpmsEnabledReplyMessage[10] = canMessage.Data[7];

                            return 0;
                        }

                        // Closing frame: fills slots 11–17, then sets the flag and reports
                        // success.
                        if (canMessage.Compare(0x504, [0x22]))
                        {
                            tpmsEnabledReplyMessage[11] = canMessage.Data[1];
                            tpmsEnabledReplyMessage[12] = canMessage.Data[2];
                            tpmsEnabledReplyMessage[13] = canMessage.Data[3];
                            tpmsEnabledReplyMessage[14] = canMessage.Data[4];
                            tpmsEnabledReplyMessage[15] = canMessage.Data[5];
                            tpmsEnabledReplyMessage[16] = canMessage.Data[6];
                            tpmsEnabledReplyMessage[17] = canMessage.Data[7];

                            _gotFirstTPMSReadMessage = true;

                            callback(true);

                            return -1;
                        }

                        // The refusal frame for this request carries 0x7F followed by the request
                        // bytes 0x02 0x21 0x0D.
                        if (canMessage.Compare(0x628, [0x7F, 0x02, 0x21, 0x0D]))
                        {
                            BleCentral.Instance.StatusMessage = "Error no reply for read TPMS Enabled";

                            callback(false);

                            return -1;
                        }

                        return 0;
                    }, canMessage2, 5000, false))
                {
                    BleCentral.Instance.StatusMessage = "Error queueing read TPMS Enabled can message";

                    callback(false);
                }
            }
            catch (Exception e)
            {
                BleCentral.Instance.StatusMessage = "TPMS Enabled Read Exception: " + e.Message;

                callback(false);
            }
        });

        t.Start();
    }

    /// <summary>
    /// Same three-frame pattern with request byte 0x0B, filling
    /// tpmsEnabledModuleStatusReplyMessage. In the TIPM pair this step supplies _tpmsEnabled, from
    /// bit 0x01 of the first frame's Data[4]. Only the closing 0x22 frame sets the second-read flag
    /// and reports true.
    /// </summary>
    private void ReadTPMSEnabledSecondMessageTIPM(Action<bool> callback)
    {
        if (callback == null)
        {
            throw new Exception("ReadTPMSEnabledSecondMessageTIPM Callback is null");
        }

        var t = new Task(() =>
        {
            if (!BleCentral.Instance.CanSendCommands)
            {
                callback(false);

                return;
            }

            try
            {
                var canMessage1 = new CANMessage { ID = 0x620, Data = [0x02, 0x10, 0x92, 0, 0, 0, 0, 0, 0x01] };

                if (!BleCentral.Instance.SendReceive(null, canMessage1, 0, false))
                {
                    BleCentral.Instance.StatusMessage = "Error queueing read TPMS Enabled diagnostic can message";

                    callback(false);

                    return;
                }

                var canMessage2 = new CANMessage
                    { ID = 0x620, Data = [0x02, 0x21, 0x0B, 0, 0, 0, 0, 0, 0x01] };

                if (!BleCentral.Instance.SendReceive((canMessage) =>
                    {
                        if (!string.IsNullOrEmpty(canMessage.Error))
                        {
                            BleCentral.Instance.StatusMessage =
                                "Error processing read TPMS Enabled can message: " + canMessage.Error;

                            callback(false);

                            return -1;
                        }

                        if (canMessage.Compare(0x504, [0x10, 0x10, 0x61, 0x0B]))
                        {
                            tpmsEnabledModuleStatusReplyMessage[0] = canMessage.Data[4];
                            tpmsEnabledModuleStatusReplyMessage[1] = canMessage.Data[5];
                            tpmsEnabledModuleStatusReplyMessage[2] = canMessage.Data[6];
                            tpmsEnabledModuleStatusReplyMessage[3] = canMessage.Data[7];

                            // This byte is slot 0, the one WriteTPMSEnabledSecondMessageTIPM
                            // changes. Example: 0x03 & 0x01 = 1 gives true; 0x02 & 0x01 = 0 gives
                            // false.
                            if ((canMessage.Data[4] & 0x01) == 0x01)
                            {
                                _tpmsEnabled = true;
                            }
                            else
                            {
                                _tpmsEnabled = false;
                            }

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

                            // Set only once all eighteen bytes have been stored.
                            _gotSecondTPMSReadMessage = true;

                            callback(true);

                            return -1;
                        }

                        // Refusal match for this request; like every refusal path it sets a status
                        // message and reports false.
                        if (canMessage.Compare(0x628, [0x7F, 0x02, 0x21, 0x0B]))
                        {
                            BleCentral.Instance.StatusMessage = "Error no reply for read TPMS Enabled";

                            callback(false);

                            return -1;
                        }

                        return 0;
                    }, canMessage2, 5000, false))
                {
                    BleCentral.Instance.StatusMessage = "Error queueing read TPMS Enabledcan message";

                    callback(false);
                }
            }
            catch (Exception e)
            {
                BleCentral.Instance.StatusMessage = "TPMS Enabled Read Exception: " + e.Message;

                callback(false);
            }
        });

        t.Start();
    }


    /// <summary>
    /// Sends the captured ten-byte screen-setting record back in two frames: a frame starting 0x10
    /// 0x0B 0x2E 0x01 0x24 that carries slots 0–2, and a 0x21 frame that carries slots 3–9 with
    /// slot 7 replaced by b. Reports true on a 0x504 reply starting 0x03 0x6E 0x01 0x24, and false
    /// on an error string, a matching 0x628 refusal, a queueing failure or an exception.
    /// </summary>
    private void WriteTPMSEnabledFirstMessageBCM(Action<bool> callback)
    {
        if (callback == null)
        {
            throw new Exception("WriteTPMSEnabledFirstMessageBCM Callback is null");
        }

        var t = new Task(() =>
        {
            if (!BleCentral.Instance.CanSendCommands)
            {
                callback(false);

                return;
            }

            try
            {
                byte b;

                // Only bit 0x04 of slot 7 changes, and every other bit and byte is echoed as read.
                // ~0x04 is an int, so the result is cast back to byte. Example: slot 7 = 0x31
                // becomes 0x35 when enabling, and 0x35 becomes 0x31 when disabling.
                if (_tpmsEnabled)
                {
                    b = (byte)(tpmsEnabledScreenSettingReplyMessage[7] | 0x04);
                }
                else
                {
                    b = (byte)(tpmsEnabledScreenSettingReplyMessage[7] & ~0x04);
                }

                // The preliminary frame is queued before any record bytes; a failure here stops
                // the step before the record is sent.
                var canMessage1 = new CANMessage { ID = 0x620, Data = [0x02, 0x10, 0x03, 0, 0, 0, 0, 0, 0x01] };

                if (!BleCentral.Instance.SendReceive(null, canMessage1, 0, false))
                {
                    BleCentral.Instance.StatusMessage = "Error queueing write TPMS Enabled diagnostic can message";

                    callback(false);

                    return;
                }

                var canMessage2 = new CANMessage
                {
                    ID = 0x620,
                    Data =
                    [
                        0x10, 0x0B, 0x2E, 0x01, 0x24,
                        tpmsEnabledScreenSettingReplyMessage[0], tpmsEnabledScreenSettingReplyMessage[1],
                        tpmsEnabledScreenSettingReplyMessage[2],
                        0x01
                    ]
                };

                // Queued with no handler, like the preliminary frame. A queueing failure here
                // stops the step before the continuation frame that holds the changed byte is
                // sent.
                if (!BleCentral.Instance.SendReceive(null, canMessage2, 0, false))
                {
                    BleCentral.Instance.StatusMessage = "Error queueing write TPMS Enabled can message";

                    callback(false);

                    return;
                }

                var canMessage3 = new CANMessage
                {
                    ID = 0x620,
                    Data =
                    [
                        0x21,
                        tpmsEnabledScreenSettingReplyMessage[3], tpmsEnabledScreenSettingReplyMessage[4],
                        tpmsEnabledScreenSettingReplyMessage[5],
                        tpmsEnabledScreenSettingReplyMessage[6], b, tpmsEnabledScreenSettingReplyMessage[8],
                        tpmsEnabledScreenSettingReplyMessage[9],
                        0x01
                    ]
                };

                // Only the last frame of the record carries a handler and the 5000 timeout
                // argument, so the reply is matched here.
                if (!BleCentral.Instance.SendReceive((canMessage) =>
                    {
                        if (!string.IsNullOrEmpty(canMessage.Error))
                        {
                            BleCentral.Instance.StatusMessage =
                                "Error processing write TPMS Enabled can message: " + canMessage.Error;

                            callback(false);

                            return -1;
                        }

                        // The positive reply echoes the record identifier 0x01 0x24 from the
                        // request, which tells it apart from the second write's 0xF0 0x11.
                        if (canMessage.Compare(0x504, [0x03, 0x6E, 0x01, 0x24]))
                        {
                            callback(true);

                            return -1;
                        }

                        // A refusal frame echoes 0x7F followed by the first frame's leading bytes;
                        // it reports false with a status message.
                        if (canMessage.Compare(0x628, [0x7F, 0x10, 0x0B, 0x2E, 0x01, 0x24]))
                        {
                            BleCentral.Instance.StatusMessage = "Error no reply for write TPMS Enabled";

                            callback(false);

                            return -1;
                        }

                        return 0;
                    }, canMessage3, 5000, false))
                {
                    BleCentral.Instance.StatusMessage = "Error queueing write TPMS Enabled can message";

                    callback(false);
                }
            }
            catch (Exception e)
            {
                BleCentral.Instance.StatusMessage = "TPMS Enabled Write Exception: " + e.Message;

                callback(false);
            }
        });

        t.Start();
    }

    /// <summary>
    /// Same two-frame write for the module-setting record (0x2E 0xF0 0x11). Here the changed byte
    /// is slot 3, the first payload byte of the 0x21 frame. Success is a 0x504 reply starting 0x03
    /// 0x6E 0xF0 0x11.
    /// </summary>
    private void WriteTPMSEnabledSecondMessageBCM(Action<bool> callback)
    {
        if (callback == null)
        {
            throw new Exception("WriteTPMSEnabledSecondMessageBCM Callback is null");
        }

        var t = new Task(() =>
        {
            if (!BleCentral.Instance.CanSendCommands)
            {
                callback(false);

                return;
            }

            try
            {
                byte b;

                // Example: slot 3 = 0x00 becomes 0x04 when enabling, and 0x0C becomes 0x08 when
                // disabling; all other bits are kept.
                if (_tpmsEnabled)
                {
                    b = (byte)(tpmsEnabledModuleSettingReplyMessage[3] | 0x04);
                }
                else
                {
                    b = (byte)(tpmsEnabledModuleSettingReplyMessage[3] & ~0x04);
                }

                var canMessage1 = new CANMessage { ID = 0x620, Data = [0x02, 0x10, 0x03, 0, 0, 0, 0, 0, 0x01] };

                if (!BleCentral.Instance.SendReceive(null, canMessage1, 0, false))
                {
                    BleCentral.Instance.StatusMessage = "Error queueing write TPMS Enabled diagnostic can message";

                    callback(false);

                    return;
                }

                var canMessage2 = new CANMessage
                {
                    ID = 0x620,
                    Data =
                    [
                        0x10, 0x0B, 0x2E, 0xF0, 0x11,
                        tpmsEnabledModuleSettingReplyMessage[0], tpmsEnabledModuleSettingReplyMessage[1],
                        tpmsEnabledModuleSettingReplyMessage[2],
                        0x01
                    ]
                };

                // A queueing failure here ends the step with false before the frame that holds the
                // changed byte is sent.
                if (!BleCentral.Instance.SendReceive(null, canMessage2, 0, false))
                {
                    BleCentral.Instance.StatusMessage = "Error queueing write TPMS Enabled can message";

                    callback(false);

                    return;
                }

                var canMessage3 = new CANMessage
                {
                    ID = 0x620,
                    Data =
                    [
                        0x21,
                        b, tpmsEnabledModuleSettingReplyMessage[4],
                        tpmsEnabledModuleSettingReplyMessage[5],
                        tpmsEnabledModuleSettingReplyMessage[6], tpmsEnabledModuleSettingReplyMessage[7],
                        tpmsEnabledModuleSettingReplyMessage[8],
                        tpmsEnabledModuleSettingReplyMessage[9],
                        0x01
                    ]
                };

                if (!BleCentral.Instance.SendReceive((canMessage) =>
                    {
                        if (!string.IsNullOrEmpty(canMessage.Error))
                        {
                            BleCentral.Instance.StatusMessage =
                                "Error processing write TPMS Enabled can message: " + canMessage.Error;

                            callback(false);

                            return -1;
                        }

                        // Matches only this record's identifier, so a late reply to the first
                        // write does not complete this step.
                        if (canMessage.Compare(0x504, [0x03, 0x6E, 0xF0, 0x11]))
                        {
                            callback(true);

                            return -1;
                        }

                        if (canMessage.Compare(0x628, [0x7F, 0x10, 0x0B, 0x2E, 0xF0, 0x11]))
                        {
                            BleCentral.Instance.StatusMessage = "Error no reply for write TPMS Enabled";

                            callback(false);

                            return -1;
                        }

                        return 0;
                    }, canMessage3, 5000, false))
                {
                    BleCentral.Instance.StatusMessage = "Error queueing write TPMS Enabled can message";

                    callback(false);
                }
            }
            catch (Exception e)
            {
                BleCentral.Instance.StatusMessage = "TPMS Enabled Write Exception: " + e.Message;

                callback(false);
            }
        });

        t.Start();
    }


    /// <summary>
    /// Sends tpmsEnabledReplyMessage back in three frames: a frame starting 0x10 0x10 0x3B 0x0D
    /// that carries slots 0–3, then a 0x21 frame and a 0x22 frame. b is computed from bit 0x04 of
    /// slot 4. Only the 0x22 frame has a handler, and success is a 0x504 reply starting 0x02 0x7B
    /// 0x0D.
    /// </summary>
    private void WriteTPMSEnabledFirstMessageTIPM(Action<bool> callback)
    {
        if (callback == null)
        {
            throw new Exception("WriteTPMSEnabledFirstMessageTIPM Callback is null");
        }

        var t = new Task(() =>
        {
            if (!BleCentral.Instance.CanSendCommands)
            {
                callback(false);

                return;
            }

            try
            {
                byte b;

                // Example: slot 4 = 0x10 gives 0x14 when enabling, and 0x14 gives 0x10 when
                // disabling.
                if (_tpmsEnabled)
                {
                    b = (byte)(tpmsEnabledReplyMessage[4] | 0x04);
                }
                else
                {
                    b = (byte)(tpmsEnabledReplyMessage[4] & ~0x04);
                }

                // Uses the same preliminary frame as the TIPM reads, not the one from the BCM
                // steps.
                var canMessage1 = new CANMessage { ID = 0x620, Data = [0x02, 0x10, 0x92, 0, 0, 0, 0, 0, 0x01] };

                if (!BleCentral.Instance.SendReceive(null, canMessage1, 0, false))
                {
                    BleCentral.Instance.StatusMessage = "Error queueing write TPMS Enabled diagnostic can message";

                    callback(false);

                    return;
                }

                var canMessage2 = new CANMessage
                {
                    ID = 0x620,
                    Data =
                    [
                        0x10, 0x10, 0x3B, 0x0D,
                        tpmsEnabledReplyMessage[0], tpmsEnabledReplyMessage[1],
                        tpmsEnabledReplyMessage[2], tpmsEnabledReplyMessage[3],
                        0x01
                    ]
                };

                if (!BleCentral.Instance.SendReceive(null, canMessage2, 0, false))
                {
                    BleCentral.Instance.StatusMessage = "Error queueing write TPMS Enabled can message";

                    callback(false);

                    return;
                }

                var canMessage3 = new CANMessage
                {
                    ID = 0x620,
                    Data =
                    [
                        0x21, b, b, b, b,
                        tpmsEnabledReplyMessage[8], tpmsEnabledReplyMessage[9], tpmsEnabledReplyMessage[10],
                        0x01
                    ]
                };

                // Intermediate frames are queued without a handler. A queueing failure partway
                // through stops the sequence and reports false.
                if (!BleCentral.Instance.SendReceive(null, canMessage3, 0, false))
                {
                    BleCentral.Instance.StatusMessage = "Error queueing write TPMS Enabled can message";

                    callback(false);

                    return;
                }

                var canMessage4 = new CANMessage
                {
                    ID = 0x620,
                    Data =
                    [
                        0x22, tpmsEnabledReplyMessage[11],
                        tpmsEnabledReplyMessage[12], tpmsEnabledReplyMessage[13],
                        tpmsEnabledReplyMessage[14], tpmsEnabledReplyMessage[15], tpmsEnabledReplyMessage[16],
                        tpmsEnabledReplyMessage[17],
                        0x01
                    ]
                };

                if (!BleCentral.Instance.SendReceive((canMessage) =>
                    {
                        if (!string.IsNullOrEmpty(canMessage.Error))
                        {
                            BleCentral.Instance.StatusMessage =
                                "Error processing write TPMS Enabled can message: " + canMessage.Error;

                            callback(false);

                            return -1;
                        }

                        // The positive reply is matched by its leading bytes alone; any trailing
                        // bytes are not checked.
                        if (canMessage.Compare(0x504, [0x02, 0x7B, 0x0D]))
                        {
                            callback(true);

                            return -1;
                        }

                        if (canMessage.Compare(0x628, [0x7F, 0x10, 0x10, 0x3B, 0x0D]))
                        {
                            BleCentral.Instance.StatusMessage = "Error no reply for write TPMS Enabled";

                            callback(false);

                            return -1;
                        }

                        return 0;
                    }, canMessage4, 5000, false))
                {
                    BleCentral.Instance.StatusMessage = "Error queueing write TPMS Enabled can message";

                    callback(false);
                }
            }
            catch (Exception e)
            {
                BleCentral.Instance.StatusMessage = "TPMS Enabled Write Exception: " + e.Message;

                callback(false);
            }
        });

        t.Start();
    }

    /// <summary>
    /// Sends tpmsEnabledModuleStatusReplyMessage back in three frames with slot 0 replaced by b. b
    /// carries bit 0x01, the same bit ReadTPMSEnabledSecondMessageTIPM uses for _tpmsEnabled.
    /// Success is a 0x504 reply starting 0x02 0x7B 0x0B; a 0x628 frame starting 0x7F 0x10 0x10 0x3B
    /// 0x0B reports false.
    /// </summary>
    private void WriteTPMSEnabledSecondMessageTIPM(Action<bool> callback)
    {
        if (callback == null)
        {
            throw new Exception("WriteTPMSEnabledSecondMessageTIPM Callback is null");
        }

        var t = new Task(() =>
        {
            if (!BleCentral.Instance.CanSendCommands)
            {
                callback(false);

                return;
            }

            try
            {
                byte b;

                // Example: slot 0 = 0x02 becomes 0x03 when enabling, and 0x03 becomes 0x02 when
                // disabling.
                if (_tpmsEnabled)
                {
                    b = (byte)(tpmsEnabledModuleStatusReplyMessage[0] | 0x01);
                }
                else
                {
                    b = (byte)(tpmsEnabledModuleStatusReplyMessage[0] & ~0x01);
                }

                var canMessage1 = new CANMessage { ID = 0x620, Data = [0x02, 0x10, 0x92, 0, 0, 0, 0, 0, 0x01] };

                if (!BleCentral.Instance.SendReceive(null, canMessage1, 0, false))
                {
                    BleCentral.Instance.StatusMessage = "Error queueing write TPMS Enabled diagnostic can message";

                    callback(false);

                    return;
                }

                // b goes in the first frame, right after the four header bytes, because slot 0 is
                // the first payload byte after the header in the read layout.
                var canMessage2 = new CANMessage
                {
                    ID = 0x620,
                    Data =
                    [
                        0x10, 0x10, 0x3B, 0x0B, b,
                        tpmsEnabledModuleStatusReplyMessage[1], tpmsEnabledModuleStatusReplyMessage[2],
                        tpmsEnabledModuleStatusReplyMessage[3],
                        0x01
                    ]
                };

                if (!BleCentral.Instance.SendReceive(null, canMessage2, 0, false))
                {
                    BleCentral.Instance.StatusMessage = "Error queueing write TPMS Enabled can message";

                    callback(false);

                    return;
                }

                var canMessage3 = new CANMessage
                {
                    ID = 0x620,
                    Data =
                    [
                        0x21, tpmsEnabledModuleStatusReplyMessage[4],
                        tpmsEnabledModuleStatusReplyMessage[5], tpmsEnabledModuleStatusReplyMessage[6],
                        tpmsEnabledModuleStatusReplyMessage[7], tpmsEnabledModuleStatusReplyMessage[8],
                        tpmsEnabledModuleStatusReplyMessage[9], tpmsEnabledModuleStatusReplyMessage[10],
                        0x01
                    ]
                };

                // The 0x21 frame is echoed unchanged; a queueing failure still ends the step with
                // false.
                if (!BleCentral.Instance.SendReceive(null, canMessage3, 0, false))
                {
                    BleCentral.Instance.StatusMessage = "Error queueing write TPMS Enabled can message";

                    callback(false);

                    return;
                }

                var canMessage4 = new CANMessage
                {
                    ID = 0x620,
                    Data =
                    [
                        0x22, tpmsEnabledModuleStatusReplyMessage[11],
                        tpmsEnabledModuleStatusReplyMessage[12], tpmsEnabledModuleStatusReplyMessage[13],
                        tpmsEnabledModuleStatusReplyMessage[14], tpmsEnabledModuleStatusReplyMessage[15],
                        tpmsEnabledModuleStatusReplyMessage[16], tpmsEnabledModuleStatusReplyMessage[17],
                        0x01
                    ]
                };

                // The handler sits on the closing 0x22 frame, so success or refusal is decided
                // only after all three frames have been queued.
                if (!BleCentral.Instance.SendReceive((canMessage) =>
                    {
                        if (!string.IsNullOrEmpty(canMessage.Error))
                        {
                            BleCentral.Instance.StatusMessage =
                                "Error processing write TPMS Enabled can message: " + canMessage.Error;

                            callback(false);

                            return -1;
                        }

                        if (canMessage.Compare(0x504, [0x02, 0x7B, 0x0B]))
                        {
                            callback(true);

                            return -1;
                        }

                        if (canMessage.Compare(0x628, [0x7F, 0x10, 0x10, 0x3B, 0x0B]))
                        {
                            BleCentral.Instance.StatusMessage = "Error no reply for write TPMS Enabled";

                            callback(false);

                            return -1;
                        }

                        return 0;
                    }, canMessage4, 5000, false))
                {
                    BleCentral.Instance.StatusMessage = "Error queueing write TPMS Enabled can message";

                    callback(false);
                }
            }
            catch (Exception e)
            {
                BleCentral.Instance.StatusMessage = "TPMS Enabled Write Exception: " + e.Message;

                callback(false);
            }
        });

        t.Start();
    }
}
