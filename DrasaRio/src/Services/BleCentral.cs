/*
 * Finds a BLE device by name and signal strength, connects to it, looks up every characteristic
 * the current UUID set names and subscribes to those that notify or indicate. Each notification
 * goes through Notification to the raw-data tap, the four request queues, the CAN listener and the
 * PID callbacks. Requests are written in order by a SendReceiveQueue per characteristic pair,
 * which matches replies by notification and ends each request on reply, timeout, failed write or
 * lost link. State shared by all of this is _peripheral, Connected and CanSendCommands, set by
 * GetConnectedDevice and cleared by LinkDown, which also fails every waiting request. BleManager
 * must be set and Initialize called before the first GetConnectedDevice, because scanning and
 * connecting read both.
 */
using System.Diagnostics;
using System.Reactive.Linq;
using DrasaRio.Interfaces;
using DrasaRio.Models;
using Shiny.BluetoothLE;

namespace DrasaRio.Services;

/// <summary>
/// The app's BLE central: finds the device named by the UUID set, connects, subscribes to its
/// characteristics and carries requests and replies over them. One object serves the models
/// (Instance) and the view models (the IBleCentral the app registers).
/// </summary>
public class BleCentral : IBleCentral
{
    /// <summary>
    /// Created on the first read of Instance; the constructor is public, so other objects can exist
    /// beside it.
    /// </summary>
    private static BleCentral _instance;
    public static BleCentral Instance => _instance ??= new BleCentral();

    /// <summary>
    /// The radio to scan with; the app head sets it before the first search.
    /// </summary>
    public IBleManager BleManager { get; set; }

    // A timeout_ms of 0 on a send means this.
    private const int DefaultTimeout_ms = 5000;

    /// <summary>
    /// The peripheral of the current link, null after LinkDown; every read, write and queue worker
    /// goes through it.
    /// </summary>
    private IPeripheral _peripheral;
    /// <summary>
    /// Status and notify subscriptions of the current link, disposed together by LinkDown.
    /// </summary>
    private readonly List<IDisposable> _subscriptions = new();
    /// <summary>
    /// Set by Disconnect so that the Disconnected status it causes is not taken for an unexpected
    /// drop; cleared before each new connect.
    /// </summary>
    private bool _disconnecting;
    private string _statusMessage;

    /// <summary>
    /// One queue per characteristic pair, each with its own message type and its own order, so a
    /// blocking request on one does not hold back writes on another.
    /// </summary>
    private readonly SendReceiveQueue<CANMessage> _canQueue;
    private readonly SendReceiveQueue<ValueMessage> _valueQueue;
    private readonly SendReceiveQueue<VINMessage> _vinQueue;
    private readonly SendReceiveQueue<ValueMessage> _writeNotifyQueue;

    /// <summary>
    /// The single raw-data tap: Callback gets each notification whose bytes from Start equal
    /// Filter, or every notification when Filter is null.
    /// </summary>
    private (Action<byte[]> Callback, int Start, byte[] Filter)? _filteredData;
    /// <summary>
    /// Receives each notification of the main characteristic, parsed as a CANMessage.
    /// </summary>
    private Action<CANMessage> _canMessages;
    /// <summary>
    /// PID callbacks keyed by PIDKey; locked because Notification copies it while StartPID, StopPID
    /// and Disconnect change it.
    /// </summary>
    private readonly Dictionary<string, Action<PIDMessage>> _pids = new();
    // Set while StartDFU runs: the link drops and comes back on purpose.
    private DFUScript _dfu;

    public BleCentral()
    {
        // The characteristics are passed as lambdas because UUIDs is null here and replaced by
        // Initialize; each queue reads the current set when it writes or filters. The value queue
        // falls back to the main characteristic when the set has no value characteristic, and the
        // write-notify queue writes to one characteristic and listens on another.
        _canQueue = new SendReceiveQueue<CANMessage>(this, () => UUIDs.CharacteristicUUID, () => UUIDs.CharacteristicUUID,
            m => m.Bytes, d => { var m = new CANMessage(); m.Parse(d); return m; }, e => new CANMessage() { Error = e });
        _valueQueue = new SendReceiveQueue<ValueMessage>(this, () => UUIDs.CharacteristicValueUUID ?? UUIDs.CharacteristicUUID, () => UUIDs.CharacteristicValueUUID ?? UUIDs.CharacteristicUUID,
            m => m.Data, d => new ValueMessage() { Data = d }, e => new ValueMessage() { Error = e });
        _vinQueue = new SendReceiveQueue<VINMessage>(this, () => UUIDs.VINCharacteristicUUID, () => UUIDs.VINCharacteristicUUID,
            m => m.Data, d => new VINMessage() { Data = d }, e => new VINMessage() { Error = e });
        _writeNotifyQueue = new SendReceiveQueue<ValueMessage>(this, () => UUIDs.WriteOnlyCharacteristic, () => UUIDs.NotifyOnlyCharacteristic,
            m => m.Data, d => new ValueMessage() { Data = d }, e => new ValueMessage() { Error = e });
    }

