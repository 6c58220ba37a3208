// Stands in for Shiny.BluetoothLE's IBleManager (not served) and the phone's radio: an in-process
// radio whose scan finds the peripherals put in range with BleRadio.
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace Shiny.BluetoothLE;

public interface IBleManager
{
    bool IsScanning { get; }
    IObservable<ScanResult> Scan(ScanConfig config = null);
    void StopScan();
}

// Stand-in only: what is "in range" of the radio, with its signal strength.
public static class BleRadio
{
    static readonly Dictionary<IPeripheral, int> inRange = new();

    public static void PutInRange(IPeripheral peripheral, int rssi)
    {
        lock (inRange)
            inRange[peripheral] = rssi;
    }

    // One peripheral leaves and another comes up in its place (a device restarting as another).
    public static void Replace(IPeripheral leaving, IPeripheral coming)
    {
        lock (inRange)
            if (inRange.Remove(leaving, out int rssi))
                inRange[coming] = rssi;
    }

    public static void Clear()
    {
        lock (inRange)
            inRange.Clear();
    }

    internal static List<KeyValuePair<IPeripheral, int>> InRange()
    {
        lock (inRange)
            return inRange.ToList();
    }
}

public class BleManager : IBleManager
{
    // How often each peripheral in range advertises.
    static readonly TimeSpan AdvertisingInterval = TimeSpan.FromMilliseconds(100);

    IDisposable scan;

    public bool IsScanning => scan != null;

    // Reports every peripheral in range once per advertising interval until StopScan or the
    // subscription ends.
    public IObservable<ScanResult> Scan(ScanConfig config = null)
    {
        return Observable.Create<ScanResult>(observer =>
        {
            var timer = Observable.Interval(AdvertisingInterval).StartWith(0).Subscribe(_ =>
            {
                foreach (var (peripheral, rssi) in BleRadio.InRange())
                {
                    observer.OnNext(new ScanResult(peripheral, rssi, new AdvertisementData(peripheral.Name)));
                }
            });
            var stop = Disposable.Create(() => { timer.Dispose(); scan = null; });
            scan = stop;
            return stop;
        });
    }

    public void StopScan()
    {
        scan?.Dispose();
    }

    record AdvertisementData(string LocalName) : IAdvertisementData;
}
