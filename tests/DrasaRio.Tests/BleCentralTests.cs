/*
 * Tests BleCentral's scanning, connection and raw CAN request handling against PlxPeripheral
 * instances placed at chosen signal strengths on the static BleRadio. Each test builds its own
 * central with a -60 proximity limit, clears the radio, and records every connection status the
 * central raises. Parallelization is turned off for the assembly, so the static radio serves one
 * test at a time.
 */
using DrasaRio.Models;
using DrasaRio.Services;
using PlxDevice;
using Shiny.BluetoothLE;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DrasaRio.Tests;

// The app's BLE central over the in-process radio, talking to the stand-in PLX device.
public class BleCentralTests : IDisposable
{
    readonly BleCentral central = new() { BleManager = new BleManager() };
    readonly PlxPeripheral plx = new();
    readonly List<string> statuses = new();

    public BleCentralTests()
    {
        BleRadio.Clear();
        central.Initialize(new ParallaxUUIDValues());
        // A device is found only if its signal is at least this strong: -50 passes, while -70 and
        // -80 are ignored.
        central.ProximityScanDistance = -60;
        // Status events can arrive off the test thread, so the list is only touched under its
        // lock.
        central.OnConnectionStatusChanged += (_, e) => { lock (statuses) statuses.Add(e.Status); };
    }

    public void Dispose()
    {
        central.Disconnect(true);
        BleRadio.Clear();
    }

    async Task<IPeripheral> Search(int timeout_ms = 3000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeout_ms);
        // Once the deadline passes, the predicate returns false, which ends the search with a null
        // result if nothing has connected.
        return await central.GetConnectedDevice(null, _ => DateTime.UtcNow < until);
    }

    // Sends one raw CAN request and collects the callback's messages until it returns -1.
    static async Task<List<CANMessage>> SendReceive(BleCentral central, CANMessage request, Func<CANMessage, int> callback, int timeout_ms = 2000)
    {
        var received = new List<CANMessage>();
        var done = new TaskCompletionSource();
        Assert.True(central.SendReceive(message =>
        {
            received.Add(message);
            // A message carrying an Error, such as a timeout, ends the collection without reaching
            // the callback. Any other message ends it only when the callback returns -1.
            int result = message.Error != null ? -1 : callback(message);
            if (result == -1)
                done.TrySetResult();
            return result;
        }, request, timeout_ms, false));
        // The 10 s cap makes a lost reply fail the test instead of hanging it.
        await done.Task.WaitAsync(TimeSpan.FromSeconds(10));
        return received;
    }

    [Fact]
    public async Task FindsTheNearDeviceConnectsAndCanSendCommands()
    {
        // Two devices are in range, but the one at -80 is weaker than the -60 limit, so only the
        // device at -50 can be the one that connects.
        BleRadio.PutInRange(new PlxPeripheral("00000001"), -80);
        BleRadio.PutInRange(plx, -50);

        var found = await Search();

        Assert.Equal("PLX11241966", found?.Name);
        Assert.True(central.Connected && central.CanSendCommands);
        // Exactly these two statuses are raised, in this order, with nothing else between them.
        Assert.Equal(new[] { "Connected", "CanSendCommands" }, statuses);
    }

    [Fact]
    public async Task ADeviceFartherThanTheProximityDistanceIsNotFound()
    {
        // At -70 the device is below the -60 limit, so the 500 ms search ends with null and the
        // central stays disconnected.
        BleRadio.PutInRange(plx, -70);

        Assert.Null(await Search(500));
        Assert.False(central.Connected);
    }

    [Fact]
    public async Task TimeoutDeliversAMessageWithError()
    {
        BleRadio.PutInRange(plx, -50);
        await Search();

        // Command 7: the bridge does not wait, so a silent ECU leaves the request to time out.
        var replies = await SendReceive(central, new CANMessage { ID = 0x7E0, Data = new byte[] { 0x01, 0x04, 0, 0, 0, 0, 0, 0, 0x07 } },
            m => 0, 200);

        Assert.NotNull(replies.Single().Error);
    }

    [Fact]
    public async Task ABlockingRequestHoldsBackTheNextWriteUntilItsCallbackIsDone()
    {
        BleRadio.PutInRange(plx, -50);
        await Search();
        var order = new List<string>();

        // The last argument is true here, which makes this request blocking: the next write waits
        // until this request has timed out after 300 ms and its callback has run. That is why
        // "timeout" comes before "key on".
        Assert.True(central.SendReceive(m => { lock (order) order.Add(m.Error != null ? "timeout" : "reply"); return 0; },
            new CANMessage { ID = 0x7E0, Data = new byte[] { 0x01, 0x04, 0, 0, 0, 0, 0, 0, 0x07 } }, 300, true));
        await SendReceive(central, new CANMessage { ID = 0x7E0, Data = new byte[] { 0x02, 0x01, 0x42, 0, 0, 0, 0, 0, 0x01 } },
            m => { lock (order) order.Add("key on"); return -1; });

        Assert.Equal(new[] { "timeout", "key on" }, order);
    }

    [Fact]
    public async Task ForceDisconnectDropsTheLinkFailsPendingRequestsAndStartsASearch()
    {
        BleRadio.PutInRange(plx, -50);
        await Search();
        var searching = new TaskCompletionSource();
        central.OnStartSearching += (_, _) => searching.TrySetResult();

        // CommandDisconnect listens (non-blocking, 10 s) for a reply that never comes.
        string error = null;
        var failed = new TaskCompletionSource();
        Assert.True(central.SendReceive(m => { error = m.Error; if (error != null) failed.TrySetResult(); return 0; },
            new CANMessage { ID = 0x7E0, Data = new byte[] { 0x01, 0x04, 0, 0, 0, 0, 0, 0, 0x07 } }, 10000, false));
        // CommandDisconnect is sent through a ParallaxDevice that wraps the same central.
        Assert.True(new ParallaxDevice(central).CommandDisconnect());

        await searching.Task.WaitAsync(TimeSpan.FromSeconds(5));
        await failed.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(central.Connected || central.CanSendCommands);
        Assert.Equal("Disconnected", statuses.Last());
        // Once disconnected, the central refuses new requests, and SendReceive returns false.
        Assert.False(central.SendReceive(m => -1, new CANMessage { ID = 0x7E0, Data = new byte[9] }));
    }
}