    public IUUIDValues UUIDs { get; private set; }

    /// <summary>
    /// Every view model calls this: the first set of a device type is kept, so the characteristics
    /// found on it stay in place.
    /// </summary>
    public Task Initialize(IUUIDValues uuids)
    {
        // The set is replaced only when there is none yet or the device name differs; another
        // object with the same device name is ignored, so the UUIDValue objects that got
        // Characteristic and Disposable at connect stay the ones in use.
        if (UUIDs == null || UUIDs.DeviceName != uuids.DeviceName)
        {
            UUIDs = uuids;
        }
        return Task.CompletedTask;
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set
        {
            _statusMessage = value;
            // Raised on the setter's thread, for every status text including the ones
            // ConnectionStatus sets.
            OnStatusMessage?.Invoke(this, new StatusMessageArgs(value));
        }
    }

    public event EventHandler OnStartSearching;
    public event EventHandler<StatusMessageArgs> OnStatusMessage;
    public event EventHandler<BleStatusChangedArgs> OnConnectionStatusChanged;
    public Func<string, string, string, string, Task<bool>> Alert { get; set; }
    /// <summary>
    /// RSSI floor for a name match: a hit weaker than this is dropped unless its name contains the
    /// DFU device name.
    /// </summary>
    public int ProximityScanDistance { get; set; } = -100;
    /// <summary>
    /// How long a scan that does not stop at the first hit looks for the strongest device.
    /// </summary>
    public int InitialScanDelay { get; set; } = 2000;
    /// <summary>
    /// Set by GetConnectedDevice once the link and its characteristics are up; cleared by LinkDown.
    /// </summary>
    public bool Connected { get; set; }
    public bool CanSendCommands { get; set; }
    /// <summary>
    /// Set at each connect: the first byte of the version characteristic, or the major number of
    /// the firmware revision string.
    /// </summary>
    public int BleVersion { get; private set; }
    /// <summary>
    /// Set by ScanForDevice when the strongest hit's name contains DFUDeviceName.
    /// </summary>
    public bool WasDFUMode { get; set; }

    private void ConnectionStatus(string status)
    {
        StatusMessage = status;
        OnConnectionStatusChanged?.Invoke(this, new BleStatusChangedArgs(status));
    }

    /// <summary>
    /// Scans until a device whose name contains deviceNameContains is seen at ProximityScanDistance
    /// or closer (or the DFU target at any distance), or until continueProcessing(false) says stop.
    /// </summary>
    public async Task<IPeripheral> ScanForDevice(string deviceNameContains, Func<bool, bool> continueProcessing, Func<ScanResult, ScanResult> allowDeviceName)
    {
        // Filled by the scan callback and read by the polling loop below, so every access is under
        // a lock on the list.
        var hits = new List<ScanResult>();
        StatusMessage = $"Scanning for {deviceNameContains}";
        var stopwatch = Stopwatch.StartNew();
        using (BleManager.Scan().Subscribe(result =>
        {
            // Some devices give their name only in the advertisement's local name; hits with
            // neither name are ignored.
            var name = result.Peripheral.Name ?? result.AdvertisementData?.LocalName;
            if (name == null)
            {
                return;
            }
            // The DFU target is accepted at any signal strength and whatever deviceNameContains
            // is.
            bool dfu = UUIDs.DFUDeviceName != null && name.Contains(UUIDs.DFUDeviceName);
            if (!dfu && !(name.Contains(deviceNameContains) && result.Rssi >= ProximityScanDistance))
            {
                return;
            }
            // allowDeviceName may replace a hit or drop it by returning null; StartDFU uses it to
            // accept only the PLX by its exact name.
            if (allowDeviceName != null)
            {
                result = allowDeviceName(result);
            }
            if (result != null)
            {
                lock (hits)
                {
                    hits.Add(result);
                }
            }
        }))
        {
            // continueProcessing(false) is polled every 50 ms and stops the scan when it returns
            // false. With hits present the loop ends at once if StopScanOnFound is set, otherwise
            // once InitialScanDelay has passed: with 2000 ms, a hit at 300 ms waits until 2000 ms
            // so stronger devices can still be seen.
            while (continueProcessing(false))
            {
                lock (hits)
                {
                    if (hits.Count > 0 && (UUIDs.StopScanOnFound || stopwatch.ElapsedMilliseconds >= InitialScanDelay))
                    {
                        break;
                    }
                }
                await Task.Delay(50);
            }
        }
        // Disposing the subscription ends the callback; StopScan then stops the radio scan itself.
        BleManager.StopScan();

        ScanResult found;
        lock (hits)
        {
            // The strongest hit wins: a device at -60 is taken over one at -75.
            found = hits.OrderByDescending(h => h.Rssi).FirstOrDefault();
        }
        if (found == null)
        {
            return null;
        }
        // Tells the caller the device found is the bootloader target rather than the normal
        // device.
        WasDFUMode = UUIDs.DFUDeviceName != null && found.Peripheral.Name.Contains(UUIDs.DFUDeviceName);
        StatusMessage = $"Found {found.Peripheral.Name} RSSI {found.Rssi}";
        return found.Peripheral;
    }

