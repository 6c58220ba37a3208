using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using static CANDeviceLibrary.Phaser_Types;
using PhaserBootloaderLibrary;

namespace PhaserBootloader.Tests;

/// <summary>
/// What PhaserBootloader sends to the module for a parsed, header-filled image.
/// </summary>
public class BootloaderProgramTests
{
    [Fact]
    public async Task XmcProgram_ClearsTheImageSize_AndWritesEachFilledSegmentSalsa20EncryptedAtItsAddress()
    {
        var image = FirmwareImageTests.Parse(new XMCFlash(),
            "X6.4.0\n@08004000\n01 02 03 04 05 06 07 08 09 0A\n" +
            "@08004200\n00 00 00 00 00 00 00 00 00 00 00 00 AA BB CC DD EE FF\nq\n");
        var (device, record) = RecordingPcpDevice.Create();

        Assert.True(await new PhaserBootloaderLibrary.PhaserBootloader(device).Program(image, false, true, null, null, false));

        Assert.Equal(new[] { (ext.Main, 32) }, record.Clears);
        Assert.Equal(new[] { (ext.Main, 0x08004000), (ext.Main, 0x08004200) }, record.Writes.Select(w => (w.Extension, w.Address)));
        // One key stream from the setup after the erase runs over all segments in order.
        var engine = new Salsa20Engine();
        engine.Init(false, new ParametersWithIV(new KeyParameter(Encoding.UTF8.GetBytes("SALSA20_KEY_PLACEHOLDER_32BYTES!")), Encoding.UTF8.GetBytes("IV_PLACE")));
        foreach (var (write, segment) in record.Writes.Zip(image.SegmentList))
        {
            var plain = new byte[write.Data.Length];
            engine.ProcessBytes(write.Data, 0, write.Data.Length, plain, 0);
            Assert.Equal(segment.Data, plain);
        }
        Assert.Equal(ext.Main, record.Resets.Last());
    }

    [Fact]
    public async Task FpgaProgram_FailsWhenTheBlocksOfALaterSegmentFail()
    {
        var image = FirmwareImageTests.Parse(new AlteraFPGAFlash(AlteraFPGAFlash.FlashSize.FLASH_SIZE_64MB),
            "F3\n@00001000\n11 11 11 11\n@00002000\nBB BB BB BB\nq\n");
        var (device, record) = RecordingPcpDevice.Create();
        record.FailBlocks = data => data[0] == 0xBB;

        Assert.False(await new PhaserBootloaderLibrary.PhaserBootloader(device).ProgramFPGA(image, true, true, null, null));
    }
}
