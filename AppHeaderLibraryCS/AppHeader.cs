using System.IO.Hashing;

namespace AppHeaderLibraryCS
{
    /// <summary>
    /// The application header of an XMC firmware image and the CRC the XMC's FCE (flexible CRC
    /// engine) computes. The image starts with a 512-byte block (vector table); the 12 bytes right
    /// after it are the application header, three little-endian 32-bit words:
    ///   512: length of everything after the 512-byte block, the 12 header bytes included
    ///   516: FCE CRC of the 512-byte block
    ///   520: FCE CRC of the application after the header (from byte 524 to the end)
    /// </summary>
    public static class AppHeader
    {
        private const int HeaderBlockSize = 512;
        private const int AppHeaderSize = 12;

        /// <summary>
        /// CRC-32 of the FCE in its reset configuration (IEEE 802.3 polynomial, reflected in and
        /// out, seed and final XOR 0xFFFFFFFF), over length bytes of data from offset.
        /// </summary>
        public static uint FCE_CRC(byte[] data, int offset, uint length)
        {
            return Crc32.HashToUInt32(new ReadOnlySpan<byte>(data, offset, (int)length));
        }

        /// <summary>
        /// Fills the 12 application header bytes at 512 of a whole image (the 512-byte block
        /// followed by the rest of the application).
        /// </summary>
        public static void FillInAppHeader(byte[] image)
        {
            BitConverter.GetBytes(image.Length - HeaderBlockSize).CopyTo(image, HeaderBlockSize);
            BitConverter.GetBytes(FCE_CRC(image, 0, HeaderBlockSize)).CopyTo(image, HeaderBlockSize + 4);
            int appStart = HeaderBlockSize + AppHeaderSize;
            BitConverter.GetBytes(FCE_CRC(image, appStart, (uint)(image.Length - appStart))).CopyTo(image, HeaderBlockSize + 8);
        }

        /// <summary>
        /// The length word of the application header of an image read from the start of flash:
        /// the byte count after the 512-byte block, the 12 header bytes included. Erased flash
        /// (FF FF FF FF) gives -1.
        /// </summary>
        public static int GetAppPostHeaderLength(byte[] image)
        {
            return BitConverter.ToInt32(image, HeaderBlockSize);
        }
    }
}
