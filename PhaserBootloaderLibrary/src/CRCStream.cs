using System;
using System.IO.Hashing;

namespace PhaserBootloaderLibrary
{
    /// <summary>
    /// The standard CRC-32 (IEEE 802.3, reflected, seed and final XOR 0xFFFFFFFF), the same one as
    /// DrasaRio.CRC32.
    /// </summary>
    public static class CRCStream
    {
        public static uint CRC32(byte[] data, int offset, int count)
        {
            return Crc32.HashToUInt32(new ReadOnlySpan<byte>(data, offset, count));
        }
    }
}
