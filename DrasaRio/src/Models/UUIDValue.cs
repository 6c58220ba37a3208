/*
 * Pairs a BLE characteristic UUID with its Shiny characteristic info, command and indicate flags,
 * and a disposable handle.
 */
using Shiny.BluetoothLE;

namespace DrasaRio.Models;

public class UUIDValue
{
    public string UUID { get; set; }

    public BleCharacteristicInfo Characteristic { get; set; }

    public bool CanSendCommandsTrigger { get; set; }

    public bool UseIndicateIfAvailable { get; set; } = false;

    public IDisposable Disposable { get; set; }
}
