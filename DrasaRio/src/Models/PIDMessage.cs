/*
 * Holds a raw reply payload with optional error text and matches it two ways: Compare checks that
 * the payload starts with a big-endian four-byte ID followed by a given byte prefix, while
 * CompareData needs an exact byte-for-byte match.
 */
namespace DrasaRio.Models
{
    public class PIDMessage
    {
        public byte[] Data { get; set; }
        public string Error { get; set; }

        public bool Compare(int ID, params byte[] compareTo)
        {
            // Data must hold the four ID bytes plus every compareTo byte; for example, two compare
            // bytes need at least six data bytes.
            if (Data == null || Data.Length < (compareTo.Length + 4))
            {
                return false;
            }

            // Splits ID most significant byte first, so 0x01020304 must appear as 01 02 03 04 in
            // Data[0..3].
            var idBytes = new byte[4];
            idBytes[0] = (byte)((ID & 0xFF000000) >> 0x18);
            idBytes[1] = (byte)((ID & 0x00FF0000) >> 0x10);
            idBytes[2] = (byte)((ID & 0x0000FF00) >> 0x8);
            idBytes[3] = (byte)(ID & 0x000000FF);

            if (idBytes[0] != Data[0] || idBytes[1] != Data[1] || idBytes[2] != Data[2] || idBytes[3] != Data[3])
            {
                return false;
            }
            // Only the first compareTo.Length bytes after the ID are checked, so longer payloads
            // with a matching prefix pass.
            for (int i = 4; i < Data.Length && i < compareTo.Length + 4; i++)
            {
                if (Data[i] != compareTo[i - 4])
                {
                    return false;
                }
            }
            return true;
        }

        public bool CompareData(byte[] compareTo)
        {
            if (Data.Length != compareTo.Length)
            {
                return false;
            }
            for (int i = 0; i < Data.Length; i++)
            {
                if (Data[i] != compareTo[i])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
