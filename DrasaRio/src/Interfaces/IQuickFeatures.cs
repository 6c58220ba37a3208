/*
 * Declares a generic device front end, with T for listed items and T2 for tire-pressure data, that
 * scans, reads firmware, clears a VIN lock and handles tire pressures.
 */
using Shiny.BluetoothLE;

namespace DrasaRio.Interfaces;

public interface IQuickFeatures<T, T2>
{
    Task Initialize(IUUIDValues uuids, Action startSearchingAction);
    Action<string> StatusMessageAction { get; set; }
    Task<IEnumerable<T>> GetItemsAsync(Func<bool, bool> continueProcessing);
    Task<IPeripheral> ScanForDevice(Func<bool, bool> continueProcessing);
    byte[] FirmwareVersion { get; set; }
    void RegisterFirmwareUpdate(Action action);
    Task<bool> ClearVinLocked(Func<bool, bool> continueProcessing);
    /// <summary>
    /// Read pressures arrive through the callback, while SetTirePressure returns a T2.
    /// </summary>
    Task<bool> GetTirePressure(Func<bool, bool> continueProcessing, Action<T2> action);
    Task<T2> SetTirePressure(T2 newTirePressures, Func<bool, bool> continueProcessing);
    Task Disconnect();
}
