/*
 * Runs a firmware update of the PLX through ParallaxDevice.StartDFU. Each test connects a fresh
 * BleCentral to the PlxPeripheral at -50, hands it the package for one version with a temporary
 * zip path, and then checks the result together with the reported progress or error codes. It also
 * checks the versions and the connection state afterwards. Status changes and search starts go
 * into one list, so a test can assert the exact sequence of events.
 */
using DrasaRio.Models;
using DrasaRio.Services;
using PlxDevice;
using Shiny.BluetoothLE;
using Xunit;

namespace DrasaRio.Tests;

// The BLE chip's Nordic DFU: ParallaxDevice.StartDFU over the app's BLE central and DFUScript,
// on the stand-in PLX and its DFU target.
public class DfuTests : IDisposable
{
    readonly BleCentral central = new() { BleManager = new BleManager() };
    readonly PlxPeripheral plx = new();
    readonly List<string> statuses = new();
    /// <summary>
    /// The GUID makes the file name unique for each test instance, and Dispose deletes the file.
    /// </summary>
    readonly string zipFile = Path.Combine(Path.GetTempPath(), $"dfu-{Guid.NewGuid():N}.zip");

    public DfuTests()
    {
        BleRadio.Clear();
        BleRadio.PutInRange(plx, -50);
        central.Initialize(new ParallaxUUIDValues());
        central.ProximityScanDistance = -60;
        central.OnConnectionStatusChanged += (_, e) => { lock (statuses) statuses.Add(e.Status); };
        central.OnStartSearching += (_, _) => { lock (statuses) statuses.Add("search"); };
    }

    public void Dispose()
    {
        central.Disconnect(true);
        BleRadio.Clear();
        File.Delete(zipFile);
    }

    async Task<bool> StartDFU(int version, List<int> progress, List<int> errors)
    {
        var until = DateTime.UtcNow.AddSeconds(3);
        await central.GetConnectedDevice(null, _ => DateTime.UtcNow < until);
        // The 30 s cap fails the test if the update never completes.
        return await new ParallaxDevice(central).StartDFU(DfuTarget.Package(version), zipFile, progress.Add, errors.Add, _ => { })
            .WaitAsync(TimeSpan.FromSeconds(30));
    }

    [Fact]
    public async Task TheImageInstallsAndThePlxComesBackRunningIt()
    {
        var progress = new List<int>();

        Assert.True(await StartDFU(2, progress, new List<int>()));

        // The new version has to show both on the peripheral and in the central's own BleVersion.
        Assert.Equal(2, plx.BleVersion);
        Assert.Equal(2, central.BleVersion);
        Assert.Equal(100, progress.Last());
        Assert.Equal("PLX11241966", (await central.GetConnectedDevice(null, _ => false))?.Name);
        Assert.True(central.CanSendCommands);
        // No new search and no second device start-up on the way.
        Assert.Equal(new[] { "Connected", "CanSendCommands", "Disconnected", "Connected", "Disconnected", "Connected" }, statuses);
    }

    [Fact]
    public async Task AnImageOlderThanTheRunningOneIsRefused()
    {
        // The running image, version 3, is newer than the version 2 package, so the update is
        // refused.
        plx.BleVersion = 3;
        var errors = new List<int>();

        Assert.False(await StartDFU(2, new List<int>(), errors));

        // The refusal reports exactly one error code, and the central keeps the connection and the
        // version it had before.
        Assert.Equal(new[] { (int)DrasaRio.SecureDfuError.EXT_ERROR_FW_VERSION_FAILURE }, errors);
        Assert.Equal(3, central.BleVersion);
        Assert.Equal("PLX11241966", (await central.GetConnectedDevice(null, _ => false))?.Name);
        Assert.True(central.CanSendCommands);
    }
}
