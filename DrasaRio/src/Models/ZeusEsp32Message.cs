/*
 * Builds binary command frames for a device-side command processor. Static factories each fill the
 * properties for one kind of step, such as a serial or CAN send, a receive-and-compare, a delay, a
 * jump, flash access, math, a CAN filter, CAN speed or LED control. The Data getter serializes
 * those properties on every read into a 17-byte header followed by a payload. CAN filter commands
 * use their own header layout, and every other command shares one fixed layout. Data has no
 * working setter, so a frame can only be changed through its properties.
 */
using System.Text;

namespace DrasaRio.Models
{
    public class ZeusEsp32Message : ValueMessage
    {
        /// <summary>
        /// Members are numbered from 0 in order, and ReadFlash writes the chosen value into header
        /// byte 15.
        /// </summary>
        public enum ReadFlashOperations
        {
            None,
            ReadExistingList,
            Reserved2,
            Reserved3,
            ReadRunAtStartupFlag
        }

        /// <summary>
        /// WriteFlash casts the chosen value into header byte 15. The Reserved member keeps
        /// SaveListAndRunAtStartup at 3 and SetExistingRunAtStartUp at 4.
        /// </summary>
        public enum WriteFlashOperations
        {
            None,
            SaveList,
            Reserved,
            SaveListAndRunAtStartup,
            SetExistingRunAtStartUp
        }

        /// <summary>
        /// Only the values 0 and 1 exist, and the aliases are extra names for them. Data ORs the
        /// value with 0x10 when CANRateLimit is set, so Overwrite with rate limiting gives byte 2 =
        /// 0x11.
        /// </summary>
        public enum CANFilterOptions
        {
            Clear = 0x00,
            Overwrite = 0x01,
            ClearAllCurrentFilters = Clear,
            SetUnderCount = Overwrite,
            DoNotEraseIfExisting = Overwrite
        }

        /// <summary>
        /// Written unchanged as byte 3 of a CAN filter frame.
        /// </summary>
        public enum CANFilterTypes
        {
            None = 0x00,
            Range = 0x01,
            List = 0x02,
            Mask = 0x03,
        }

        /// <summary>
        /// Becomes byte 2 (Rx) or byte 4 (Tx) of the default frame. None through USB are 0-3, and
        /// the two speed members are pinned to explicit values.
        /// </summary>
        public enum ChannelTypes
        {
            None,
            CAN,
            Serial,
            USB,
            Speed_250K = 0xA0,
            Speed_1M = 0xA1,
        }

        /// <summary>
        /// The byte value becomes header byte 0. Members without an explicit value run from 0 to 18
        /// (CANSpeed1M = 18), so inserting or reordering members shifts the codes sent to the
        /// device; the last five members are pinned to explicit high values.
        /// </summary>
        public enum CommandTypes
        {
            None,
            SendBLE,
            SendSerial,
            SendCAN,
            RxTxSaveTmp,
            Delay,
            CompareAndJump,
            Jump,
            ReadFlash,
            WriteFlash,
            CANFilter,
            MathRAM,
            MathFlash,
            MathSendValue,
            StopCommandList,
            RunCommandList,
            CANSpeed250K,
            CANSpeed500K,
            CANSpeed1M,
            CANOpened = 0xFA,
            CANBlocked = 0xFB,
            USBUARTPassThroughMode = 0xFC,
            EraseFlashObject = 0xFE,
            QuitCommandList = 0xFF
        }

        public CommandTypes Command { get; set; }
        public CANFilterOptions CANFilterOption { get; set; }
        public CANFilterTypes CANFilterType { get; set; }
        /// <summary>
        /// Sets bit 0x10 of byte 2 in a CAN filter frame; the default layout ignores it.
        /// </summary>
        public bool CANRateLimit { get; set; }
        public byte CommandIndex { get; set; }        // from 00 to DF for main process, E0 for direct messages

