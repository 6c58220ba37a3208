/*
 * Runs the app's models against the shared BleCentral singleton with one PlxPeripheral on the
 * in-process radio. Each test installs the platform services under its own temporary root,
 * connects, and then pumps the UI queue until its async body has finished. Dispose disconnects,
 * clears the radio and deletes the root, so the next test starts from nothing.
 */
using DrasaRio.Models;
using DrasaRio.Services;
using Parallax.Models;
using Parallax.ViewModels;
using PlxDevice;
using Shiny.BluetoothLE;
using Xunit;

namespace DrasaRio.Tests;

// The app's models that talk raw CAN through the shared BleCentral, on the stand-in PLX and the
// platform stand-ins (the thread that runs a test is the UI thread).
public class AppModelTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("app-model-tests-").FullName;
    readonly PlxPeripheral plx = new();

    public void Dispose()
    {
        BleCentral.Instance.Disconnect(true);
        BleRadio.Clear();
        Directory.Delete(root, true);
    }

    void Run(Func<Task> test)
    {
        Platform.StandIns.Install(root, root);
        Task task = test();
        // The test thread is also the UI thread, so blocking on the task would starve its
        // continuations; RunUntil pumps the UI queue until the task completes, and the assert
        // fails if that takes more than 20 s.
        Assert.True(Platform.StandIns.Ui.RunUntil(() => task.IsCompleted, TimeSpan.FromSeconds(20)));
        // Rethrows any exception from the test body on the test thread.
        task.GetAwaiter().GetResult();
    }

    async Task Connect()
    {
        BleRadio.Clear();
        BleRadio.PutInRange(plx, -50);
        // Each connect gets a new BleManager before Initialize, because the singleton keeps its
        // manager between tests.
        BleCentral.Instance.BleManager = new BleManager();
        await BleCentral.Instance.Initialize(new ParallaxUUIDValues());
        var until = DateTime.UtcNow.AddSeconds(3);
        // The predicate keeps the search going for at most 3 s, and null means no device was
        // reached.
        Assert.NotNull(await BleCentral.Instance.GetConnectedDevice(null, _ => DateTime.UtcNow < until));
        _ = new MainPageViewModel();
    }

    [Fact]
    public void SteeringPump_ReadsTheBodyEcusTwoFrameRecord() => Run(async () =>
    {
        await Connect();
        var result = new TaskCompletionSource<SteeringPump.Results>();

        Assert.True(new SteeringPump().ReadSteeringPump(r => result.TrySetResult(r)));

        Assert.Equal(SteeringPump.Results.On, await result.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    });
}
