using CANDeviceLibrary;
using DrasaRio.Models;
using DrasaRio.Services;
using PlxDevice;
using Shiny.BluetoothLE;
using Xunit;
using static CANDeviceLibrary.Phaser_Types;

namespace DrasaRio.Tests;

// PCP as the app speaks it: PCPDevice -> ParallaxDevice -> BleCentral -> the stand-in module.
public class PcpOverBleTests : IDisposable
{
    readonly BleCentral central = new() { BleManager = new BleManager() };

    public void Dispose()
    {
        central.Disconnect(true);
        BleRadio.Clear();
    }

    // Connects and sets PCPDevice up as MainPageViewModel does.
    async Task<PCPDevice> Connect(PlxPeripheral plx)
    {
        BleRadio.Clear();
        BleRadio.PutInRange(plx, -50);
        await central.Initialize(new ParallaxUUIDValues());
        central.ProximityScanDistance = -60;
        var until = DateTime.UtcNow.AddSeconds(3);
        Assert.NotNull(await central.GetConnectedDevice(null, _ => DateTime.UtcNow < until));

        var xt = new ParallaxDevice(central);
        var parallax = new PCPDevice();
        parallax.RequiresDisconnectForSwitchDevice = false;
        parallax.ClearTxAddresses();
        parallax.ClearRxAddresses();
        parallax.AddTxAddress((uint)xt.MainIDs[(int)PCPDevice.AddressIndex.Request]);
        parallax.AddTxAddress((uint)xt.AuxIDs[(int)PCPDevice.AddressIndex.Request]);
        parallax.AddRxAddress((uint)xt.MainIDs[(int)PCPDevice.AddressIndex.Response]);
        parallax.AddRxAddress((uint)xt.AuxIDs[(int)PCPDevice.AddressIndex.Response]);
        Assert.Equal("success", await parallax.InitializeAsync("", xt, null));
        parallax.Timeout = 3500;
        return parallax;
    }

    [Fact]
    public async Task WordWrittenIsReadBack()
    {
        var plx = new PlxPeripheral();
        var parallax = await Connect(plx);

        Assert.True(await parallax.Download(ext.WiFi_Socket, 0x21, 2632));

        Assert.Equal(2632, await parallax.UploadInt(ext.WiFi_Socket, 0x21));
        Assert.Equal(BitConverter.GetBytes(2632), plx.Module.GetMemory(ext.WiFi_Socket, 0x21, 4));
    }

    [Fact]
    public async Task DeviceInformationOfMainAndAux()
    {
        var parallax = await Connect(new PlxPeripheral(hasAux: true));

        Assert.Null(parallax.SwitchDevice((int)PCPDevice.DeviceIndex.Main));
        var main = await parallax.GetDeviceInformation();
        Assert.Null(parallax.SwitchDevice((int)PCPDevice.DeviceIndex.Aux));
        var aux = await parallax.GetDeviceInformation();

        Assert.Equal(11241966, main.SerialNumber);
        Assert.Equal(new[] { 6, 0 }, main.FirmwareVersion);
        Assert.Equal(new[] { 0, 4 }, aux.FirmwareVersion);
    }
}
