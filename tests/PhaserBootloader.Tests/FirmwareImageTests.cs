/*
 * Checks how Image parses firmware text for three flash layouts: XMC, EEPROM and dsPIC. It then
 * checks what FillAppHeader writes into the header segment, which is a length and CRC-32 values
 * whose positions and splitting depend on the layout. Parse builds SegmentList from the address
 * and data lines, and FillAppHeader runs afterwards on those segments. The expected CRCs are
 * recomputed here with System.IO.Hashing.Crc32.
 */
using System.IO.Hashing;
using System.Text;
using PhaserBootloaderLibrary;
using Image = PhaserBootloaderLibrary.Image;

namespace PhaserBootloader.Tests;

/// <summary>
/// Firmware text files (part + version line, "@address" lines, hex byte lines, "q") parsed by
/// Image and filled by the flash layout, as PulsarProtocolExtensions.ProgramAsync does before the
/// bootloader programs the segments.
/// </summary>
public class FirmwareImageTests
{
    internal static Image Parse(IFlash flash, string text)
    {
        var image = new Image(flash, (byte)LocationType.Main);
        Assert.True(image.Parse(Encoding.ASCII.GetBytes(text)));
        image.FillAppHeader();
        return image;
    }

    /// <summary>
    /// Standard CRC-32 of count bytes starting at offset.
    /// </summary>
    private static uint Crc(byte[] data, int offset, int count) => Crc32.HashToUInt32(data.AsSpan(offset, count));

