/*
 * Holds one CAN frame as a 32-bit ID plus payload, with an optional leading command byte. Parse
 * and Bytes convert it to and from a big-endian layout, Compare matches an ID and payload prefix,
 * and CopyFrom and Append merge frames received in pieces.
 */
namespace DrasaRio.Models;

public class CANMessage
{
    public const byte CAN_COMMAND_NO_COMMAND = 0;
    public const byte CAN_COMMAND_ONE_TIME = 1;
    public const byte CAN_COMMAND_START_SLOW_REPEAT = 2;
    public const byte CAN_COMMAND_ON_DISCONNECT = 3;
    public const byte CAN_COMMAND_CANCEL_MESSAGE = 4;
    public const byte CAN_COMMAND_BLOCK_MESSAGES = 5;
    public const byte CAN_COMMAND_START_FAST_REPEAT = 6;
    public const byte CAN_COMMAND_ONE_TIME_NO_WAIT = 7;
    public const byte CAN_COMMAND_DTC_TEST = 0x80;

    public int CmdByte { get; set; }
    public bool CmdBytePresent { get; set; }
    public int ID { get; set; }
    public byte[] Data { get; set; }
    public string Error { get; set; }

    /// <summary>
    /// Reads the first four bytes as a big-endian ID and copies the rest into Data, so 00 00 07 E8
    /// 62 gives ID 0x7E8 and Data [62]. Input shorter than five bytes only sets Error. A first byte
    /// of 0x80 or more makes ID negative.
    /// </summary>
    public void Parse(byte[] data)
    {
        if (data.Length >= 5)
        {
            this.ID = (data[0] << 24);
            this.ID += (data[1] << 16);
            this.ID += (data[2] << 8);
            this.ID += data[3];

            this.Data = new byte[data.Length - 4];
            Array.Copy(data, 4, this.Data, 0, data.Length - 4);
        }
        else
        {
            this.Error = $"Invalid can message data length: {data.Length}";
        }
    }

    public int DataLength
    {
        get
        {
            if (this.Data != null)
            {
                return this.Data.Length;
            }

            return 0;
        }
    }

    /// <summary>
    /// Writes four ID bytes, high byte first, then Data, with CmdByte truncated to one byte in
    /// front when CmdBytePresent is set; Data must be non-null.
    /// </summary>
    public virtual byte[] Bytes
    {
        get
        {
            if (this.CmdBytePresent)
            {
                byte[] array = new byte[5 + this.Data.Length];

                array[0] = (byte)this.CmdByte;
                array[1] = (byte)((this.ID & 0xFF000000u) >> 24);
                array[2] = (byte)((this.ID & 0xFF0000u) >> 16);
                array[3] = (byte)((this.ID & 0xFF00u) >> 8);
                array[4] = (byte)(this.ID & 0xFFu);

                Array.Copy(this.Data, 0, array, 5, this.Data.Length);

                return array;
            }
            else
            {
                byte[] array = new byte[4 + this.Data.Length];

                array[0] = (byte)((this.ID & 0xFF000000u) >> 24);
                array[1] = (byte)((this.ID & 0xFF0000u) >> 16);
                array[2] = (byte)((this.ID & 0xFF00u) >> 8);
                array[3] = (byte)(this.ID & 0xFFu);

                Array.Copy(this.Data, 0, array, 4, this.Data.Length);

                return array;
            }
        }
    }

    /// <summary>
    /// True only when the ID matches and Data begins with compareTo: Data [62 14 70] matches (id,
    /// 0x62, 0x14). An empty compareTo matches any frame with that ID.
    /// </summary>
    public bool Compare(int id, params byte[] compareTo)
    {
        bool result = false;

        if ((this.ID == id) && (this.Data.Length >= compareTo.Length))
        {
            int i;

            for (i = 0; i < compareTo.Length; i++)
            {
                if (this.Data[i] != compareTo[i])
                {
                    break;
                }
            }

            result = (i >= compareTo.Length);
        }

        return result;
    }

    public void CopyFrom(CANMessage message)
    {
        try
        {
            this.CmdByte = message.CmdByte;
            this.CmdBytePresent = message.CmdBytePresent;
            this.ID = message.ID;
            // Assigns the same array, so later writes into its elements show in both messages.
            this.Data = message.Data;
            this.Error = message.Error;
        }
        catch (Exception ex)
        {
            this.Error = "Copy From CAN Message Exception: " + ex.Message;
        }
    }

    public void Append(CANMessage message)
    {
        // With no data yet, the whole message is taken over, including ID and command byte. After
        // that only payloads are joined, so [01 02] then [03] gives [01 02 03] and this frame's ID
        // is kept.
        if (this.Data == null)
        {
            this.CopyFrom(message);
        }
        else
        {
            int length = this.Data.Length;

            byte[] copy = new byte[length + message.Data.Length];

            this.Data.CopyTo(copy, 0);

            message.Data.CopyTo(copy, length);

            this.Data = copy;
        }
    }
}