        // product message channel, data size and canbus identifier
        // serial messages use channel types of UART, len (terminating 0x0a and 0x0d are then dynamically added) and id of 0
        public ChannelTypes RxChannelType { get; set; }
        public byte RxDataLength { get; set; }
        public ChannelTypes TxChannelType { get; set; }
        public byte TxDataLength { get; set; }
        /// <summary>
        /// Each CAN id takes four bytes, 6-9 for Rx and 10-13 for Tx, in BitConverter's host byte
        /// order.
        /// </summary>
        public uint RxCANId { get; set; }
        public uint TxCANId { get; set; }
        public byte FlashOrJumpLocation { get; set; }           // when this message will be saved to flash, or address to jump to    
        public byte DataIndex { get; set; }
        public byte DataTypeOrFlashOperation { get; set; }          // data type, or ReadWriteFlashOperation enums
        public byte[] CommandData { get; set; }   // the product of the above parameters and our data
        /// <summary>
        /// Only the CANFilter layout reads this list. Each entry takes four bytes: the first two
        /// sit inside the header and any further entries follow it.
        /// </summary>
        public List<uint> CANFilterList { get; set; }

        /// <summary>
        /// Rebuilt from the properties on every read, so a property change shows up in the next
        /// frame. Each read returns a new array, and edits to that array are not kept.
        /// </summary>
        public override byte[] Data
        {
            get
            {
                // Filter layout: byte 0 is the command, 1 the index, 2 the option plus the
                // rate-limit bit, 3 the filter type, 4 stays zero, 5 the entry count, 6-9 and
                // 10-13 the first two entries, 14-16 stay zero, and the remaining entries start at
                // 17.
                if (Command == CommandTypes.CANFilter)
                {
                    int size = 17;
                    // Space for entries beyond two is added after the 17-byte header. Example:
                    // five entries give 17 + 3 * 4 = 29 bytes, with entries 2, 3 and 4 written at
                    // offsets 17, 21 and 25.
                    if (CANFilterList?.Count() > 2)
                    {
                        size += (CANFilterList.Count() - 2) * 4;
                    }
                    var array = new byte[size];
                    array[0] = (byte)Command;
                    // An index of 0, which is SetCANFilter's default, is sent as 0xE0, so this
                    // layout can never carry index 0.
                    array[1] = CommandIndex == 0 ? (byte)0xE0 : CommandIndex;
                    array[2] = (byte)((byte)CANFilterOption | (CANRateLimit ? 0x10 : 0x00));
                    array[3] = (byte)CANFilterType;
                    // A null list writes count 0 and no entries, which gives a bare 17-byte frame;
                    // an empty list produces the same bytes.
                    if (CANFilterList == null)
                    {
                        array[5] = 0x00;    // bytes 4 and 5 are irrelevant when clearing filters, but must be 0x00
                    }
                    else
                    {
                        // The count is cast to a byte, so it is taken modulo 256.
                        array[5] = (byte)CANFilterList.Count();
                        if (CANFilterList.Count() > 0)
                        {
                            Array.Copy(BitConverter.GetBytes(CANFilterList[0]), 0, array, 6, 4);
                            if (CANFilterList.Count() > 1)
                            {
                                Array.Copy(BitConverter.GetBytes(CANFilterList[1]), 0, array, 10, 4);
                                if (CANFilterList.Count() > 2)
                                {
                                    for (int i = 2; i < CANFilterList.Count; i++)
                                    {
                                        Array.Copy(BitConverter.GetBytes(CANFilterList[i]), 0, array, (i - 2) * 4 + 17, 4);
                                    }
                                }
                            }
                        }
                    }
                    return array;
                }
                else // default
                {
                    // Default layout: a fixed 17-byte header followed by CommandData copied
                    // unchanged from byte 17. Example: SerialCommandString with "AT" has 4 data
                    // bytes and gives a 21-byte frame.
                    int size = 17;
                    if (CommandData != null)
                    {
                        size += CommandData.Length;
                    }
                    var array = new byte[size];
                    array[0] = (byte)Command;
                    // Written as given; unlike the filter layout, 0 is not replaced by 0xE0.
                    array[1] = CommandIndex;    
                    array[2] = (byte)RxChannelType;
                    array[3] = RxDataLength;
                    array[4] = (byte)TxChannelType;
                    array[5] = TxDataLength;
                    BitConverter.GetBytes(RxCANId).AsSpan().Reverse();
                    Array.Copy(BitConverter.GetBytes(RxCANId), 0, array, 6, 4);
                    BitConverter.GetBytes(TxCANId).AsSpan().Reverse();
                    Array.Copy(BitConverter.GetBytes(TxCANId), 0, array, 10, 4);
                    // Bytes 14-16 carry the save index, the data type or flash operation, and the
                    // flash or jump location. Factories that don't set them leave them at 0.
                    array[14] = DataIndex;
                    array[15] = DataTypeOrFlashOperation;
                    array[16] = FlashOrJumpLocation;
                    if (CommandData != null && CommandData.Length > 0)
                    {
                        Array.Copy(CommandData, 0, array, 17, CommandData.Length);
                    }
                    return array;
                }
            }
            // Assigned values are discarded, because the frame is always derived from the
            // properties.
            set { }
        }