    /// <summary>
    /// Returns the connected device, or scans (deviceNameContains null means the UUID set's device
    /// name), connects and sets up its characteristics.
    /// </summary>
    public async Task<IPeripheral> GetConnectedDevice(string deviceNameContains, Func<bool, bool> continueProcessing, Func<ScanResult, ScanResult> allowDeviceName = null)
    {
        // An existing link is reused without scanning again.
        if (Connected && _peripheral != null)
        {
            return _peripheral;
        }

        var peripheral = await ScanForDevice(deviceNameContains ?? UUIDs.DeviceName, continueProcessing, allowDeviceName);
        if (peripheral == null)
        {
            return null;
        }

        // Cleared so that a drop of this new link is noticed by PeripheralStatusChanged.
        _disconnecting = false;
        _peripheral = peripheral;
        // Subscribed before Connect, so each status change of this link reaches
        // PeripheralStatusChanged.
        _subscriptions.Add(peripheral.WhenStatusChanged().Subscribe(PeripheralStatusChanged));
        peripheral.Connect(new ConnectionConfig(false));
        // continueProcessing(true) marks the connect phase; when it returns false the half-open
        // link is torn down through Disconnect and null is returned.
        while (peripheral.Status != ConnectionState.Connected)
        {
            if (!continueProcessing(true))
            {
                Disconnect();
                return null;
            }
            await Task.Delay(50);
        }
        Connected = true;
        ConnectionStatus("Connected");

        // True once any characteristic found has CanSendCommandsTrigger set.
        bool canSendCommands = false;
        var notifying = new Dictionary<string, IDisposable>();
        // Null entries are skipped, so a UUID set names only the characteristics its device has.
        foreach (var uuidValue in new[] { UUIDs.CharacteristicUUID, UUIDs.CharacteristicValueUUID, UUIDs.VersionCharacteristicUUID, UUIDs.VINCharacteristicUUID, UUIDs.PIDCharacteristicUUID, UUIDs.WriteOnlyCharacteristic, UUIDs.NotifyOnlyCharacteristic, UUIDs.SecuritySeedCharacteristicUUID, UUIDs.SecurityKeyCharacteristicUUID })
        {
            if (uuidValue == null)
            {
                continue;
            }
            try
            {
                // Stored on the UUIDValue object itself, which the queues and later reads go
                // through.
                uuidValue.Characteristic = await peripheral.GetCharacteristic(UUIDs.ServiceUUID.UUID, uuidValue.UUID).FirstAsync();
            }
            catch (Exception ex)
            {
                // One missing characteristic is reported and skipped; the connect goes on without
                // it.
                StatusMessage = $"Characteristic {uuidValue.UUID} not found: {ex.Message}";
                continue;
            }
            // Only characteristics that notify or indicate are subscribed; each notification
            // reaches Notification with its UUID.
            if ((uuidValue.Characteristic.Properties & (CharacteristicProperties.Notify | CharacteristicProperties.Indicate)) != 0)
            {
                // Two entries may name one characteristic: it is subscribed once.
                if (!notifying.TryGetValue(uuidValue.UUID, out var disposable))
                {
                    // Copied to a local so the lambda routes notifications under this UUID.
                    string uuid = uuidValue.UUID;
                    disposable = peripheral.NotifyCharacteristic(UUIDs.ServiceUUID.UUID, uuid, uuidValue.UseIndicateIfAvailable)
                        .Subscribe(result => Notification(uuid, result.Data));
                    notifying[uuid] = disposable;
                    _subscriptions.Add(disposable);
                }
                uuidValue.Disposable = disposable;
            }
            // Counted only for characteristics that were found, since a failed lookup continues
            // before this.
            canSendCommands |= uuidValue.CanSendCommandsTrigger;
        }

        if (UUIDs.VersionCharacteristicUUID?.Characteristic != null)
        {
            var version = await FirmwareVersion();
            // 0 when the read gives no bytes.
            BleVersion = version != null && version.Length > 0 ? version[0] : 0;
        }
        else
        {
            // No version characteristic in the UUID set: the major number of the BLE chip's
            // firmware revision (Device Information service, 180A / 2A26), 0 if it has none.
            var revision = await peripheral.ReadCharacteristic("0000180A-0000-1000-8000-00805F9B34FB", "00002A26-0000-1000-8000-00805F9B34FB")
                .Select(result => System.Text.Encoding.ASCII.GetString(result.Data)).Catch(Observable.Return("0")).FirstAsync();
            // A revision of "2.1.0" gives 2; a failed read gives "0" and so 0; text that is not a
            // number also gives 0.
            BleVersion = int.TryParse(revision.Split('.')[0], out int major) ? major : 0;
        }

        // Connected is checked again because a drop during the characteristic setup clears it
        // through LinkDown.
        if (canSendCommands && Connected)
        {
            CanSendCommands = true;
            // The PLX back after a DFU goes on with the update, not the device start-up.
            if (_dfu == null)
            {
                ConnectionStatus("CanSendCommands");
            }
        }
        return peripheral;
    }

