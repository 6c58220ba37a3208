/*
 * Runs a device firmware update over Bluetooth LE from a ZIP package whose manifest names an init
 * (.dat) file and an image (.bin) file. A first Start call with ZIP bytes loads both files and
 * asks the device to enter its bootloader. A later Start call with no ZIP bytes sends the init
 * packet and then the image, one device-sized object at a time. Every device write goes through
 * the host's WriteBytesAction, and each control-point reply comes back through DFUControlCallback
 * to the single _responseCallback that the most recent request installed. Requests are chained by
 * continuations, so only one control request is outstanding at a time. Each object is CRC-checked
 * against the device's value, with up to MAX_ATTEMPTS tries.
 */
#pragma warning disable 1591

using System;
using System.IO.Compression;
using System.IO;
using System.Threading.Tasks;

namespace DrasaRio
{
    /// <summary>
    /// One instance holds the loaded images, the stored callbacks and the pending response handler,
    /// so it drives one update at a time.
    /// </summary>
    public class DFUScript
    {
        /// <summary>
        /// The literal codes that Start and DFUButtonlessCallback pass to the error callback (-1,
        /// -2 and -3) have the same values as these constants.
        /// </summary>
        public const int STATUS_OK = 0;
        public const int STATUS_ERROR = -1;
        public const int STATUS_NOT_READY = -2;
        public const int STATUS_ENTER_BOOTLOADER_FAILED = -3;

        /// <summary>
        /// Any status text is dropped while this is null. StatusMessage is write-only and only
        /// forwards each message here.
        /// </summary>
        public Action<string> StatusMessageAction = null;
        public string StatusMessage
        {
            set
            {
                if (StatusMessageAction != null)
                    StatusMessageAction(value);
            }
        }

        /// <summary>
        /// Receives service UUID, characteristic UUID, payload, a flag and a completion taking a
        /// string. The flag is true for control-point writes (WriteOpCode) and false for packet
        /// data (WriteData).
        /// </summary>
        public Action<string, string, byte[], bool, Action<String>> WriteBytesAction = null;

        /// <summary>
        /// These UUID strings are passed unchanged to WriteBytesAction. Control and packet writes
        /// use the control and packet characteristics, and only the enter-bootloader request uses
        /// the buttonless one.
        /// </summary>
        public String DFUService = "0000FE59-0000-1000-8000-00805F9B34FB";
        public String DFUControlCharacteristic = "8EC90001-F315-4F60-9FB8-838830DAEA50";
        public String DFUPacketCharacteristic = "8EC90002-F315-4F60-9FB8-838830DAEA50";
        public String DFUButtonlessCharacteristic = "8EC90003-F315-4F60-9FB8-838830DAEA50";
        /// <summary>
        /// Called with a delay and a continuation. The code uses 0.01 before each attempt and 0.5
        /// after creating a data object, and relies on the host to run the continuation later.
        /// </summary>
        public Action<float, Action> WaitFor = null;
        public Action<string> HandleErrorAction = null;
        /// <summary>
        /// Write-only. Setting it reports a problem but does not stop the flow: most response
        /// handlers still go on to their callback after setting it.
        /// </summary>
        private String HandleError
        {
            set
            {
                if (HandleErrorAction != null)
                    HandleErrorAction(value);
            }
        }

        public static int DEFAULT_MBR_SIZE = 4096;

        /** Maximum number of retries to send init packet or data object if CRC doesn't match. */
        private static int MAX_ATTEMPTS = 6;
        public static int DEFAULT_PRN_VALUE = 12;
        /// <summary>
        /// Must hold the negotiated MTU before any data is written, because WriteData cuts payloads
        /// to MTU - 3 bytes (23 gives 20-byte chunks).
        /// </summary>
        public int MTU;

        /// <summary>
        /// An instance field built from a static key, so the key already holds its value when this
        /// array is created.
        /// </summary>
        private byte[] OP_CODE_ENTER_BOOTLOADER = { OP_CODE_ENTER_BOOTLOADER_KEY };
        /// <summary>
        /// The second byte, 11, is the count of name bytes that follow it.
        /// </summary>
        private byte[] OP_CODE_ENTER_DFU_DEVICE_NAME = { OP_CODE_ENTER_DFU_DEVICE_NAME_KEY, 11, (byte)'H', (byte)'l', (byte)'l', (byte)'y', (byte)'D', (byte)'F', (byte)'U', (byte)'T', (byte)'a', (byte)'r', (byte)'g' };

        /// <summary>
        /// Value expected in byte 2 of a control response when a request succeeded.
        /// </summary>
        private static byte DFU_STATUS_SUCCESS = 0x01;

        /** Selecting Command Object (0x01) or Data Object (0x02). */
        private static byte OBJECT_COMMAND = 0x01;
        private static byte OBJECT_DATA = 0x02;

        /** Control Point codes. See specification for details. */
        private static byte OP_CODE_ENTER_BOOTLOADER_KEY = 0x01;
        private static byte OP_CODE_ENTER_DFU_DEVICE_NAME_KEY = 0x02;
        /// <summary>
        /// DFUButtonlessCallback matches its literal 0x20 against replies on the buttonless
        /// characteristic, which is this value.
        /// </summary>
        private static byte OP_CODE_INIT_RESPONSE_CODE_KEY = 0x20;
        private static byte OP_CODE_CREATE_KEY = 0x01;
        private static byte OP_CODE_PACKET_RECEIPT_NOTIF_REQ_KEY = 0x02;
        private static byte OP_CODE_CALCULATE_CHECKSUM_KEY = 0x03;
        private static byte OP_CODE_EXECUTE_KEY = 0x04;
        private static byte OP_CODE_SELECT_OBJECT_KEY = 0x06;
        /// <summary>
        /// First byte of every control-point response; byte 1 echoes the request op code and byte 2
        /// holds the status.
        /// </summary>
        private static byte OP_CODE_SELECT_RESPONSE_CODE_KEY = 0x60;