        /// <summary>
        /// Appends CRLF to the text and counts it in TxDataLength as command.Length + 2. This
        /// character count matches the UTF-8 byte count only for single-byte characters, and the
        /// byte cast wraps above 253 characters. Example: "AT" gives TxDataLength 4 and a payload
        /// of A, T, CR, LF.
        /// </summary>
        public static ZeusEsp32Message SerialCommandString(byte index, string command)
        {
            var message = new ZeusEsp32Message()
            {
                Command = CommandTypes.SendSerial,
                CommandIndex = index,
                TxChannelType = ChannelTypes.Serial,
                TxDataLength = (byte)(command.Length + 2),
                CommandData = Encoding.UTF8.GetBytes(command + "\r\n"),
            };
            return message;
        }

        /// <summary>
        /// Sends the bytes on CAN to txCANId, with TxDataLength taken from the array length. The
        /// array is stored by reference, so later changes to it appear in later frames; a null
        /// array throws at bytes.Length.
        /// </summary>
        public static ZeusEsp32Message SendCANMessage(byte index, uint txCANId, byte[] bytes)
        {
            var message = new ZeusEsp32Message()
            {
                Command = CommandTypes.SendCAN,
                CommandIndex = index,
                TxChannelType = ChannelTypes.CAN,
                TxDataLength = (byte)bytes.Length,
                TxCANId = txCANId,
                CommandData = bytes,
            };
            return message;
        }

        /// <summary>
        /// Waits for a CAN frame with rxCANId, and filter supplies both the payload and
        /// RxDataLength. With the defaults, byte 15 is 0 and byte 16 is 0xFF, which the parameter
        /// comment marks as ignoring the jump.
        /// </summary>
        public static ZeusEsp32Message CANReceiveTransmitSaveTemporaryOrJump(
            byte index,
            uint rxCANId,
            byte[] filter,
            byte saveDataIndex,
            byte dataTypeOrFlashOperation = 0x00, // ignored if no save data index
                                                // can use any byte for data, or use flash operations to save or jump
            byte jumpToCommandIndex = 0xFF)    // from 0x00-0xFF, or 0xFF indicating to ignore this function    
        {
            var message = new ZeusEsp32Message()
            {
                Command = CommandTypes.RxTxSaveTmp,
                CommandIndex = index,
                RxChannelType = ChannelTypes.CAN,
                RxDataLength = (byte)filter.Length,
                RxCANId = rxCANId,
                DataIndex = saveDataIndex,
                DataTypeOrFlashOperation = dataTypeOrFlashOperation,
                FlashOrJumpLocation = jumpToCommandIndex,
                CommandData = filter,
            };
            return message;
        }

        /// <summary>
        /// Unlike the serial send helpers, no CRLF is appended: the payload and RxDataLength cover
        /// exactly the characters of compareString, and no Tx channel is set.
        /// </summary>
        public static ZeusEsp32Message SerialReceiveCompareJump(
            byte index,
            string compareString,
            byte jumpToCommandIndex)  // from 0x00-0xFF, or 0xFF indicating to ignore this function  
        {
            var message = new ZeusEsp32Message()
            {
                Command = CommandTypes.RxTxSaveTmp,
                CommandIndex = index,
                RxChannelType = ChannelTypes.Serial,
                RxDataLength = (byte)compareString.Length,
                FlashOrJumpLocation = jumpToCommandIndex,
                CommandData = Encoding.UTF8.GetBytes(compareString)
            };
            return message;
        }

        /// <summary>
        /// Same compare step as SerialReceiveCompareJump, but it sets Tx channel USB with length 0
        /// instead of a jump location, which leaves byte 16 at 0.
        /// </summary>
        public static ZeusEsp32Message SerialReceiveCompareSendToApp(
            byte index,
            string compareString)
        {
            var message = new ZeusEsp32Message()
            {
                Command = CommandTypes.RxTxSaveTmp,
                CommandIndex = index,
                RxChannelType = ChannelTypes.Serial,
                RxDataLength = (byte)compareString.Length,
                TxChannelType = ChannelTypes.USB,
                TxDataLength = 0x00,
                CommandData = Encoding.UTF8.GetBytes(compareString)
            };
            return message;
        }

