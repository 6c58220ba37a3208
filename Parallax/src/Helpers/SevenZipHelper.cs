using SharpCompress.Compressors.LZMA;

namespace SevenZip.Compression.LZMA
{
    /// <summary>
    /// LZMA-SDK style helper: the data is 5 LZMA property bytes, the uncompressed size as a
    /// little-endian Int64, then the raw LZMA stream (the layout of the device template body).
    /// </summary>
    public static class SevenZipHelper
    {
        public static byte[] Decompress(byte[] inputBytes)
        {
            byte[] properties = inputBytes.Take(5).ToArray();
            long outSize = BitConverter.ToInt64(inputBytes, 5);
            using var input = new MemoryStream(inputBytes, 13, inputBytes.Length - 13);
            using var lzma = new LzmaStream(properties, input, inputBytes.Length - 13, outSize);
            using var output = new MemoryStream();
            lzma.CopyTo(output);
            return output.ToArray();
        }
    }
}