        /// <summary>
        /// Static initializers run in textual order, so the keys above must stay declared before
        /// these arrays. Bytes 2 to 5 are a size placeholder that SetObjectSize overwrites in place
        /// before each create, so the arrays are shared by every instance.
        /// </summary>
        private static byte[] OP_CODE_CREATE_COMMAND = { OP_CODE_CREATE_KEY, OBJECT_COMMAND, 0x00, 00, 00, 00 };
        private static byte[] OP_CODE_CREATE_DATA = { OP_CODE_CREATE_KEY, OBJECT_DATA, 0x00, 00, 00, 00 };
        /// <summary>
        /// Bytes 1 and 2 hold the packet count, written in place by SetNumberOfPackets.
        /// </summary>
        private static byte[] OP_CODE_PACKET_RECEIPT_NOTIF_REQ = { OP_CODE_PACKET_RECEIPT_NOTIF_REQ_KEY, 0x00, 0x00 };
        private static byte[] OP_CODE_CALCULATE_CHECKSUM = { OP_CODE_CALCULATE_CHECKSUM_KEY };
        private static byte[] OP_CODE_EXECUTE = { OP_CODE_EXECUTE_KEY };
        /// <summary>
        /// Byte 1 is overwritten with the object type by SelectObject before each select.
        /// </summary>
        private static byte[] OP_CODE_SELECT_OBJECT = { OP_CODE_SELECT_OBJECT_KEY, 0x00 };

        /// <summary>
        /// Set only by WriteExecute's response handler, which clears it first. Start reads this
        /// field, not the callback's parameter, to detect a firmware version failure.
        /// </summary>
        private byte extendedErrorCode = 0;

        /// <summary>
        /// Reset alongside the image streams whenever an object is restarted.
        /// </summary>
        private CRC32 crc32 = new CRC32();

        /// <summary>
        /// Filled by the first Start call and kept for the later call that sends them. Start
        /// reports -2 when they were never loaded.
        /// </summary>
        private DataObject datFileBytes = null;
        private DataObject binFileBytes = null;

        /// <summary>
        /// Set true only after both images load and the bootloader request is written. Every
        /// completion path of the send flow sets it false.
        /// </summary>
        public bool UpdateInProgress = false;

        /// <summary>
        /// Stored on each Start call, so the sending call's callbacks replace those given with the
        /// ZIP.
        /// </summary>
        private Action<int> ProgressCallback;
        private Action<int> ErrorCallback;
        private Action<int> CommandCallback;

        /// <summary>
        /// The handler for the next control-point notification. Each request method assigns it
        /// before writing, and it is not cleared after use, so a later notification still reaches
        /// the last handler.
        /// </summary>
        private Action<byte[]> _responseCallback;

        /// <summary>
        /// Only the host hooks are taken here. MTU must be set separately before data is sent.
        /// </summary>
        public DFUScript(Action<string> statusMessageAction, Action<string, string, byte[], bool, Action<string>> writeBytesAction, Action<float, Action> waitFor, Action<string> handleErrorAction)
        {
            this.StatusMessageAction = statusMessageAction;
            this.WriteBytesAction = writeBytesAction;
            this.WaitFor = waitFor;
            this.HandleErrorAction = handleErrorAction;
        }

