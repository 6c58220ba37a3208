using System.IO;

namespace PhaserBootloaderLibrary
{
    public class Segment
    {
        public uint Address;
        public byte[] Data;

        /// <summary>
        /// Writes to stream.
        /// </summary>
        /// <param name="streamWriter">The stream writer.</param>
        /// <param name="writehexprefix">if set to <c>true</c> [writehexprefix].</param>
        /// <param name="lineByteCount">Line length setting; each line holds twice this many bytes.</param>
        public void WriteToStream(StreamWriter streamWriter, bool writehexprefix = false, int lineByteCount = 16)
        {
            streamWriter.WriteLine((writehexprefix ? "@0x" : "@") + Address.ToString("X8"));
            int byteCount = 0;

            string data = "";

            foreach (var datum in Data)
            {
                data += $"{datum:X2} ";
                byteCount++;
                if (byteCount == (lineByteCount * 2))
                {
                    streamWriter.WriteLine(data.Trim());
                    data = "";
                    byteCount = 0;
                }
            }

            if (data.Length > 0)
                streamWriter.WriteLine(data.Trim());
        }
    }
}