        /// <summary>
        /// The delay count travels in TxDataLength (byte 5), so it ranges from 0 to 255; there is
        /// no payload and the frame is 17 bytes.
        /// </summary>
        public static ZeusEsp32Message Delay(byte index, byte delay10ms)
        {
            var message = new ZeusEsp32Message()
            {
                Command = CommandTypes.Delay,
                CommandIndex = index,
                TxDataLength = delay10ms,
            };
            return message;
        }

        /// <summary>
        /// Same framing as SerialCommandString, with CRLF appended and counted, but sent under
        /// MathSendValue.
        /// </summary>
        public static ZeusEsp32Message SerialSendFormattedString(byte index, string formatString)
        {
            var message = new ZeusEsp32Message()
            {
                Command = CommandTypes.MathSendValue,
                CommandIndex = index,
                TxChannelType = ChannelTypes.Serial,
                TxDataLength = (byte)(formatString.Length + 2),
                CommandData = Encoding.UTF8.GetBytes(formatString + "\r\n"),
            };
            return message;
        }

        /// <summary>
        /// compareBytes supplies both the payload and RxDataLength, and no channels are set.
        /// </summary>
        public static ZeusEsp32Message CompareAndJump(
            byte index,
            byte[] compareBytes,
            byte jumpToCommandIndex)
        {
            var message = new ZeusEsp32Message()
            {
                Command = CommandTypes.CompareAndJump,
                CommandIndex = index,
                RxDataLength = (byte)compareBytes.Length,
                FlashOrJumpLocation = jumpToCommandIndex,
                CommandData = compareBytes,
            };
            return message;
        }

        /// <summary>
        /// Only bytes 0, 1 and 16 are set, so the frame is always 17 bytes.
        /// </summary>
        public static ZeusEsp32Message SimpleJump(
            byte index,
            byte jumpToCommandIndex)        // 00-FF, or FF to quit
        {
            var message = new ZeusEsp32Message()
            {
                Command = CommandTypes.Jump,
                CommandIndex = index,
                FlashOrJumpLocation = jumpToCommandIndex,
            };
            return message;
        }

        /// <summary>
        /// Flash requests use the fixed index 0xF0, with the operation in byte 15 and the flash
        /// slot in byte 16.
        /// </summary>
        public static ZeusEsp32Message ReadFlash(ReadFlashOperations readFlashOperation, byte flashIndexToRead)
        {
            var message = new ZeusEsp32Message()
            {
                Command = CommandTypes.ReadFlash,
                CommandIndex = 0xF0,
                DataTypeOrFlashOperation = (byte)readFlashOperation,
                FlashOrJumpLocation = flashIndexToRead,
            };
            return message;
        }

        /// <summary>
        /// Same layout as ReadFlash; the second parameter, which defaults to 0, fills byte 16.
        /// </summary>
        public static ZeusEsp32Message WriteFlash(WriteFlashOperations writeFlashOperation, byte flashIndexToRead = 0)
        {
            var message = new ZeusEsp32Message()
            {
                Command = CommandTypes.WriteFlash,
                CommandIndex = 0xF0,
                DataTypeOrFlashOperation = (byte)writeFlashOperation,
                FlashOrJumpLocation = flashIndexToRead,
            };
            return message;
        }

        /// <summary>
        /// Packs multiplier into payload bytes 0-3 and offset into bytes 4-7 as single-precision
        /// floats in BitConverter's host byte order. The result is a 25-byte MathRAM frame with no
        /// channels set.
        /// </summary>
        public static ZeusEsp32Message PerformMathOperation(byte index, float multiplier, float offset)
        {
            var byteArray = new byte[8];
            Array.Copy(BitConverter.GetBytes(multiplier), byteArray, 4);
            Array.Copy(BitConverter.GetBytes(offset), 0, byteArray, 4, 4);
            var message = new ZeusEsp32Message()
            {
                Command = CommandTypes.MathRAM,
                CommandIndex = index,
                CommandData = byteArray
            };
            return message;
        }

        /// <summary>
        /// An RxTxSaveTmp step with every channel and length left at 0; only the command, the index
        /// and commandData are set.
        /// </summary>
        public static ZeusEsp32Message SendToSoftware(
            byte index,
            byte[] commandData)
        {
            var message = new ZeusEsp32Message()
            {
                Command = CommandTypes.RxTxSaveTmp,
                CommandIndex = index,
                CommandData = commandData
            };
            return message;
        }