        /// <summary>
        /// Two-phase entry point. With zipBytes it loads the package, requests the bootloader and
        /// returns. With zipBytes null it sends the previously loaded images. With everything null
        /// it only requests the bootloader.
        /// </summary>
        public void Start(
            byte[] zipBytes,
            String tempFilename,
            Action<int> progressCallback,
            Action<int> errorCallback,
            Action<int> commandCallback,
            Action finishedCallback
            )
        {
            // Assigned before any branch, so the test call with all nulls also clears them.
            ProgressCallback = progressCallback;
            ErrorCallback = errorCallback;
            CommandCallback = commandCallback;

            // Load DFU image files.
            if (zipBytes != null)
            {
                // To avoid writting the code twice the ZIP file is written to a temporary location
                // where the ZipFile class expect it.
                File.WriteAllBytes(tempFilename, zipBytes);

                // ZipFile.Open needs a path, hence the temporary file written just above, which
                // overwrites any existing file of that name.
                using (ZipArchive archive = ZipFile.Open(tempFilename, ZipArchiveMode.Update))
                {
                    // GetEntry returns null when the archive has no manifest, and calling Open on
                    // that null throws.
                    using (StreamReader sr = new StreamReader(archive.GetEntry(MANIFEST_FILE).Open()))
                    {
                        String jsonString = sr.ReadToEnd();
                        String datFilename;
                        String binFilename;
                        // Both names come from the manifest's application section. If parsing
                        // yields an empty name, nothing is loaded and no request is sent.
                        if (ParseManifest(jsonString, out datFilename, out binFilename))
                        {
                            ZipArchiveEntry datEntry = archive.GetEntry(datFilename);
                            // The whole entry is read into memory; DataObject then serves
                            // positions, marks and checksums over that buffer.
                            datFileBytes = new DataObject(ReadToEnd(datEntry.Open()));
                            if (datFileBytes != null && datFileBytes.Size > 0)
                            {
                                datFileBytes.StatusMessageAction = StatusMessageAction;
                                ZipArchiveEntry binEntry = archive.GetEntry(binFilename);
                                binFileBytes = new DataObject(ReadToEnd(binEntry.Open()));
                                if (binFileBytes != null && binFileBytes.Size > 0)
                                {
                                    binFileBytes.StatusMessageAction = StatusMessageAction;
                                    // Set before the write so the host sees the update as running
                                    // while the device restarts into its bootloader.
                                    UpdateInProgress = true;
                                    // Written on the buttonless characteristic. The device's reply
                                    // arrives through DFUButtonlessCallback, which reports -3 if
                                    // the request was refused.
                                    WriteOpCode(DFUButtonlessCharacteristic, OP_CODE_ENTER_BOOTLOADER, () =>
                                    {
                                        StatusMessage = "Enter bootloader requested";
                                    });
                                }
                            }
                        }
                        // Returns in every case once a ZIP was given. Sending starts only when the
                        // host calls Start again with zipBytes null, usually after reconnecting to
                        // the bootloader.
                        return;
                    };
                };
            }
            //
            // For testing only
            //
            else if(tempFilename == null && progressCallback == null && errorCallback == null && commandCallback == null && finishedCallback == null)
            {
                // Reached only when every argument is null. It sends the bootloader request
                // without touching the loaded images.
                WriteOpCode(DFUButtonlessCharacteristic, OP_CODE_ENTER_BOOTLOADER, () =>
                {
                    StatusMessage = "Enter bootloader requested (test)";
                });
                return;
            }

            // A send call before any successful load ends here with -2 and never calls
            // finishedCallback.
            if (datFileBytes == null || binFileBytes == null)
            {
                errorCallback(-2);
                return;
            }

            StatusMessage = "Starting update...";

            // Catches only exceptions thrown while the first select request is issued. Later steps
            // run from notification callbacks outside this block.
            try
            {
                SendInitPacket((success, error_code, extended_error_code) =>
                {
                    // Checked first, so a version rejection reports its own code instead of the
                    // generic -1.
                    if (extendedErrorCode == SecureDfuError.EXT_ERROR_FW_VERSION_FAILURE)
                    {
                        errorCallback?.Invoke(SecureDfuError.EXT_ERROR_FW_VERSION_FAILURE);
                        UpdateInProgress = false;
                        StatusMessage = "EXT_ERROR_FW_VERSION_FAILURE";
                        finishedCallback?.Invoke();
                    }
                    else if (!success)
                    {
                        // Any other failed init packet, including running out of CRC retries, ends
                        // the update with -1.
                        errorCallback?.Invoke(-1);
                        UpdateInProgress = false;
                        StatusMessage = "Init Packet failed";
                        finishedCallback?.Invoke();
                    }
                    else
                    {
                        StatusMessage = "Init Packet Sent";

                        // The image is sent only after the init packet was executed, or was found
                        // already complete on the device.
                        SendFirmware(b =>
                        {
                            if (!b)
                            {
                                errorCallback?.Invoke(-1);
                                UpdateInProgress = false;
                            }
                            else
                            {
                                // Success also goes through finishedCallback below, just as
                                // failure does.
                                UpdateInProgress = false;
                                StatusMessage = "Firmware Sent";
                            }
                            finishedCallback?.Invoke();
                        });
                    }
                });
            }
            catch (Exception e)
            {
                UpdateInProgress = false;
                StatusMessage = e.Message;
                finishedCallback?.Invoke();
                return;
            }
        }