    [Fact]
    public void XmcImage_IsPaddedToWords_AndGetsLengthAndCrcsAfterThe512ByteBlock()
    {
        var image = Parse(new XMCFlash(),
            "X6.4.0\n" +
            "@08004000\n01 02 03 04 05 06 07 08 09 0A\n" +
            "@0x08004200\n00 00 00 00 00 00 00 00 00 00 00 00\nAA BB CC DD EE FF\n" +
            "q\n");

        Assert.Equal((byte)'X', image.Part);
        Assert.Equal("6.4.0", image.Version);
        Assert.Equal(new uint[] { 0x08004000, 0x08004200 }, image.SegmentList.Select(s => s.Address));
        // The 10 data bytes are padded with zeros to 12, the next multiple of four.
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 0, 0 }, image.SegmentList[0].Data);

        var header = image.SegmentList[1].Data;
        // The second segment holds 12 zero bytes plus 6 data bytes, which is 18, padded to 20.
        Assert.Equal(20, header.Length);
        var block = new byte[512];
        // The first segment, zero-extended to 512 bytes, is the block the CRC at offset 4 covers.
        // The second segment starts at 0x08004200, which is exactly 512 bytes in, so all 20 of its
        // bytes count as "after the block".
        image.SegmentList[0].Data.CopyTo(block, 0);
        Assert.Equal(20, BitConverter.ToInt32(header, 0));                         // bytes after the 512-byte block
        Assert.Equal(Crc(block, 0, 512), BitConverter.ToUInt32(header, 4));        // CRC of the 512-byte block
        // Offset 8 holds the CRC over header[12..20], which is the 8 padded application bytes.
        Assert.Equal(Crc(header, 12, 8), BitConverter.ToUInt32(header, 8));        // CRC of the application after the header
        Assert.Equal(new byte[] { 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0xFF, 0, 0 }, header[12..]);

        var joined = image.SegmentList.SelectMany(s => s.Data).ToArray();
        // TotalSize is 12 + 20 = 32, the padded segment sizes added together.
        Assert.Equal(32, image.TotalSize);
        // Checksum covers the segments' data joined end to end, not the unused space between their
        // addresses.
        Assert.Equal(Crc(joined, 0, joined.Length), image.Checksum);
    }

    [Fact]
    public void EepromImage_GetsLengthAt40AndCrcAt36_OverTheBytesFrom64()
    {
        var image = Parse(new EEPROM(true),
            "E12\n" +
            "@0x00000000\n01 02 03\n" +
            "@0x00000024\n00 00 00 00\n" +
            "@0x00000028\n00 00 00 00\n" +
            "@0x00000040\n31 32 33 34 35 36 37 38\n" +
            "@0x00000048\n39\n" +
            "q\n");

        // The hex addresses 0x24, 0x28, 0x40 and 0x48 are 36, 40, 64 and 72 in decimal.
        Assert.Equal(new uint[] { 0, 36, 40, 64, 72 }, image.SegmentList.Select(s => s.Address));
        Assert.Equal(3, image.SegmentList[0].Data.Length);                          // EEPROM segments are not padded
        // The 8 bytes at 64 and the 1 byte at 72 touch each other, so the CRC at 36 covers 9
        // contiguous bytes.
        Assert.Equal(0xCBF43926u, BitConverter.ToUInt32(image.SegmentList[1].Data)); // CRC-32 of "123456789"
        // The length at 40 is 8 + 1 = 9.
        Assert.Equal(9, BitConverter.ToInt32(image.SegmentList[2].Data));
    }

    [Fact]
    public void DsPicImage_GetsLengthAndCrcsInTheHeaderSegment_EachWordSplitByPhantomBytes()
    {
        var image = Parse(new DsPICFlash('D'),
            "D5\n" +
            "@00003004\n11 22 33 44 55 66\n" +
            "@00003330\n" + string.Join(" ", Enumerable.Repeat("00", 32)) + "\n" +
            "01 02 03 04 05 06 07 08 09\n" +
            "q\n");

        Assert.Equal((byte)'D', image.Part);
        // The 6 bytes are padded to 8.
        Assert.Equal(new byte[] { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0, 0 }, image.SegmentList[0].Data);
        var header = image.SegmentList[1].Data;
        // The header segment holds 32 zero bytes plus 9 data bytes padded to 12, which is 44.
        Assert.Equal(44, header.Length);

        static byte[] Split(uint value)
        {
            var b = BitConverter.GetBytes(value);
            // Each 32-bit value is stored as two 16-bit halves, each followed by two zero bytes,
            // so one value takes 8 bytes.
            return new byte[] { b[0], b[1], 0, 0, b[2], b[3], 0, 0 };
        }
        // 12 is the header segment's 44 bytes minus the 32-byte header.
        Assert.Equal(Split(12), header[0..8]);                                       // length after the 32-byte header
        Assert.Equal(Split(Crc(image.SegmentList[0].Data, 0, 8)), header[8..16]);    // CRC of segment 0
        Assert.Equal(Split(Crc(header, 32, 12)), header[16..24]);                    // CRC of the bytes after the header
    }

    [Fact]
    public void ImageWithoutDataAfterAnAddress_IsRefused()
    {
        var image = new Image(new XMCFlash());
        // A data line comes before any address, and "@08004000" is followed directly by "q". Parse
        // returns false and leaves no segments behind.
        Assert.False(image.Parse(Encoding.ASCII.GetBytes("X6.4.0\n01 02 03 04\n@08004000\nq\n")));
        Assert.Empty(image.SegmentList);
    }

    [Fact]
    public void EepromImageWithAGapAbove64_IsRefused()
    {
        var image = new Image(new EEPROM(true));
        // Parse accepts this text; the gap only shows up in FillAppHeader. The segment at 0x40
        // ends at 68, but the next one starts at 0x48, which is 72.
        Assert.True(image.Parse(Encoding.ASCII.GetBytes(
            "E12\n@0x24\n00 00 00 00\n@0x28\n00 00 00 00\n@0x40\n01 02 03 04\n@0x48\n05 06 07 08\nq\n")));

        // Assert.Throws matches the exact type Exception, not a subclass of it.
        var e = Assert.Throws<Exception>(() => image.FillAppHeader());
        Assert.Contains("aren't contiguous", e.Message);
    }
}
