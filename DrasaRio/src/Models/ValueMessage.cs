/*
 * Defines byte-level message types. ValueMessage holds raw data, detects a trailing CRLF, renders
 * the data as UTF-8 text and converts to and from CANMessage. VINMessage holds raw VIN data with
 * an error. ZeusCANMessage packs its request and response IDs ahead of its payload.
 */
using System.Text;

namespace DrasaRio.Models
{
    public class ValueMessage
    {
        public int ID { get; set; }
        public virtual byte[] Data { get; set; }

        public string Error { get; set; }

        /// <summary>
        /// Computed from the last two bytes of Data, and the setter discards assignments. For
        /// example, {0x41, '\r', '\n'} gives true, while a one-byte array gives false.
        /// </summary>
        public virtual bool OriginalBytesHadCRLF
        {
            get
            {
                return Data != null && (
                    Data.Length >= 2 &&
                    Data[Data.Length - 2] == '\r' &&
                    Data[Data.Length - 1] == '\n');
            }

            set { }
        }

        public override string ToString()
        {
            if (Data == null || Data.Length == 0)
                return base.ToString();
            return Encoding.UTF8.GetString(Data);
        }

        public CANMessage ToCANMessage()
        {
            CANMessage outmessage = new CANMessage();

            outmessage.Parse(this.Data);

            return (outmessage);
        }

        public void FromCANMessage(CANMessage canMessage)
        {
            // The layout is a 4-byte big-endian ID followed by the payload, so ID 0x7E8 with two
            // data bytes gives {00 00 07 E8 d0 d1}.
            this.Data = new byte[canMessage.Data.Length + 4];

            this.Data[0] = (byte)((canMessage.ID & 0xFF000000) >> 24);
            this.Data[1] = (byte)((canMessage.ID & 0x00FF0000) >> 16);
            this.Data[2] = (byte)((canMessage.ID & 0x0000FF00) >> 8);
            this.Data[3] = (byte)((canMessage.ID & 0x000000FF));

            Array.Copy(canMessage.Data, 0, this.Data, 4, canMessage.Data.Length);
        }
    }

    public class VINMessage
    {
        public byte[] Data { get; set; }

        public string Error { get; set; }
    }

    public class ZeusCANMessage : CANMessage
    {
        public int ResponseID { get; set; }
        public override byte[] Bytes
        {
            get
            {
                // The layout is a 2-byte big-endian ID, a 2-byte big-endian ResponseID, one length
                // byte, then the data. Only the low 16 bits of each ID are kept, and the length
                // byte wraps above 255.
                byte[] sendBytes = new byte[5 + this.Data.Length];

                // First
                sendBytes[0] = (byte)((this.ID & 0xFF00) >> 8);
                sendBytes[1] = (byte)(this.ID & 0x00FF);

                // Second
                sendBytes[2] = (byte)((this.ResponseID & 0xFF00) >> 8);
                sendBytes[3] = (byte)(this.ResponseID & 0x00FF);

                sendBytes[4] = (byte)(this.Data.Length);
                Array.Copy(this.Data, 0, sendBytes, 5, this.Data.Length);

                return (sendBytes);
            }
        }
    }
}
