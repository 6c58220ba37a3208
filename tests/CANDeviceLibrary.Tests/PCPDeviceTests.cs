/*
 * Tests PCPDevice through the whole BLE chain, mostly by way of PhaserBootloader: device
 * information, ignition shutdown and startup, and programming XMC, EEPROM and FPGA images. Connect
 * puts a new peripheral in range, waits for the central to connect, and wires the PCPDevice before
 * initializing it. It gives the PCPDevice the ParallaxDevice's request ids as transmit addresses
 * and response ids as receive addresses. Results are compared with the module's memory, read
 * directly through GetMemory. Dispose disconnects and clears the radio, so no peripheral carries
 * over to the next test.
 */
using System.Text;
using CANDeviceLibrary.Interfaces;
using DrasaRio.Models;
using DrasaRio.Services;
using PhaserBootloaderLibrary;
using PlxDevice;
using Shiny.BluetoothLE;
using static CANDeviceLibrary.Phaser_Types;
using Image = PhaserBootloaderLibrary.Image;

namespace CANDeviceLibrary.Tests;

/// <summary>
/// PCPDevice speaking PCP through the whole chain: PCPDevice -> ParallaxDevice -> BleCentral ->
/// the stand-in PLX peripheral -> its PcpModule, set up as MainPageViewModel sets it up.
/// </summary>
public class PCPDeviceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own central and connects
    /// afresh.
    /// </summary>
    readonly BleCentral central = new() { BleManager = new BleManager() };

    public void Dispose()
    {
        central.Disconnect(true);
        BleRadio.Clear();
    }

    async Task<(PCPDevice pcp, PcpModule module)> Connect(bool hasAux = false)
    {
        var plx = new PlxPeripheral(hasAux: hasAux);
        BleRadio.Clear();
        BleRadio.PutInRange(plx, -50);
        await central.Initialize(new ParallaxUUIDValues());
        // Connect puts the peripheral in range at -50, above this -60 value.
        central.ProximityScanDistance = -60;
        // The predicate turns false three seconds from now. A null device from the connect fails
        // the test.
        var until = DateTime.UtcNow.AddSeconds(3);
        Assert.NotNull(await central.GetConnectedDevice(null, _ => DateTime.UtcNow < until));

        var xt = new ParallaxDevice(central);
        var pcp = new PCPDevice();
        // Both lists are cleared first. Then main is added before aux in each, pairing request ids
        // with transmit and response ids with receive.
        pcp.ClearTxAddresses();
        pcp.ClearRxAddresses();
        pcp.AddTxAddress((uint)xt.MainIDs[(int)PCPDevice.AddressIndex.Request]);
        pcp.AddTxAddress((uint)xt.AuxIDs[(int)PCPDevice.AddressIndex.Request]);
        pcp.AddRxAddress((uint)xt.MainIDs[(int)PCPDevice.AddressIndex.Response]);
        pcp.AddRxAddress((uint)xt.AuxIDs[(int)PCPDevice.AddressIndex.Response]);
        await pcp.InitializeAsync("", xt, null);
        pcp.Timeout = 1000;
        return (pcp, plx.Module);
    }

    static Image Parse(IFlash flash, string text)
    {
        var image = new Image(flash, (byte)LocationType.Main);
        Assert.True(image.Parse(Encoding.ASCII.GetBytes(text)));
        image.FillAppHeader();
        return image;
    }

    [Fact]
    public async Task DeviceInformation_OfMainAndAux_ThroughTheBootloader()
    {
        var (pcp, _) = await Connect(hasAux: true);

        PCPDeviceInfo info = await new PhaserBootloader(pcp).GetDeviceInfo();

        Assert.Equal(11241966, info.SerialNumber);
        Assert.Equal("32710", info.Type);
        Assert.Equal(new[] { 6, 4 }, info.FirmwareVersion);
        Assert.Equal(new[] { 12, 7 }, info.CalibrationVersion);
        Assert.True(info.HasAux);
        Assert.True(info.HasDSPIC1);
        Assert.Equal(5, info.dsPIC1Version);
    }

    [Fact]
    public async Task NoAux_AnswersNothing()
    {
        var (pcp, _) = await Connect();

        // With no aux, switching to it yields null, and asking for device information afterwards
        // also yields null.
        Assert.Null(pcp.SwitchDevice((int)PCPDevice.DeviceIndex.Aux));

        Assert.Null(await pcp.GetDeviceInformation());
    }

    [Fact]
    public async Task IgnitionOff_ModuleStopsAnswering_UntilOnAgain()
    {
        var (pcp, module) = await Connect();
        var bootloader = new PhaserBootloader(pcp);

        module.IgnitionOn = false;
        await bootloader.WaitForShutdown();
        // While the module is silent, UploadInt returns -1 and records -1 as a key in
        // InterfaceErrors.
        Assert.Equal(-1, await pcp.UploadInt(ext.PCP_Dyno_Command, 0));
        Assert.True(pcp.InterfaceErrors.ContainsKey(-1));

        // The wait is started before the ignition comes back on, so the module's start happens
        // while it is already waiting. WhenAny returning startup means it finished within 5 s.
        var startup = bootloader.WaitForStartup();
        module.IgnitionOn = true;
        Assert.Same(startup, await Task.WhenAny(startup, Task.Delay(5000)));
    }

    [Fact]
    public async Task XmcImage_ProgrammedEncrypted_PassesTheModulesCrcCheck()
    {
        var (pcp, module) = await Connect();
        // 300 bytes, each i mod 251 as two hex digits, so the values wrap back to 00 at i = 251.
        var app = string.Join(" ", Enumerable.Range(0, 300).Select(i => (i % 251).ToString("X2")));
        var image = Parse(new XMCFlash(), "X6.4.0\n@08004000\n01 02 03 04 05 06 07 08 09 0A\n@08004200\n" +
            "00 00 00 00 00 00 00 00 00 00 00 00 " + app + "\nq\n");
        var messages = new List<string>();

        Assert.True(await new PhaserBootloader(pcp).Program(image, true, true, null, messages.Add, true, 0, true));

        Assert.Contains("Main validated", messages);
        // The module's memory at the second segment's address must hold exactly that segment's
        // bytes from the image.
        Assert.Equal(image.SegmentList[1].Data, module.GetMemory(ext.Main, 0x08004200, image.SegmentList[1].Data.Length));
    }

    [Fact]
    public async Task CalibrationImage_ChangedAfterItsHeaderWasFilled_FailsVerify()
    {
        var (pcp, _) = await Connect();
        var image = Parse(new EEPROM(true), "E12\n@0x00000000\n01 02 03\n@0x00000024\n00 00 00 00\n@0x00000028\n00 00 00 00\n" +
            "@0x00000040\n31 32 33 34 35 36 37 38\nq\n");
        // XOR with 0xFF flips every bit of the first byte of the fourth segment (the one at 0x40).
        // This happens after the header was filled, so ProgramEEProm must return false.
        image.SegmentList[3].Data[0] ^= 0xFF;

        Assert.False(await new PhaserBootloader(pcp).ProgramEEProm(image, true, false, null, _ => { }, true, true));
    }

    [Fact]
    public async Task FpgaImage_ProgrammedInBlocks_LandsDecryptedInFpgaFlash()
    {
        var (pcp, module) = await Connect();
        // 5000 bytes, each i mod 253, so the values run from 00 to FC and then wrap.
        var bitstream = string.Join(" ", Enumerable.Range(0, 5000).Select(i => (i % 253).ToString("X2")));
        var image = Parse(new AlteraFPGAFlash(AlteraFPGAFlash.FlashSize.FLASH_SIZE_64MB), "F3\n@00001000\n" + bitstream + "\n@00003000\nBB BB BB BB\nq\n");

        Assert.True(await new PhaserBootloader(pcp).ProgramFPGA(image, true, true, null, _ => { }));

        // Both segments must be in FPGA flash as they appear in the image: 5000 bytes at 0x1000
        // and four BB bytes at 0x3000.
        Assert.Equal(image.SegmentList[0].Data, module.GetMemory(ext.FPGA, 0x1000, 5000));
        Assert.Equal(new byte[] { 0xBB, 0xBB, 0xBB, 0xBB }, module.GetMemory(ext.FPGA, 0x3000, 4));
    }
}