    /// <summary>
    /// Runs for each status change of the link subscribed in GetConnectedDevice.
    /// </summary>
    private void PeripheralStatusChanged(ConnectionState state)
    {
        // A link that drops without Disconnect being called starts a new search, except within a
        // DFU, where StartDFU connects again.
        if (state == ConnectionState.Disconnected && Connected && !_disconnecting)
        {
            LinkDown();
            if (_dfu == null)
            {
                // Raised on a pool thread, outside the status callback.
                Task.Run(() => OnStartSearching?.Invoke(this, EventArgs.Empty));
            }
        }
    }

    /// <summary>
    /// _disconnecting is set first so the Disconnected status caused by CancelConnection is not
    /// treated as a drop; LinkDown is called directly instead.
    /// </summary>
    public void Disconnect(bool forceResetVariables = false)
    {
        _disconnecting = true;
        if (BleManager?.IsScanning ?? false)
        {
            BleManager.StopScan();
        }
        _peripheral?.CancelConnection();
        // Only with forceResetVariables are the raw-data tap, CAN listener and PID callbacks
        // dropped; otherwise they stay for the next link.
        if (forceResetVariables)
        {
            StopFilteredData();
            ReceiveCANMessages(null);
            lock (_pids)
            {
                _pids.Clear();
            }
        }
        LinkDown();
    }

    /// <summary>
    /// Subscriptions and _peripheral are always cleared; the rest runs once per link, since
    /// Connected guards it, so a second call fails no queue again.
    /// </summary>
    private void LinkDown()
    {
        foreach (var subscription in _subscriptions)
        {
            subscription.Dispose();
        }
        _subscriptions.Clear();
        _peripheral = null;
        if (!Connected)
        {
            return;
        }
        Connected = false;
        CanSendCommands = false;
        // Each queue ends every waiting and queued request with an Error message and drops its
        // current worker.
        _canQueue.Fail("Disconnected");
        _valueQueue.Fail("Disconnected");
        _vinQueue.Fail("Disconnected");
        _writeNotifyQueue.Fail("Disconnected");
        ConnectionStatus("Disconnected");
    }

