using DrasaRio.Models;
using DrasaRio.Services;
using Parallax.Models;
using Parallax.ViewModels;
using PlxDevice;
using Shiny.BluetoothLE;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CANDeviceLibrary.Tests;

/// <summary>
/// The app's Feature calls over PCPDevice -> ParallaxDevice -> BleCentral -> the stand-in PLX with
/// its template loaded, on the platform stand-ins (the thread that runs a test is the UI thread).
/// </summary>
public class FeatureTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("feature-tests-").FullName;
    readonly BleCentral central = new() { BleManager = new BleManager(), ProximityScanDistance = -60 };
    readonly PlxPeripheral plx = new();

    public void Dispose()
    {
        central.Disconnect(true);
        BleRadio.Clear();
        Directory.Delete(root, true);
    }

    void Run(Func<Task> test)
    {
        Platform.StandIns.Install(root, Path.Combine(AppContext.BaseDirectory, "Raw"));
        Task task = test();
        Assert.True(Platform.StandIns.Ui.RunUntil(() => task.IsCompleted, TimeSpan.FromSeconds(30)));
        task.GetAwaiter().GetResult();
    }

    async Task Connect()
    {
        DeviceTemplate.LoadInto(plx.Module);
        BleRadio.Clear();
        BleRadio.PutInRange(plx, -50);
        await central.Initialize(new ParallaxUUIDValues());
        var until = DateTime.UtcNow.AddSeconds(3);
        Assert.NotNull(await central.GetConnectedDevice(null, _ => DateTime.UtcNow < until));
        _ = new MainPageViewModel();
        var xt = new ParallaxDevice(central);
        var pcp = new PCPDevice();
        pcp.AddTxAddress((uint)xt.MainIDs[(int)PCPDevice.AddressIndex.Request]);
        pcp.AddRxAddress((uint)xt.MainIDs[(int)PCPDevice.AddressIndex.Response]);
        await pcp.InitializeAsync("", xt, null);
        BaseViewModel.Parallax = pcp;
    }

    [Fact]
    public void Template_IsReadAndParsed_AndACommandFeatureWrittenIsReadBack() => Run(async () =>
    {
        await Connect();

        Assert.True((await Feature.ReadTemplate("parallax_template.xml")).success);
        Assert.True(await Feature.ParseTemplate("parallax_template.xml"));
        // Manual regen is reached through the module's command bank: a write id and a read id.
        var regen = Feature.FeatureList["ManualRegen"];
        Assert.True(await regen.WriteInt(1));
        Assert.Equal(1, await regen.ReadInt());
    });
}