        /** This method sends firmware image 'init' file. */
        protected void SendInitPacket(Action<bool, byte, byte>? callback)
        {
            // Selecting the command object returns its maximum size and how much of it the device
            // already holds (offset and CRC), which decides between skipping, resuming and
            // restarting the init packet.
            SelectObject(OBJECT_COMMAND, info =>
            {
                StatusMessage = string.Format("Select object response: Max Size:{0:X}, Offset:{1:X}, CRC32:{2:X}", info.maxSize, info.offset, info.CRC32);

                bool complete = false;
                bool resumeSendingInitPacket = false;
                // Resuming is considered only when the device holds between 1 byte and the whole
                // init packet; an offset of 0 or beyond the file goes straight to a fresh send.
                if (info.offset > 0 && info.offset <= datFileBytes.Size)
                {
                    try
                    {
                        // Read a number of bytes from the stream and compare CRCs
                        int crc = (int)datFileBytes.Checksum(0, info.offset);
                        // if CRC matches we may resume sending Init packet
                        if (info.CRC32 == crc)
                        {
                            // if CRC is 0 and offset == bin_size then the whole file was sent and we have to continue with sending firmware
                            if (info.offset == datFileBytes.Size)
                            {
                                complete = true;
                                StatusMessage = "Received CRC match Init packet";
                            }
                            else
                            {
                                // else we are resuming Init Packet sending
                                datFileBytes.Position = info.offset;
                                resumeSendingInitPacket = true;
                                StatusMessage = "Resuming sending Init packet...";
                            }
                        }
                        // if CRC was invalid - reset Init Packet stream
                        else
                        {
                            // On a CRC mismatch the device's partial object is ignored and the
                            // whole init packet is sent again from position 0.
                            datFileBytes.Reset();
                            crc32.Reset();
                            info.offset = 0;
                        }
                    }
                    catch (IOException e)
                    {
                        StatusMessage = "Error while reading " + info.offset + " bytes from the init packet stream" + e.Message;
                        try
                        {
                            datFileBytes.Reset();
                            crc32.Reset();
                            info.offset = 0;
                        }
                        catch (IOException e2)
                        {
                            StatusMessage = "Error while resetting the init packet stream" + e2.Message;
                            return;
                        }
                    }
                }
                // An init packet the device already holds in full is not re-executed; the callback
                // reports success at once.
                if (complete == true)
                {
                    callback?.Invoke(true, 0, 0);
                }
                else
                {
                    // Count 0 disables packet receipt notifications, so WriteData advances on its
                    // own write completions.
                    SetPacketReceiptNotifications(0, () =>
                    {
                        StatusMessage = "Packet Receipt Notif disabled (Op Code = 2, Value = 0)";

                        // Captured by retryAction, so it counts tries across every resend of the
                        // init packet.
                        int attempt = 1;

                        Action? retryAction = null;
                        // Declared null first so the lambda can refer to itself when scheduling
                        // the next try.
                        retryAction = () =>
                        {
                            // When resuming, the command object is already on the device: no
                            // create request is sent, and the rest of the init packet is written
                            // to it.
                            Action sendInitPacket = () =>
                            {
                                StatusMessage = "Command object created";
                                try
                                {
                                    StatusMessage = "Sending " + datFileBytes.Size + " bytes of init packet...";
                                    // A resumed object keeps the mark at its start, so the checksum
                                    // covers the bytes the device already holds as well.
                                    if (!resumeSendingInitPacket)
                                    {
                                        // A fresh send marks the start of the packet, so
                                        // ChecksumFromMark later covers exactly the bytes this
                                        // object received.
                                        datFileBytes.Mark();
                                    }

                                    // Sends datFileBytes.Size bytes from the current position in
                                    // MTU-sized chunks. The checksum is requested only after the
                                    // last chunk's write completes.
                                    WriteData(DFUPacketCharacteristic, datFileBytes, info, () =>
                                    {
                                        // The local CRC compared below against the device's
                                        // Calculate Checksum answer.
                                        int crc = (int)datFileBytes.ChecksumFromMark(datFileBytes.Bytes.Length);
                                        StatusMessage = string.Format("Command object sent (CRC = {0:X})", crc);

                                        StatusMessage = "Sending Calculate Checksum command (Op Code = 3)";
                                        ReadChecksum(checksum =>
                                        {
                                            StatusMessage = string.Format("Checksum received (Offset = {0}, CRC = {1:X})", checksum.offset, checksum.CRC32);

                                            // The device's CRC covers everything it holds for the
                                            // object, so a match means the object can be executed.
                                            if (crc == checksum.CRC32)
                                            {
                                                StatusMessage = "Executing init packet (Op Code = 4)";
                                                // WriteExecute's success, status and extended code
                                                // are passed straight back to Start's handler.
                                                WriteExecute((success, error_code, extended_error_code) =>
                                                {
                                                    if (callback != null) callback(success, error_code, extended_error_code);
                                                });
                                            }
                                            else
                                            {
                                                // Attempt starts at 1 and is post-incremented. Tries
                                                // 1 to 5 fail and retry, printing 2/6 to 6/6, and
                                                // when try 6 fails 6 < 6 is false, so MAX_ATTEMPTS =
                                                // 6 allows six tries in all.
                                                if (attempt++ < MAX_ATTEMPTS)
                                                {
                                                    StatusMessage = "CRC does not match! Retrying...(" + attempt + "/" + MAX_ATTEMPTS + ")";
                                                    try
                                                    {
                                                        // Clearing the resume flag makes the retry create a
                                                        // new command object rather than append to the
                                                        // rejected one.
                                                        resumeSendingInitPacket = false;
                                                        info.offset = 0;
                                                        info.CRC32 = 0;
                                                        datFileBytes.Reset();
                                                        crc32.Reset();

                                                        // The retry is deferred through WaitFor rather than
                                                        // called inline from inside the response handler.
                                                        WaitFor(0.01f, () =>
                                                        {
                                                            retryAction.Invoke();
                                                        });
                                                    }
                                                    catch (IOException e)
                                                    {
                                                        StatusMessage = "Error while resetting the init packet stream" + e.Message;
                                                    }
                                                }
                                                else
                                                {
                                                    StatusMessage = "CRC does not match! Max retries exceeded.";
                                                    if (callback != null) callback(false, 0, 0);
                                                }
                                            }
                                        });
                                    }, datFileBytes.Size, false);
                                }
                                catch (Exception e)
                                {
                                    StatusMessage = "Disconnected while sending init packet";
                                    HandleError = e.Message;
                                }
                            };
                            // Both branches run sendInitPacket. The fresh path runs it from the
                            // create request's response handler.
                            if (!resumeSendingInitPacket)
                            {
                                StatusMessage = "Creating Init packet object (Op Code = 1, Type = 1, Size = " + datFileBytes.Size + ")";
                                WriteCreateRequest(OBJECT_COMMAND, datFileBytes.Size, sendInitPacket);
                            }
                            else
                            {
                                sendInitPacket();
                            }
                        };
                        // The first try also goes through WaitFor, after the packet receipt
                        // setting is acknowledged.
                        WaitFor(0.01f, () =>
                        {
                            retryAction.Invoke();
                        });
                    });
                }
            });
        }