    /// <summary>
    /// Dispatches each notification to every consumer in turn; each checks the UUID itself where it
    /// needs to.
    /// </summary>
    private void Notification(string uuid, byte[] data)
    {
        if (data == null)
        {
            return;
        }

        // Read once into a local so a StopFilteredData during the check cannot change what is
        // used.
        var filteredData = _filteredData;
        // With Start 2 and Filter {0x10, 0x20}, a notification needs at least 4 bytes and bytes 2
        // and 3 equal to 0x10 and 0x20; a shorter one is not passed on.
        if (filteredData != null && (filteredData.Value.Filter == null ||
            (data.Length >= filteredData.Value.Start + filteredData.Value.Filter.Length && data.Skip(filteredData.Value.Start).Take(filteredData.Value.Filter.Length).SequenceEqual(filteredData.Value.Filter))))
        {
            filteredData.Value.Callback(data);
        }

        // A queue ignores notifications that are not from its notify characteristic.
        _canQueue.Notification(uuid, data);
        _valueQueue.Notification(uuid, data);
        _vinQueue.Notification(uuid, data);
        _writeNotifyQueue.Notification(uuid, data);

        if (uuid == UUIDs.CharacteristicUUID?.UUID && _canMessages != null)
        {
            var canMessage = new CANMessage();
            canMessage.Parse(data);
            _canMessages(canMessage);
        }

        // PID notifications come from the PID characteristic, or the main one when the set has
        // none.
        if (uuid == (UUIDs.PIDCharacteristicUUID ?? UUIDs.CharacteristicUUID)?.UUID)
        {
            List<Action<PIDMessage>> pids;
            lock (_pids)
            {
                // Copied under the lock and called outside it, so a callback may start or stop
                // PIDs.
                pids = _pids.Values.ToList();
            }
            foreach (var pid in pids)
            {
                pid(new PIDMessage() { Data = data });
            }
        }
    }

    /// <summary>
    /// Null when there is no link or the set has no version characteristic.
    /// </summary>
    public async Task<byte[]> FirmwareVersion()
    {
        if (_peripheral == null || UUIDs.VersionCharacteristicUUID == null)
        {
            return null;
        }
        var result = await _peripheral.ReadCharacteristic(UUIDs.ServiceUUID.UUID, UUIDs.VersionCharacteristicUUID.UUID).FirstAsync();
        return result.Data;
    }

    /// <summary>
    /// False when commands cannot be sent yet or the queue has no write characteristic; true only
    /// means queued, and the reply arrives through callback.
    /// </summary>
    public bool SendReceive(Func<CANMessage, int> callback, CANMessage sendMessage, int timeout_ms = 0, bool blockUntilCallback = true)
    {
        return CanSendCommands && _canQueue.Add(new SendReceiveQueueItem<CANMessage>(callback, sendMessage, timeout_ms, blockUntilCallback));
    }

    public bool SendReceiveValue(Func<ValueMessage, int> callback, ValueMessage sendMessage, int timeout_ms = 0, bool blockUntilCallback = true)
    {
        return CanSendCommands && _valueQueue.Add(new SendReceiveQueueItem<ValueMessage>(callback, sendMessage, timeout_ms, blockUntilCallback));
    }

    public bool SendReceiveVIN(Func<VINMessage, int> callback, VINMessage sendMessage, int timeout_ms = 0, bool blockUntilCallback = true)
    {
        return CanSendCommands && _vinQueue.Add(new SendReceiveQueueItem<VINMessage>(callback, sendMessage, timeout_ms, blockUntilCallback));
    }

    public bool SendReceiveWriteNotify(Func<ValueMessage, int> callback, ValueMessage sendMessage, int timeout_ms = 0, bool blockUntilCallback = true)
    {
        return CanSendCommands && _writeNotifyQueue.Add(new SendReceiveQueueItem<ValueMessage>(callback, sendMessage, timeout_ms, blockUntilCallback));
    }

    public async Task<ValueMessage> ReadSeedCharacteristic()
    {
        try
        {
            // Any failure, including having no link, comes back as a message with Error set rather
            // than an exception.
            var result = await _peripheral.ReadCharacteristic(UUIDs.ServiceUUID.UUID, UUIDs.SecuritySeedCharacteristicUUID.UUID).FirstAsync();
            return new ValueMessage() { Data = result.Data };
        }
        catch (Exception ex)
        {
            return new ValueMessage() { Error = ex.Message };
        }
    }

