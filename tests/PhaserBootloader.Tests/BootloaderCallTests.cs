using System.Text;
using CANDeviceLibrary;
using DrasaRio.Models;
using DrasaRio.Services;
using PhaserBootloaderLibrary;
using PlxDevice;
using Shiny.BluetoothLE;
using static CANDeviceLibrary.Phaser_Types;
using Image = PhaserBootloaderLibrary.Image;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PhaserBootloader.Tests;

/// <summary>
/// PhaserBootloader's calls that no screen reaches, on the stand-in PLX module through PCPDevice ->
/// ParallaxDevice -> BleCentral, set up as MainPageViewModel sets it up.
/// </summary>
public class BootloaderCallTests : IDisposable
{
    readonly BleCentral central = new() { BleManager = new BleManager(), ProximityScanDistance = -60 };
    readonly PlxPeripheral plx = new();
    PCPDevice pcp;

    public void Dispose()
    {
        central.Disconnect(true);
        BleRadio.Clear();
    }

    async Task<PhaserBootloaderLibrary.PhaserBootloader> Connect()
    {
        BleRadio.Clear();
        BleRadio.PutInRange(plx, -50);
        await central.Initialize(new ParallaxUUIDValues());
        var until = DateTime.UtcNow.AddSeconds(3);
        Assert.NotNull(await central.GetConnectedDevice(null, _ => DateTime.UtcNow < until));
        var xt = new ParallaxDevice(central);
        pcp = new PCPDevice();
        pcp.ClearTxAddresses();
        pcp.ClearRxAddresses();
        pcp.AddTxAddress((uint)xt.MainIDs[(int)PCPDevice.AddressIndex.Request]);
        pcp.AddRxAddress((uint)xt.MainIDs[(int)PCPDevice.AddressIndex.Response]);
        await pcp.InitializeAsync("", xt, null);
        pcp.Timeout = 1000;
        return new PhaserBootloaderLibrary.PhaserBootloader(pcp);
    }

    [Fact]
    public async Task Calibration_PassesVerifyUntilAByteChanges_AndReadsBackIntoAFile()
    {
        var bootloader = await Connect();
        Assert.True(await bootloader.VerifyEeprom(_ => { }));

        var image = new Image(new EEPROM(true), (byte)'E') { Version = "12" };
        // Upload reads the module into the image. Saving and parsing it again must give one
        // segment equal to the module's first 4096 EEPROM bytes.
        Assert.True(await bootloader.Upload(image));
        var file = new MemoryStream();
        Assert.True(image.SaveToFile(file));
        var saved = new Image(new EEPROM(true));
        Assert.True(saved.Parse(file.ToArray()));
        Assert.Equal(plx.Module.GetMemory(ext.EEPROM, 0, 4096), saved.SegmentList.Single().Data);

        // XOR with 0xFF flips the low eight bits of the value at 0x20, so VerifyEeprom now fails.
        // Each test gets its own PlxPeripheral, so the change does not carry over to other tests.
        Assert.True(await pcp.Download(ext.EEPROM, 0x20, await pcp.UploadInt(ext.EEPROM, 0x20) ^ 0xFF));
        Assert.False(await bootloader.VerifyEeprom(_ => { }));
    }

    [Fact]
    public async Task WaitForReboot_ReturnsOnceTheModuleAnswersAgainAfterTheKeyWentOffAndOn()
    {
        var bootloader = await Connect();
        Assert.True(await bootloader.PingDevice());

        // The wait must stay pending for 0.5 s before key off and for the 1.5 s with the key off,
        // then finish within 5 s of key on. WhenAny returns reboot only if it completed first.
        var reboot = bootloader.WaitForReboot();
        await Task.Delay(500);
        Assert.False(reboot.IsCompleted);
        plx.Module.IgnitionOn = false;
        await Task.Delay(1500);
        Assert.False(reboot.IsCompleted);
        plx.Module.IgnitionOn = true;
        Assert.Same(reboot, await Task.WhenAny(reboot, Task.Delay(5000)));

        Assert.True(await bootloader.ResetFPGA());
        Assert.False(plx.Module.Main.InBootloader);
    }

    [Fact]
    public async Task ResetFPGA_CalledOnTheUiThread_LeavesItFreeToRunTheReply()
    {
        var bootloader = await Connect();
        bool reset = false;
        var ui = new Thread(() =>
        {
            Platform.StandIns.Install(Path.GetTempPath(), Path.GetTempPath());
            var task = bootloader.ResetFPGA();
            // Install makes this thread the UI thread, with a context that posts back to it, so
            // blocking on task.Result alone would leave the reply's continuation unrun. RunUntil
            // pumps the UI queue until the task completes or 10 s pass, and Result is read only
            // after completion.
            reset = Platform.StandIns.Ui.RunUntil(() => task.IsCompleted, TimeSpan.FromSeconds(10)) && task.Result;
        }) { IsBackground = true };
        ui.Start();

        // The 15 s join outlasts RunUntil's 10 s. Being a background thread, a hung thread does
        // not keep the run alive.
        Assert.True(ui.Join(TimeSpan.FromSeconds(15)));
        Assert.True(reset);
        Assert.False(plx.Module.Main.InBootloader);
    }

    [Fact]
    public async Task XmcReadBack_StopsAtTheSectorHoldingTheHeaderLength()
    {
        var bootloader = await Connect();
        // Writes 20000 at header offset 512. Then 0x08004000 + 20000 = 0x08008E20, which lies
        // inside the sector at 0x08008000, so the read-back covers two sectors and stops there.
        plx.Module.SetMemory(ext.Main, 0x08004000 + 512, BitConverter.GetBytes(20000));
        var image = new Image(new XMCFlash(), (byte)'X');

        Assert.True(await bootloader.Upload(image));

        Assert.Equal(new uint[] { 0x08004000, 0x08008000 }, image.SegmentList.Select(s => s.Address));
    }

    [Fact]
    public async Task DsPicReadBack_SizesTheFlashSectorFromTheHeaderLength()
    {
        var bootloader = await Connect();
        // Sets the header length bytes at 0x3330. The three expected segment sizes, counted in
        // flash elements, include the flash sector sized from this length.
        plx.Module.SetMemory(ext.LDPC_Lead, 0x3330, new byte[] { 0x00, 0x01 });
        var flash = new DsPICFlash('D');
        var image = new Image(flash, (byte)'D');

        Assert.True(await bootloader.Upload(image));

        Assert.Equal(new[] { 0x640, 0x20, 0x100 }, image.SegmentList.Select(s => s.Data.Length / flash.ElementSize));
    }

    [Fact]
    public async Task FpgaProgram_FailsWhenTheModuleStopsAnsweringInALaterSegment()
    {
        var bootloader = await Connect();
        var image = FirmwareImageTests.Parse(new AlteraFPGAFlash(AlteraFPGAFlash.FlashSize.FLASH_SIZE_64MB),
            "F3\n@00001000\n11 11 11 11\n@00002000\nBB BB BB BB\nq\n");

        // Turning the key off as segment 2 starts means segment 1 is written, segment 2 stays
        // zero, and ProgramFPGA returns false.
        Assert.False(await bootloader.ProgramFPGA(image, true, true, null, message =>
        {
            if (message == "Segment: 2 of 2")
                plx.Module.IgnitionOn = false;
        }));

        Assert.Equal(new byte[] { 0x11, 0x11, 0x11, 0x11 }, plx.Module.GetMemory(ext.FPGA, 0x1000, 4));
        Assert.Equal(new byte[4], plx.Module.GetMemory(ext.FPGA, 0x2000, 4));
    }
}