        /** This method sends firmware image. */
        private void SendFirmware(Action<bool> callback)
        {
            // 0 disables packet receipt notifications for the image as well, matching WriteData's
            // false flag below.
            int numberOfPacketsBeforeNotification = 0;
            SetPacketReceiptNotifications(numberOfPacketsBeforeNotification, () =>
            {
                StatusMessage = "Packet Receipt Notif Req (Op Code = 2) sent (Value = " + numberOfPacketsBeforeNotification + ")";

                StatusMessage = "Setting object to Data (Op Code = 6, Type = 2)";

                SelectObject(OBJECT_DATA, info =>
                {
                    StatusMessage = string.Format("Data object info received (Max size = {0}, Offset = {1}, CRC = {2:X})", info.maxSize, info.offset, info.CRC32);

                    ProgressCallback(0);

                    int totalBytes = binFileBytes.Size;
                    // Ceiling division: a 10000-byte image with maxSize 4096 gives (10000 + 4095)
                    // / 4096 = 3 objects.
                    int numberOfObjects = (binFileBytes.Size + info.maxSize - 1) / info.maxSize;

                    // When the device reports an offset at or past the image size, no object is
                    // sent and the callback is not invoked.
                    if (info.offset < binFileBytes.Size)
                    {
                        int attempt = 1;

                        Action? retryAction = null;
                        retryAction = () =>
                        {
                            // Each object holds at most maxSize bytes, bounded by
                            // binFileBytes.Size; 10000 bytes with maxSize 4096 gives 4096.
                            int bytesToWrite = Math.Min(info.maxSize, binFileBytes.Size);
                            WriteCreateRequest(OBJECT_DATA, bytesToWrite, () =>
                            {
                                // Waits 0.5 after the create response before the data write
                                // starts.
                                WaitFor(0.5f, () =>
                                {
                                    StatusMessage = "Data object created";
                                    try
                                    {
                                        StatusMessage = "Sending " + bytesToWrite + " bytes of firmware packet...";
                                        // Marks the start of this object so a restart or checksum
                                        // refers to it.
                                        binFileBytes.Mark();

                                        WriteData(DFUPacketCharacteristic, binFileBytes, info, () =>
                                        {
                                            // Local CRC of the image up to the current position,
                                            // compared with the device's running checksum.
                                            int crc = (int)binFileBytes.ChecksumToPosition();
                                            StatusMessage = string.Format("Data object sent (CRC = {0:X}).", crc);

                                            StatusMessage = "Sending Calculate Checksum command (Op Code = 3)";
                                            ReadChecksum(checksum =>
                                            {
                                                StatusMessage = string.Format("Checksum received (Offset = {0}, CRC = {1:X})", checksum.offset, checksum.CRC32);

                                                // A match executes the object; a mismatch goes to
                                                // the retry branch below.
                                                if (crc == checksum.CRC32)
                                                {
                                                    StatusMessage = "Executing firmware packet (Op Code = 4)";
                                                    WriteExecute((success, error_code, extended_error_code) =>
                                                    {
                                                        StatusMessage = string.Format("Bytes remaining in firmware: ****** {0} ******", binFileBytes.Size);

                                                        if (ProgressCallback != null)
                                                        {
                                                            // Progress is (total - binFileBytes.Size) / total as
                                                            // a percentage: total 10000 with Size 2500 reports
                                                            // (int)(0.75 * 100) = 75.
                                                            float pc = totalBytes;
                                                            pc = (float)(totalBytes - binFileBytes.Size) / totalBytes;
                                                            ProgressCallback((int)(pc * 100.0f));
                                                        }
                                                        // The loop repeats through retryAction while Size is
                                                        // above 0. Only the final object's execute result
                                                        // reaches the callback.
                                                        if (binFileBytes.Size > 0)
                                                        {
                                                            WaitFor(0.01f, () =>
                                                            {
                                                                retryAction.Invoke();
                                                            });
                                                        }
                                                        else
                                                        {
                                                            callback(success);
                                                        }
                                                    });
                                                }
                                                else
                                                {
                                                    bool handlePartialMatch = true;
                                                    // Only when the device holds fewer bytes than this
                                                    // object, the CRC of the tail it is missing is
                                                    // computed and logged.
                                                    if (checksum.offset >= 0 && checksum.offset < bytesToWrite)
                                                    {
                                                        StatusMessage = "Bytes lost...";
                                                        // With maxSize 4096 and device offset 1000, this
                                                        // covers the 3096 bytes before the current position.
                                                        int index = binFileBytes.Position - (info.maxSize - checksum.offset);
                                                        ulong partialChecksum = binFileBytes.Checksum(index, info.maxSize - checksum.offset);
                                                        StatusMessage = string.Format("Partial Checksum: {0:X}, Response: {1:X}",
                                                            partialChecksum, checksum.CRC32);
                                                    }
                                                    // handlePartialMatch stays true, so this uses the
                                                    // same six-try count as the init packet, shared
                                                    // across all objects.
                                                    if (handlePartialMatch && attempt++ < MAX_ATTEMPTS)
                                                    {
                                                        StatusMessage = "CRC does not match! Retrying...(" + attempt + "/" + MAX_ATTEMPTS + ")";
                                                        try
                                                        {
                                                            // The retry recreates the object from the reset
                                                            // image stream.
                                                            info.offset = 0;
                                                            info.CRC32 = 0;
                                                            binFileBytes.Reset();
                                                            crc32.Reset();

                                                            WaitFor(0.01f, () =>
                                                            {
                                                                retryAction.Invoke();
                                                            });
                                                        }
                                                        catch (IOException s)
                                                        {
                                                            StatusMessage = "Error while resetting the firmware packet stream" + s.Message;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        StatusMessage = "CRC does not match! Max retries exceeded.";
                                                        callback(false);
                                                    }
                                                }
                                            });
                                        }, bytesToWrite, false);
                                    }
                                    catch (Exception e)
                                    {
                                        StatusMessage = "Disconnected while sending init packet";
                                        HandleError = e.Message;
                                    }
                                });
                            });
                        };
                        WaitFor(0.01f, () =>
                        {
                            retryAction.Invoke();
                        });
                    }
                });
            });
        }

        /// <summary>
        /// Writes a control payload. The completion string is treated as an error when it contains
        /// "Exception", and the callback runs in either case.
        /// </summary>
        protected void WriteOpCode(String writeCharacteristic, byte[] bytes, Action callback)
        {
            WriteBytesAction(DFUService, writeCharacteristic, bytes, true, (characteristic) =>
            {
                if (characteristic.Contains("Exception")) HandleError = characteristic;
                callback();
            });
        }

        /// <summary>
        /// Splits bytesToWrite bytes from data.Position into chunks no bigger than MTU - 3 and
        /// maxSize. It either advances on each write completion or, when watchForPRN is true, on
        /// receipt notifications.
        /// </summary>
        protected void WriteData(String writeCharacteristic, DataObject data, ObjectInfo info, Action callback, int bytesToWrite, bool watchForPRN)
        {
            Action action = null;
            int bytesWritten = 0;
            // Receipt notifications carry absolute offsets, so bytesWritten is that offset minus
            // the starting position.
            int startingPosition = data.Position;
            if (watchForPRN == true)
            {
                // Used only with packet receipt notifications: each notification moves
                // data.Position to the device's offset and decides whether more chunks are needed.
                _responseCallback = (response) =>
                {
                    int status = GetStatusCode(response, OP_CODE_SELECT_RESPONSE_CODE_KEY, OP_CODE_CALCULATE_CHECKSUM_KEY);
                    if (status == SecureDfuError.EXTENDED_ERROR)
                    {
                        HandleError = "Write data failed: " + SecureDfuError.ErrorString(status, response[3]);
                    }
                    else if (status != DFU_STATUS_SUCCESS)
                    {
                        HandleError = "Write data failed: " + SecureDfuError.ErrorString(status, 0);
                    }

                    ObjectChecksum checksum = new ObjectChecksum();
                    checksum.offset = UnsignedBytesToInt(response, 3);
                    checksum.CRC32 = UnsignedBytesToInt(response, 7);

                    // Moving to the device's offset makes the next chunk continue exactly where
                    // the device stopped.
                    data.Position = checksum.offset;
                    bytesWritten = checksum.offset - startingPosition;

                    if (bytesWritten < bytesToWrite)
                    {
                        action();
                    }
                    else
                    {
                        callback();
                    }
                };
            }

            action = () =>
            {
                // In completion mode bytesWritten stays 0 and bytesToWrite shrinks instead: with
                // MTU 23, maxSize 4096 and 50 bytes, the chunks are 20, 20 and 10.
                int size = Math.Min(MTU - 3, Math.Min(info.maxSize, bytesToWrite - bytesWritten));
                byte[] bytes = new byte[size];
                // Copies from the full buffer at the current position; a chunk running past the
                // buffer end would throw here.
                Array.Copy(data.Bytes, data.Position, bytes, 0, bytes.Length);

                // False marks a data write. In notification mode this completion does nothing, and
                // the notifications drive the next chunk.
                WriteBytesAction(DFUService, writeCharacteristic, bytes, false, async (characteristic) =>
                {
                    if (watchForPRN == false)
                    {
                        // The position and remaining count advance only after the host confirms
                        // the write.
                        data.Position += bytes.Length;
                        bytesToWrite -= bytes.Length;
                        if (bytesToWrite > 0)
                        {
                            StatusMessage = "Write Data bytes remaining " + bytesToWrite;
                            // A 10 ms pause between chunks. The completion is an async lambda, so
                            // the next chunk is sent without blocking the host's callback.
                            await Task.Delay(10);
                            action();
                        }
                        else callback();
                    }
                });
            };
            // Sends the first chunk; 0 bytes to write sends one empty payload and then completes.
            action();
        }

        /// <summary>
        /// Creates a command or data object of the given size on the device. The callback runs once
        /// its response arrives, whatever the status.
        /// </summary>
        private void WriteCreateRequest(byte type, int size, Action? callback)
        {
            byte[] bytes = type == OBJECT_COMMAND ? OP_CODE_CREATE_COMMAND : OP_CODE_CREATE_DATA;
            // Little-endian size in bytes 2 to 5: 4096 (0x1000) becomes 00 10 00 00.
            SetObjectSize(bytes, size);
            // Installed before the write so a fast response cannot reach the previous handler.
            _responseCallback = (response) =>
            {
                int status = GetStatusCode(response, OP_CODE_SELECT_RESPONSE_CODE_KEY, OP_CODE_CREATE_KEY);
                if (status == SecureDfuError.EXTENDED_ERROR)
                {
                    HandleError = "Create request failed: " + SecureDfuError.ErrorString(status, response[3]);
                }
                else if (status != DFU_STATUS_SUCCESS)
                {
                    HandleError = "Create request failed: " + SecureDfuError.ErrorString(status, 0); ;
                }

                if (callback != null) callback();
            };
            // The write completion is empty; the flow continues only from the control notification
            // handled above.
            WriteOpCode(DFUControlCharacteristic, bytes, () =>
            {
            });
        }

        /// <summary>
        /// Asks for the CRC of the current object. The response holds offset in bytes 3 to 6 and
        /// CRC in bytes 7 to 10, little-endian.
        /// </summary>
        private void ReadChecksum(Action<ObjectChecksum> callback)
        {
            _responseCallback = (response) =>
            {
                int status = GetStatusCode(response, OP_CODE_SELECT_RESPONSE_CODE_KEY, OP_CODE_CALCULATE_CHECKSUM_KEY);
                if (status == SecureDfuError.EXTENDED_ERROR)
                {
                    HandleError = "Read Checksum failed: " + SecureDfuError.ErrorString(status, response[3]);
                }
                else if (status != DFU_STATUS_SUCCESS)
                {
                    HandleError = "Read Checksum failed: " + SecureDfuError.ErrorString(status, 0); ;
                }

                ObjectChecksum checksum = new ObjectChecksum();
                checksum.offset = UnsignedBytesToInt(response, 3);
                checksum.CRC32 = UnsignedBytesToInt(response, 7);
                if (callback != null) callback(checksum);
            };
            WriteOpCode(DFUControlCharacteristic, OP_CODE_CALCULATE_CHECKSUM, () =>
            {
            });
        }

        /// <summary>
        /// Executes the current object. The callback gets success (status 1), the raw status and
        /// any extended error byte.
        /// </summary>
        private void WriteExecute(Action<bool, byte, byte>? callback)
        {
            _responseCallback = (response) =>
            {
                // Cleared on each response so an earlier extended error does not outlive its
                // request.
                extendedErrorCode = 0x00;
                int status = GetStatusCode(response, OP_CODE_SELECT_RESPONSE_CODE_KEY, OP_CODE_EXECUTE_KEY);
                if (status == SecureDfuError.EXTENDED_ERROR)
                {
                    HandleError = "Executing object failed: " + SecureDfuError.ErrorString(status, response[3]);
                    // Byte 3 carries the extended error code only when the status is
                    // EXTENDED_ERROR.
                    extendedErrorCode = response[3];
                }
                else if (status != DFU_STATUS_SUCCESS)
                {
                    HandleError = "Executing object failed: " + SecureDfuError.ErrorString(status, 0); ;
                }

                if (callback != null) callback(status == DFU_STATUS_SUCCESS, (byte)status, extendedErrorCode);
            };
            WriteOpCode(DFUControlCharacteristic, OP_CODE_EXECUTE, () =>
            {
            });
        }

        /// <summary>
        /// Host entry point for buttonless characteristic notifications. Everything is logged, and
        /// only a 3-byte enter-bootloader reply (0x20, 0x01) whose status is not 0x01 reports -3.
        /// </summary>
        public void DFUButtonlessCallback(byte[] bytes)
        {
            StatusMessage = string.Format("buttonless bytes received: " + BitConverter.ToString(bytes));

            if (bytes.Length == 3 && bytes[0] == 0x20 && bytes[1] == 0x01)
            {
                if (bytes[2] != 0x01)
                {
                    ErrorCallback(-3);
                    return;
                }
            }
        }

        /// <summary>
        /// Host entry point for control characteristic notifications. Every notification goes to
        /// whichever handler the last request installed.
        /// </summary>
        public void DFUControlCallback(byte[] bytes)
        {
            StatusMessage = string.Format("control bytes received: " + BitConverter.ToString(bytes));

            // Responses are 0x60, Request Op Code, Value (1 Byte)

            // Otherwise callback to pending request
            if (_responseCallback != null)
            {
                _responseCallback(bytes);
            }
        }

        /// <summary>
        /// Compares UUID strings case-insensitively by upper-casing both.
        /// </summary>
        private Boolean IsEqual(String uuid1, String uuid2)
        {
            return uuid1.ToUpper().Equals(uuid2.ToUpper());
        }

        /// <summary>
        /// Minimal lookup for the value of a string key. It expects colon, space and quote before
        /// the value, and a missing key makes IndexOf throw.
        /// </summary>
        protected String GetJsonValue(String jsonString, String key)
        {
            int keyIndex = jsonString.IndexOf(key);
            // For "dat_file": "a.dat" the + 3 skips ':', ' ' and '"', and the value ends at the
            // next quote, giving a.dat.
            int valueStart = jsonString.IndexOf(":", keyIndex) + 3;
            int valueEnd = jsonString.IndexOf("\"", valueStart);
            return jsonString.Substring(valueStart, valueEnd-valueStart);
        }

        /**
         * This method parses manifest file, extracts 'bin' and 'dat' file names.
         */
        public Boolean ParseManifest(String jsonString, out String datFileName, out String binFileName)
        {
            // The + 15 skips the 11 letters of application plus quote, colon, space and brace, and
            // the section ends at the first closing brace, so nested objects are not supported.
            int startIndex = jsonString.IndexOf("application") + 15;
            String subString = jsonString.Substring(startIndex, jsonString.IndexOf("}", startIndex) - startIndex);

            datFileName = GetJsonValue(subString, "dat_file");
            binFileName = GetJsonValue(subString, "bin_file");

            // True only when both names are non-empty.
            return !String.IsNullOrEmpty(datFileName) && !String.IsNullOrEmpty(binFileName);
        }

        /// <summary>
        /// Selects the command or data object. The response gives maxSize, offset and CRC as three
        /// little-endian ints from byte 3.
        /// </summary>
        private void SelectObject(byte type, Action<ObjectInfo> callback)
        {
            _responseCallback = (response) =>
            {
                int status = GetStatusCode(response, OP_CODE_SELECT_RESPONSE_CODE_KEY, OP_CODE_SELECT_OBJECT_KEY);
                if (status == SecureDfuError.EXTENDED_ERROR)
                {
                    HandleError = "Selecting object failed: " + SecureDfuError.ErrorString(status, response[3]);
                }
                else if (status != DFU_STATUS_SUCCESS)
                {
                    HandleError = "Selecting object failed: " + SecureDfuError.ErrorString(status, 0); ;
                }

                ObjectInfo info = new ObjectInfo();
                info.maxSize = UnsignedBytesToInt(response, 3);
                info.offset = UnsignedBytesToInt(response, 7);
                info.CRC32 = UnsignedBytesToInt(response, 11);

                if (callback != null) callback(info);
            };
            // Mutates the shared static array in place before the write.
            OP_CODE_SELECT_OBJECT[1] = type;
            WriteOpCode(DFUControlCharacteristic, OP_CODE_SELECT_OBJECT, () =>
            {
            });
        }

        /// <summary>
        /// Little-endian 16-bit count in bytes 1 and 2: 12 becomes 0C 00, and higher bits beyond 16
        /// are dropped.
        /// </summary>
        private void SetNumberOfPackets(byte[] data, int value)
        {
            data[1] = (byte)(value & 0xFF);
            data[2] = (byte)((value >> 8) & 0xFF);
        }

        /// <summary>
        /// Little-endian 32-bit size in bytes 2 to 5 of a create request.
        /// </summary>
        private void SetObjectSize(byte[] data, int value)
        {
            data[2] = (byte)(value & 0xFF);
            data[3] = (byte)((value >> 8) & 0xFF);
            data[4] = (byte)((value >> 16) & 0xFF);
            data[5] = (byte)((value >> 24) & 0xFF);
        }

        /// <summary>
        /// Sets how many packets the device receives before notifying. The callback runs from the
        /// response handler, after any error has been reported.
        /// </summary>
        private void SetPacketReceiptNotifications(int number, Action callback)
        {
            StatusMessage = "Sending the number of packets before notifications (Op Code = 2, Value = " + number + ")";
            SetNumberOfPackets(OP_CODE_PACKET_RECEIPT_NOTIF_REQ, number);
            _responseCallback = (response) =>
             {
                 int status = GetStatusCode(response, OP_CODE_SELECT_RESPONSE_CODE_KEY, OP_CODE_PACKET_RECEIPT_NOTIF_REQ_KEY);
                 if (status == SecureDfuError.EXTENDED_ERROR)
                 {
                     HandleError = "Set packet receipt notification failed: " + SecureDfuError.ErrorString(status, response[3]);
                 }
                 else if (status != DFU_STATUS_SUCCESS)
                 {
                     HandleError = "Set packet receipt notification failed: " + SecureDfuError.ErrorString(status, 0); ;
                 }

                 if (callback != null) callback();
             };
            WriteOpCode(DFUControlCharacteristic, OP_CODE_PACKET_RECEIPT_NOTIF_REQ, () =>
            {
            });
        }

        /// <summary>
        /// Returns the status byte if the response has the 0x60 header, echoes the request and
        /// holds a known status. Otherwise it reports an error and still returns byte 2, or 0 when
        /// fewer than 3 bytes arrived.
        /// </summary>
        private int GetStatusCode(byte[] response, byte responseCodeKey, byte request)
        {
            if (response == null || response.Length < 3 ||
                response[0] != responseCodeKey || response[1] != request ||
                (response[2] != DFU_STATUS_SUCCESS &&
                response[2] != SecureDfuError.OP_CODE_NOT_SUPPORTED &&
                response[2] != SecureDfuError.INVALID_PARAM &&
                response[2] != SecureDfuError.INSUFFICIENT_RESOURCES &&
                response[2] != SecureDfuError.INVALID_OBJECT &&
                response[2] != SecureDfuError.UNSUPPORTED_TYPE &&
                response[2] != SecureDfuError.OPERATION_NOT_PERMITTED &&
                response[2] != SecureDfuError.OPERATION_FAILED &&
                response[2] != SecureDfuError.EXTENDED_ERROR))
            {
                HandleError = $"Invalid response received: {response}, {responseCodeKey}, {request}";
                // Callers compare the result with success and EXTENDED_ERROR, so a malformed
                // response still reaches their error branch.
                return (response == null || response.Length < 3) ? 0 : response[2];
            }
            else
            {
                return response[2];
            }
        }

        private int UnsignedBytesToInt(byte[] array, int offset)
        {
            // Little-endian assembly of four bytes: 00 10 00 00 gives 4096. A set top bit gives a
            // negative int, and fewer than 4 bytes from offset throws.
            return (array[offset + 0] & 0xff) + ((array[offset + 1] & 0xff) << 8) + ((array[offset + 2] & 0xff) << 16) + ((array[offset + 3] & 0xff) << 24);
        }

        /// <summary>
        /// Entry name of the manifest that Start reads from the ZIP archive.
        /// </summary>
        private const String MANIFEST_FILE = "manifest.json";

        /// <summary>
        /// Copies a stream to a byte array in 16 KiB reads until Read returns 0. The input stream
        /// is not disposed here.
        /// </summary>
        public byte[] ReadToEnd(Stream input)
        {
            byte[] buffer = new byte[16 * 1024];
            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }
    }
}