    public async Task<bool> WriteKeyCharacteristic(ValueMessage sendMessage)
    {
        try
        {
            // Written with a response; failures are reported in StatusMessage and as false.
            await _peripheral.WriteCharacteristic(UUIDs.ServiceUUID.UUID, UUIDs.SecurityKeyCharacteristicUUID.UUID, sendMessage.Data).FirstAsync();
            return true;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Write key failed: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// One slot: each call replaces the previous one.
    /// </summary>
    public void StartFilteredData(Action<byte[]> callback, int filterStartIndex = 0, byte[] filter = null)
    {
        // A later call replaces filter and callback; StopFilteredData clears them.
        _filteredData = (callback, filterStartIndex, filter);
    }

    public void StopFilteredData()
    {
        _filteredData = null;
    }

    public void ReceiveCANMessages(Action<CANMessage> callback)
    {
        _canMessages = callback;
    }

    /// <summary>
    /// Hex of every byte but the last, so start and stop frames that differ only in that last byte
    /// share a key: {0x01, 0x0C, 0x01} gives "01-0C".
    /// </summary>
    private static string PIDKey(PIDMessage message) => BitConverter.ToString(message.Data, 0, message.Data.Length - 1);

    /// <summary>
    /// Writes the PID frame (its last byte starts the repeat) and hands every notification to
    /// callback until StopPID.
    /// </summary>
    public async Task<bool> StartPID(Action<PIDMessage> callback, PIDMessage sendMessage)
    {
        if (!CanSendCommands || sendMessage?.Data == null)
        {
            return false;
        }
        lock (_pids)
        {
            // The same PID started twice keeps only the later callback.
            _pids[PIDKey(sendMessage)] = callback;
        }
        return await WritePID(sendMessage);
    }

    public async Task<bool> StopPID(PIDMessage sendMessage)
    {
        if (sendMessage?.Data == null)
        {
            return false;
        }
        lock (_pids)
        {
            _pids.Remove(PIDKey(sendMessage));
        }
        // The callback is removed even when commands cannot be sent; the stop frame is written
        // only when they can.
        return CanSendCommands && await WritePID(sendMessage);
    }

    private async Task<bool> WritePID(PIDMessage message)
    {
        try
        {
            // The PID frame goes to the PID characteristic, or the main one when the set has none.
            await _peripheral.WriteCharacteristic(UUIDs.ServiceUUID.UUID, (UUIDs.PIDCharacteristicUUID ?? UUIDs.CharacteristicUUID).UUID, message.Data).FirstAsync();
            return true;
        }
        catch (Exception ex)
        {
            StatusMessage = $"PID write failed: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Reports progress and the result on a background task; returns at once.
    /// </summary>
    public void WaitForQueueEmpty(Action<float> progressCallback, Action<bool> callback, int timeout_ms = 0)
    {
        _canQueue.WaitForEmpty(progressCallback, callback, timeout_ms);
    }

    public void WaitForValueQueueEmpty(Action<bool> callback, int timeout_ms = 0)
    {
        _valueQueue.WaitForEmpty(null, callback, timeout_ms);
    }

    public void WaitForNotifyOnlyQueueEmpty(Action<bool> callback, int timeout_ms = 0)
    {
        _writeNotifyQueue.WaitForEmpty(null, callback, timeout_ms);
    }

    /// <summary>
    /// Nordic secure DFU of the BLE chip: the PLX is asked over its buttonless characteristic to
    /// restart in its bootloader, the DFU target that comes up is sent the init packet and the
    /// image, then the PLX is connected again. Ends once all of that is over or has failed.
    /// </summary>
    public async Task StartDFU(byte[] zipBytes, string tempFilename, Action<int> progressCallback, Action<int> errorCallback, Action<int> commandCallback, Action finishedCallback)
    {
        // Kept so the PLX can be found by name once the update is over.
        string plxName = _peripheral.Name;
        // true: the image was sent or refused (the script then calls finished); false: failed.
        var ended = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Setting _dfu here keeps PeripheralStatusChanged from starting a search when the PLX
        // drops, and keeps the reconnects below from raising the CanSendCommands status.
        var dfu = _dfu = new DFUScript(status => StatusMessage = status,
            (service, characteristic, bytes, withResponse, written) => _peripheral.WriteCharacteristic(service, characteristic, bytes, withResponse)
                .Subscribe(_ => written(characteristic), ex => written(ex.ToString())),
            (seconds, then) => Task.Delay(TimeSpan.FromSeconds(seconds)).ContinueWith(_ => then()),
            error => StatusMessage = error);
        // Both error and finished complete ended, and TrySetResult lets only the first outcome
        // count.
        Action<int> error = code => { errorCallback?.Invoke(code); ended.TrySetResult(false); };
        Action finished = () => ended.TrySetResult(true);

        // Added to _subscriptions so the PLX's link loss disposes it with the rest.
        _subscriptions.Add(_peripheral.NotifyCharacteristic(dfu.DFUService, dfu.DFUButtonlessCharacteristic).Subscribe(result => dfu.DFUButtonlessCallback(result.Data)));
        // First run, on the PLX with the zip; the second run below on the DFU target gets null.
        dfu.Start(zipBytes, tempFilename, progressCallback, error, commandCallback, finished);
        // The PLX drops the link as it restarts in its bootloader.
        while (Connected && !ended.Task.IsCompleted)
        {
            await Task.Delay(50);
        }
        // If ended completed before the link dropped, nothing is reconnected.
        if (!ended.Task.IsCompleted)
        {
            // The DFU target gets 30 seconds to be found and connected.
            var until = DateTime.UtcNow.AddSeconds(30);
            if (await GetConnectedDevice(UUIDs.DFUDeviceName, _ => DateTime.UtcNow < until) == null)
            {
                error(-1);
            }
            else
            {
                // Control notifications are subscribed and the link's MTU is passed before the
                // second Start.
                _subscriptions.Add(_peripheral.NotifyCharacteristic(dfu.DFUService, dfu.DFUControlCharacteristic).Subscribe(result => dfu.DFUControlCallback(result.Data)));
                dfu.MTU = _peripheral.Mtu;
                dfu.Start(null, tempFilename, progressCallback, error, commandCallback, finished);
            }
            // Waits, without a limit, for the script to finish or fail.
            await ended.Task;
            // The target restarts as the PLX: that PLX is taken, never the target.
            Disconnect();
            // A fresh 30 seconds to find the PLX again; the result of that connect is not checked.
            until = DateTime.UtcNow.AddSeconds(30);
            // Hits named otherwise are dropped by returning null, so the DFU target is not taken
            // even if it is still advertising.
            await GetConnectedDevice(plxName, _ => DateTime.UtcNow < until, result => result.Peripheral.Name == plxName ? result : null);
        }
        // Cleared only after the reconnect; finishedCallback then runs whether the update worked
        // or not.
        _dfu = null;
        finishedCallback?.Invoke();
    }

    /// <summary>
    /// Requests to one characteristic, written in order. Each reply notification goes to every
    /// request still listening; a callback returns -1 when done, 0 to keep listening, and gets a
    /// message with Error set when its timeout passes. A blocking request holds back the next
    /// write until it is done.
    /// </summary>
    private class SendReceiveQueue<T>
    {
        /// <summary>
        /// One request awaiting replies; Done completes once, when the request ends.
        /// </summary>
        private class Listener
        {
            public SendReceiveQueueItem<T> Item;
            public TaskCompletionSource Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        private readonly BleCentral _central;
        private readonly Func<UUIDValue> _writeUUID;
        private readonly Func<UUIDValue> _notifyUUID;
        private readonly Func<T, byte[]> _toBytes;
        private readonly Func<byte[], T> _fromBytes;
        private readonly Func<string, T> _error;
        private readonly Queue<SendReceiveQueueItem<T>> _queue = new();
        private readonly List<Listener> _listeners = new();
        /// <summary>
        /// True while a worker runs, so Add starts at most one at a time per generation.
        /// </summary>
        private bool _working;
        /// <summary>
        /// Raised by Fail; a worker started under an older value stops at its next check.
        /// </summary>
        private int _generation;

        public SendReceiveQueue(BleCentral central, Func<UUIDValue> writeUUID, Func<UUIDValue> notifyUUID, Func<T, byte[]> toBytes, Func<byte[], T> fromBytes, Func<string, T> error)
        {
            _central = central;
            _writeUUID = writeUUID;
            _notifyUUID = notifyUUID;
            _toBytes = toBytes;
            _fromBytes = fromBytes;
            _error = error;
        }

        /// <summary>
        /// False only when the set has no write characteristic; otherwise the item is queued and a
        /// worker is started if none runs.
        /// </summary>
        public bool Add(SendReceiveQueueItem<T> item)
        {
            if (_writeUUID() == null)
            {
                return false;
            }
            lock (_queue)
            {
                _queue.Enqueue(item);
                if (!_working)
                {
                    _working = true;
                    int generation = _generation;
                    Task.Run(() => Work(generation));
                }
            }
            return true;
        }

        /// <summary>
        /// Counts the item being sent as well as those waiting, so 0 means all are done.
        /// </summary>
        private int Count
        {
            get
            {
                lock (_queue)
                {
                    return _queue.Count + (_working ? 1 : 0);
                }
            }
        }

        // generation: Fail empties the queue and starts a new one; a worker of an older one stops.
        private async Task Work(int generation)
        {
            while (true)
            {
                SendReceiveQueueItem<T> item;
                lock (_queue)
                {
                    if (generation != _generation)
                    {
                        return;
                    }
                    // The worker clears _working under the same lock Add checks, so an item added
                    // now starts a new worker.
                    if (_queue.Count == 0)
                    {
                        _working = false;
                        return;
                    }
                    item = _queue.Dequeue();
                }

                // Items without a callback are written only, with no listener and no timeout.
                Listener listener = null;
                if (item.Callback != null)
                {
                    // Registered before the write so a reply that arrives at once is not missed.
                    listener = new Listener() { Item = item };
                    lock (_listeners)
                    {
                        _listeners.Add(listener);
                    }
                    // A timeout of 0 becomes 5000 ms; 300 stays 300. The timer starts before the
                    // write and is not cancelled; once the request is done its Deliver does
                    // nothing.
                    int timeout_ms = item.Timeout_ms == 0 ? DefaultTimeout_ms : item.Timeout_ms;
                    _ = Task.Delay(timeout_ms).ContinueWith(_ => Deliver(listener, _error("Timeout"), true));
                }

                try
                {
                    // A missing link fails here and is handled like any failed write.
                    var peripheral = _central._peripheral;
                    await peripheral.WriteCharacteristic(_central.UUIDs.ServiceUUID.UUID, _writeUUID().UUID, _toBytes(item.SendMessage)).FirstAsync();
                }
                catch (Exception ex)
                {
                    _central.StatusMessage = $"Write failed: {ex.Message}";
                    if (listener != null)
                    {
                        // A failed write ends the request with an Error message instead of waiting
                        // for the timeout.
                        Deliver(listener, _error($"Write failed: {ex.Message}"), true);
                    }
                }

                // Without BlockUntilCallback the next item is written at once and this listener
                // keeps getting notifications beside it.
                if (listener != null && item.BlockUntilCallback)
                {
                    await listener.Done.Task;
                }
            }
        }

        /// <summary>
        /// Every listener gets every notification on the notify characteristic, so a callback must
        /// recognise its own reply and return 0 for others.
        /// </summary>
        public void Notification(string uuid, byte[] data)
        {
            if (uuid != _notifyUUID()?.UUID)
            {
                return;
            }
            List<Listener> listeners;
            lock (_listeners)
            {
                listeners = _listeners.ToList();
            }
            foreach (var listener in listeners)
            {
                // Each listener gets its own message built from the bytes.
                Deliver(listener, _fromBytes(data), false);
            }
        }

        // last: the request ends whatever the callback returns (timeout, failed write, link lost).
        private void Deliver(Listener listener, T message, bool last)
        {
            // Locked per listener so a timeout and a notification cannot run its callback at the
            // same time; after Done, later calls return at once.
            lock (listener)
            {
                if (listener.Done.Task.IsCompleted)
                {
                    return;
                }
                int result;
                try
                {
                    result = listener.Item.Callback(message);
                }
                catch (Exception ex)
                {
                    _central.StatusMessage = $"Reply callback failed: {ex.Message}";
                    // A callback that throws ends its request.
                    result = -1;
                }
                // Any non-zero result ends the request, as does a last delivery whatever the
                // callback returns.
                if (result != 0 || last)
                {
                    lock (_listeners)
                    {
                        _listeners.Remove(listener);
                    }
                    listener.Done.TrySetResult();
                }
            }
        }

        /// <summary>
        /// The link is gone: every request waiting or queued gets a reply with Error set.
        /// </summary>
        public void Fail(string error)
        {
            // The generation change lets a worker waiting on Done return once Deliver completes
            // that listener below.
            List<SendReceiveQueueItem<T>> queued;
            lock (_queue)
            {
                queued = _queue.ToList();
                _queue.Clear();
                _working = false;
                _generation++;
            }
            List<Listener> listeners;
            lock (_listeners)
            {
                listeners = _listeners.ToList();
            }
            // Queued items with callbacks get a temporary listener, so they too receive Error
            // although they were never written.
            foreach (var listener in listeners.Concat(queued.Where(i => i.Callback != null).Select(i => new Listener() { Item = i })))
            {
                Deliver(listener, _error(error), true);
            }
        }

        /// <summary>
        /// Reports the share sent while the queue drains, then true once nothing is queued or
        /// being sent; false if timeout_ms (0 = no limit) passes first.
        /// </summary>
        public void WaitForEmpty(Action<float> progressCallback, Action<bool> callback, int timeout_ms)
        {
            // Polls Count every 10 ms on a pool thread. Progress uses the count at the start: with
            // 4 at the start and 1 left it reports 0.75; Math.Max keeps an empty queue from
            // dividing by zero.
            Task.Run(async () =>
            {
                var stopwatch = Stopwatch.StartNew();
                int start = Math.Max(Count, 1);
                while (Count > 0)
                {
                    progressCallback?.Invoke(1f - (float)Count / start);
                    if (timeout_ms > 0 && stopwatch.ElapsedMilliseconds >= timeout_ms)
                    {
                        callback?.Invoke(false);
                        return;
                    }
                    await Task.Delay(10);
                }
                progressCallback?.Invoke(1f);
                callback?.Invoke(true);
            });
        }
    }
}