        /// <summary>
        /// Any CommandTypes value is accepted and sent as byte 0 with the direct index 0xE0.
        /// SetCANSpeed below is the same but takes a list index.
        /// </summary>
        public static ZeusEsp32Message SetCANSpeedDirect(CommandTypes canSpeed)
        {
            var message = new ZeusEsp32Message()
            {
                Command = canSpeed,
                CommandIndex = 0xE0,
            };
            return message;
        }

        public static ZeusEsp32Message SetCANSpeed(byte index, CommandTypes canSpeed)
        {
            var message = new ZeusEsp32Message()
            {
                Command = canSpeed,
                CommandIndex = index,
            };
            return message;
        }

        /// <summary>
        /// Command None with index 0xFF; every other header byte stays 0.
        /// </summary>
        public static ZeusEsp32Message TerminateCommandList()
        {
            var message = new ZeusEsp32Message()
            {
                Command = CommandTypes.None,
                CommandIndex = 0xFF,
            };
            return message;
        }

        /// <summary>
        /// A single direct (0xE0) frame in which the command byte alone selects run or stop.
        /// </summary>
        public static ZeusEsp32Message ProcessListEnabled(bool enabled)
        {
            var message = new ZeusEsp32Message()
            {
                Command = enabled ? CommandTypes.RunCommandList : CommandTypes.StopCommandList,
                CommandIndex = 0xE0,
            };
            return message;
        }

        /// <summary>
        /// The flag travels in byte 2: CAN (1) when enabled and None (0) when disabled.
        /// </summary>
        public static ZeusEsp32Message USBUARTPassThroughMode(bool enabled)
        {
            var message = new ZeusEsp32Message()
            {
                Command = CommandTypes.USBUARTPassThroughMode,
                CommandIndex = 0xE0,
                RxChannelType = enabled ? ChannelTypes.CAN : ChannelTypes.None,
            };
            return message;
        }

        /// <summary>
        /// When useIndex is false, index is ignored and the frame is sent as direct with 0xE0.
        /// </summary>
        public static ZeusEsp32Message OpenBlockCANTraffic(byte index, bool useIndex, bool open)
        {
            var message = new ZeusEsp32Message()
            {
                Command = open ? CommandTypes.CANOpened : CommandTypes.CANBlocked,
                CommandIndex = useIndex ? index : (byte)0xE0,
            };
            return message;
        }

        /// <summary>
        /// Builds a frame that Data serializes through its filter branch. The list is kept by
        /// reference, so later changes to it appear in later reads of Data, and the default index 0
        /// is sent as 0xE0.
        /// </summary>
        public static ZeusEsp32Message SetCANFilter(CANFilterOptions option, bool canRateLimit, CANFilterTypes type, List<uint> canFilterList, byte index = 0)
        {
            var message = new ZeusEsp32Message()
            {
                Command = CommandTypes.CANFilter,
                CommandIndex = index,
                CANFilterOption = option,
                CANFilterType = type,
                CANFilterList = canFilterList,
                CANRateLimit = canRateLimit
            };
            return message;
        }

        public enum PICLEDId { Data = 1, Comm = 2, Mil = 3 }
        public enum PICLEDState { Off, On }
        /// <summary>
        /// Sends a serial "$DCS0" line whose last three fields are the Data, Comm and Mil LED
        /// codes: the chosen LED gets 2 for On or 1 for Off, and the others get 0. Example: Comm On
        /// gives "$DCS0,,,,0,0,2,0", which is 16 characters, so TxDataLength is 18 with CRLF.
        /// </summary>
        public static ZeusEsp32Message SetPICLED(byte index, PICLEDState state, PICLEDId id)
        {
            string data = id == PICLEDId.Data ? (state == PICLEDState.On ? "2" : "1") : "0";
            string comm = id == PICLEDId.Comm ? (state == PICLEDState.On ? "2" : "1") : "0";
            string mil = id == PICLEDId.Mil ? (state == PICLEDState.On ? "2" : "1") : "0";
            string command = $"$DCS0,,,,0,{data},{comm},{mil}";
            var message = new ZeusEsp32Message()
            {
                Command = CommandTypes.SendSerial,
                CommandIndex = index,
                TxChannelType = ChannelTypes.Serial,
                TxDataLength = (byte)(command.Length + 2),
                CommandData = Encoding.UTF8.GetBytes(command + "\r\n"),
            };
            return message;
        }
    }
}
