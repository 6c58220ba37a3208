/*
 * Stands in for the quick-features service with canned data and no device. It builds six readiness
 * items in the constructor, produces a MockDevice from a scan after about two seconds and returns
 * fixed tire pressures. Its connection, firmware and VIN members do nothing or report success.
 */
using DrasaRio.Interfaces;
using DrasaRio.Models;
using Shiny.BluetoothLE;
using System.Diagnostics;

namespace DrasaRio.Services;

public class MockQuickFeatures : IQuickFeatures<ReadinessItem, TirePressureItem>
{
    private readonly List<ReadinessItem> items;
    public Action<string> StatusMessageAction { get; set; }
    
    public MockQuickFeatures()
    {
        // Each instance generates fresh GUID ids, so ids from one instance are not found in
        // another.
        items = new()
        {
            new ReadinessItem { Id = Guid.NewGuid().ToString(), Text = "First item", DetailText = "This is an item description." },
            new ReadinessItem { Id = Guid.NewGuid().ToString(),  Text = "Second item", DetailText = "This is an item description." },
            new ReadinessItem { Id = Guid.NewGuid().ToString(),  Text = "Third item", DetailText = "This is an item description." },
            new ReadinessItem { Id = Guid.NewGuid().ToString(),  Text = "Fourth item", DetailText = "This is an item description." },
            new ReadinessItem { Id = Guid.NewGuid().ToString(),  Text = "Fifth item", DetailText = "This is an item description." },
            new ReadinessItem { Id = Guid.NewGuid().ToString(),  Text = "Sixth item", DetailText = "This is an item description." }
        };
    }

    public async Task Initialize(IUUIDValues uuids, System.Action startSearchingAction)
    {
        return;
    }

    public async Task Disconnect()
    {
        return;
    }

    public async Task<ReadinessItem> GetItemAsync(string id)
    {
        // Returns null when no item has the id.
        return await Task.FromResult(items.FirstOrDefault(s => s.Id == id));
    }

    public async Task<IPeripheral> ScanForDevice(System.Func<bool, bool> continueProcessing)
    {
        // Polls every 100 ms. If continueProcessing(true) keeps returning true, a check after
        // about 20 passes sees 2000 ms and returns a MockDevice; if it returns false first, the
        // result is null.
        IPeripheral scanDevice = null;

        var sw = new Stopwatch();
        sw.Start();

        // Loop until bluetooth device shows up or cancel is hit
        while (continueProcessing(true))
        {
            if (sw.ElapsedMilliseconds >= 2000)
            {
                scanDevice = new MockDevice();
                break;
            }

            await Task.Delay(100);
        }

        return scanDevice;
    }

    public byte[] FirmwareVersion
    {
        // Each read returns a new two-byte array, and writes are discarded.
        get { return new byte[2]; }
        set { }
    }

    public void RegisterFirmwareUpdate(Action action)
    {
    }

    public async Task<bool> ClearVinLocked(Func<bool, bool> continueProcessing)
    {
        return true;
    }

    public async Task<IEnumerable<ReadinessItem>> GetItemsAsync(Func<bool, bool> continueProcessing)
    {
        return await Task.FromResult(items);
    }

    public async Task<bool> GetTirePressure(Func<bool, bool> continueProcessing, Action<TirePressureItem> action)
    {
        if (action != null)
        {
            // Invokes the callback once, synchronously, with 35 front and rear, and reports true
            // even when no callback is given.
            action(new TirePressureItem { Front = 35, Rear = 35 });
        }

        return true;
    }

    public async Task<TirePressureItem> SetTirePressure(TirePressureItem newTirePressure, Func<bool, bool> continueProcessing)
    {
        // The requested pressures are ignored; the reply only carries ErrorMessages.None.
        return new TirePressureItem { Error = TirePressureItem.ErrorMessages.None };
    }
}
