/*
 * Declares the contract for a Bluetooth LE central that finds a peripheral through Shiny scans,
 * reports status and connection changes through events, and exchanges CAN, value, VIN and PID
 * messages with it. Initialize takes an IUUIDValues, the same type that the UUIDs property
 * returns.
 */
using DrasaRio.Models;
using Shiny.BluetoothLE;

namespace DrasaRio.Interfaces;

public interface IBleCentral
{
	Task Initialize(IUUIDValues uuids);
    string StatusMessage { get; set; }
	event EventHandler OnStartSearching;
    event EventHandler<StatusMessageArgs> OnStatusMessage;
    /// <summary>
    /// Alert is a settable async delegate that takes four strings and yields a bool, so callers
    /// supply their own prompt.
    /// </summary>
    Func<string, string, string, string, Task<bool>> Alert { get; set; }
    int ProximityScanDistance { get; set; }
    int InitialScanDelay { get; set; }
    /// <summary>
    /// Callers pass a name fragment, a continueProcessing predicate and an allowDeviceName mapping
    /// over each ScanResult; GetConnectedDevice also lets that mapping default to null.
    /// </summary>
    Task<IPeripheral> ScanForDevice(string deviceNameContains, Func<bool, bool> continueProcessing, Func<ScanResult, ScanResult> allowDeviceName);
    Task<IPeripheral> GetConnectedDevice(string deviceNameContains, Func<bool, bool> continueProcessing, Func<ScanResult, ScanResult> allowDeviceName = null);
    void Disconnect(bool forceResetVariables = false);
    Task<byte[]> FirmwareVersion();
    bool Connected { get; set; }
    bool CanSendCommands { get; set; }
    event EventHandler<BleStatusChangedArgs> OnConnectionStatusChanged;
	int BleVersion { get; }
    bool WasDFUMode { get; set; }
    IUUIDValues UUIDs { get; }
	/// <summary>
	/// Each send method returns a bool and takes a callback that returns an int; timeout_ms
	/// defaults to 0 and blockUntilCallback defaults to true.
	/// </summary>
	bool SendReceive(Func<CANMessage, int> callback, CANMessage sendMessage, int timeout_ms = 0, bool blockUntilCallback = true);
	bool SendReceiveValue(Func<ValueMessage, int> callback, ValueMessage sendMessage, int timeout_ms = 0, bool blockUntilCallback = true);
	bool SendReceiveVIN(Func<VINMessage, int> callback, VINMessage sendMessage, int timeout_ms = 0, bool blockUntilCallback = true);
	bool SendReceiveWriteNotify(Func<ValueMessage, int> callback, ValueMessage sendMessage, int timeout_ms = 0, bool blockUntilCallback = true);
	Task<ValueMessage> ReadSeedCharacteristic();
	Task<bool> WriteKeyCharacteristic(ValueMessage sendMessage);
	/// <summary>
	/// Both the filter bytes and the index where filtering starts are optional, defaulting to null
	/// and 0.
	/// </summary>
	void StartFilteredData(Action<byte[]> callback, int filterStartIndex = 0, byte[] filter = null);
	void StopFilteredData();
	void ReceiveCANMessages(Action<CANMessage> callback);
	Task<bool> StartPID(Action<PIDMessage> callback, PIDMessage sendMessage);
	Task<bool> StopPID(PIDMessage sendMessage);
    /// <summary>
    /// Each wait reports its outcome through an Action&lt;bool&gt;; only this one also reports
    /// float progress.
    /// </summary>
    void WaitForQueueEmpty(Action<float> progressCallback, Action<bool> callback, int timeout_ms = 0);
    void WaitForValueQueueEmpty(Action<bool> callback, int timeout_ms = 0);
    void WaitForNotifyOnlyQueueEmpty(Action<bool> callback, int timeout_ms = 0);
	/// <summary>
	/// Firmware arrives as zip bytes with a temporary filename, while progress, errors and commands
	/// are reported as ints through separate callbacks.
	/// </summary>
	Task StartDFU(byte[] zipBytes, string tempFilename, Action<int> progressCallback, Action<int> errorCallback, Action<int> commandCallback, Action finishedCallback);
}
