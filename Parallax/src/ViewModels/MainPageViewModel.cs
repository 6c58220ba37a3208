/*
 * Drives the main page of a MAUI app that finds a Bluetooth module, brings it up, and decides
 * whether the app can show its feature views or must first run a module update. StartSearching
 * arms a timeout watchdog and asks BleCentral for a device. When the state handler later sees
 * "CanSendCommands", it initializes the device, checks the stored template file and saved app
 * version, and reads device info and the VIN; then it either loads the feature list and opens the
 * main menu or prompts for an update. The class also owns the page's overlay state: message boxes,
 * busy indicator, app log, license, web view and the back and info commands. Many visibility
 * properties are computed from other flags, so setters and RefreshConnectionProperties re-raise
 * them by name.
 */
using CANDeviceLibrary;
using CANDeviceLibrary.Interfaces;
using SelnoVia;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Parallax.Helpers;
using Parallax.Models;
using Parallax.Views;
using DrasaRio.Models;
using TelviRen.Services;
using Shiny.BluetoothLE;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace Parallax.ViewModels;

public class MainPageViewModel : BaseViewModel
{
    /// <summary>
    /// Overwritten by every construction, so Instance is the most recently built view model;
    /// members here such as ShowFeatureUpdateMessage and StartSearching reach the page state
    /// through it.
    /// </summary>
    private static MainPageViewModel _instance;

    public static MainPageViewModel Instance
    {
        get { return _instance; }
    }

    public bool GoingToSleep;
    /// <summary>
    /// Read in two places below: while it is unset, a successfully read template is always
    /// re-parsed, and device information for the Aux index is requested only when it is set.
    /// </summary>
    public bool ResumeFromSleepOk;

    private bool _tutorialIsShowing;
    private bool _noDeviceConnectedView;
    private bool _showMainMenu;
    private bool _showVINLocking;
    private string _vinLockMessageTop;
    private string _vinLockMessageBottom;
    private string _vinLockButtonText;
    private ICommand _vinLockCommand;
    private ICommand _vinLockCancelCommand;
    private bool _showWebView;
    private bool _isDemoMode;
    private bool _isVehicleNotSupportedMode;
    private bool _showIxravoUpdate;
    private bool _showMessageBox;
    private bool _showOptionPickerDialog;
    private bool _showAppLogs;
    private string _licenseAgreementText;
    private bool _showLicenseAgreement;
    private bool _showInformationView;
    private float _messageBoxTimeoutProgress;
    private bool _showMessageBoxTimeoutProgress;
    private string _messageBoxTitle;
    private Color _messageBoxTitleColor;
    private bool _messageBoxFinished;
    private bool _busyIndicator;
    private ICommand _busyLogsCommand;
    private Task _simulatedGraphData;
    private ICommand _backCommand;
    private ICommand _infoCommand;
    private Models.VehicleType _vehicleType;

    /// <summary>
    /// Values written to Parallax.DeviceIndex to choose which unit the following requests go to;
    /// Main is 0 and Aux is 1.
    /// </summary>
    protected enum DeviceIndex
    {
        Main = 0,
        Aux
    }

    public MainPageViewModel()
    {
        // Checked before _instance is replaced, so only the first instance subscribes to the
        // BleCentral events and later instances do not add duplicate handlers.
        bool instanceAlreadyCreated = _instance != null;
        _instance = this;

        DeviceDisplay.KeepScreenOn = true;

        // XT is static and rebuilt on each construction; its MainIDs and AuxIDs supply the
        // identifiers registered just below.
        XT = new DrasaRio.Models.ParallaxDevice(BleCentral);

        Parallax = new PCPDevice();

        Parallax.RequiresDisconnectForSwitchDevice = false;

        // Clearing first keeps the lists from growing when the constructor runs again. Afterwards
        // there are two transmit addresses, the request IDs for main then aux, and two receive
        // addresses, the matching response IDs.
        Parallax.ClearTxAddresses();
        Parallax.ClearRxAddresses();
        Parallax.AddTxAddress((uint)XT.MainIDs[(int)PCPDevice.AddressIndex.Request]);
        Parallax.AddTxAddress((uint)XT.AuxIDs[(int)PCPDevice.AddressIndex.Request]);
        Parallax.AddRxAddress((uint)XT.MainIDs[(int)PCPDevice.AddressIndex.Response]);
        Parallax.AddRxAddress((uint)XT.AuxIDs[(int)PCPDevice.AddressIndex.Response]);

        // Each unit setting gets its own preference key, and LoadPreference must follow so the
        // stored choice replaces the default before any view reads it.
        PressureSetting = new TelviRen.Models.Pressure() { PreferenceName = "PressureSetting" };
        TemperatureSetting = new TelviRen.Models.Temperature() { PreferenceName = "TemperatureSetting" };
        DistanceSetting = new TelviRen.Models.Distance() { PreferenceName = "DistanceSetting" };
        SpeedSetting = new TelviRen.Models.Speed() { PreferenceName = "SpeedSetting" };
        LiquidSetting = new TelviRen.Models.Liquid() { PreferenceName = "LiquidSetting" };

        PressureSetting.LoadPreference();
        TemperatureSetting.LoadPreference();
        DistanceSetting.LoadPreference();
        SpeedSetting.LoadPreference();
        LiquidSetting.LoadPreference();
        if (!instanceAlreadyCreated)
        {
            BleCentral.OnStartSearching += BleCentral_OnStartSearching;
            BleCentral.OnStatusMessage += BleCentral_OnStatusMessage;
        }

        BleCentral.WasDFUMode = false;

        // Unlike the BleCentral handlers above, this subscription is made by every instance.
        OnStateChanged += MainPageViewModel_OnStateChanged;

        InfoCommand = new Command(DefaultInfoCommand);

        // Builds the email body by joining every log line with CRLF. An empty address shows a
        // one-button box instead, and send failures are reported through StatusMessage rather than
        // a dialog.
        LogSendCommand = new Command(async () =>
        {
            if (!string.IsNullOrEmpty(LogEmailAddress))
            {
                try
                {
                    var toRecipients = new List<string>();
                    toRecipients.Add(LogEmailAddress);
                    string strMessage = "";
                    foreach (string str in StatusMessageList)
                    {
                        strMessage += str + "\r\n";
                    }

                    var message = new Microsoft.Maui.ApplicationModel.Communication.EmailMessage
                    {
                        Subject = "App Logs",
                        Body = strMessage,
                        To = toRecipients
                    };
                    await Microsoft.Maui.ApplicationModel.Communication.Email.ComposeAsync(message);

                }
                catch (FeatureNotSupportedException fbsEx)
                {
                    StatusMessage = "Email not supported on this phone: " + fbsEx.Message;
                }
                catch (Exception ex)
                {
                    StatusMessage = "Error trying to email app logs: " + ex.Message;
                }
            }
            else
            {
                MessageBox("Email", "Please enter a valid email address", "", "OK", null, null);
            }
        });
        // The log list raises no change notification of its own, so clearing it must be followed
        // by a property-changed event for the bound list name.
        LogClearCommand = new Command(() =>
        {
            StatusMessageList.Clear();
            SafePropertyChanged("ObservableStatusMessageList");
        });

        LogCloseCommand = new Command(() =>
        {
            ShowAppLogs = false;
        });

        SafePropertyChanged("LogSendCommand");
        SafePropertyChanged("LogClearCommand");
        SafePropertyChanged("LogCloseCommand");

        // Lets the user leave the busy overlay to look at the log; BusyIndicator is cleared first
        // so the spinner does not cover the log view.
        BusyLogsCommand = new Command(() =>
        {
            BusyIndicator = false;
            ShowAppLogs = true;
        });
        SafePropertyChanged("BusyLogsCommand");
    }

    /// <summary>
    /// Detaches the BleCentral handlers when this object is finalized, provided BleCentral is set.
    /// </summary>
    ~MainPageViewModel()
    {
        if (BleCentral != null)
        {
            BleCentral.OnStartSearching -= BleCentral_OnStartSearching;
            BleCentral.OnStatusMessage -= BleCentral_OnStatusMessage;
        }
    }

    /// <summary>
    /// The append is marshalled to the main thread because the log list is bound to the UI.
    /// </summary>
    private void BleCentral_OnStatusMessage(object sender, StatusMessageArgs e)
    {
        MainThread.InvokeOnMainThreadAsync(new System.Action(() =>
        {
            string sTemp = e.Message;

            if (StatusMessageList == null)
                StatusMessageList = new List<string>();

            // The first entry is stored without a timestamp; every later entry gets a local time
            // prefix with millisecond precision.
            if (StatusMessageList.Count > 0)
            {
                sTemp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " - " + sTemp;
            }

            // One entry is trimmed before adding, so once full the list holds 1001 lines: at 1001
            // one is removed and one added, while at 1000 nothing is removed.
            if (StatusMessageList.Count > 1000)
            {
                StatusMessageList.RemoveAt(0);
            }

            Console.WriteLine(sTemp);
            StatusMessageList.Add(sTemp);

            // Case-sensitive substring match. Any message containing "Disconnect" ends demo mode,
            // clears VINLocked so VINLockGood and ShowViews are recomputed, and hides an open
            // message box.
            if (e.Message.Contains("Disconnect"))
            {
                IsDemoMode = false;
                VINLocked = "";
                ShowMessageBox = false;
            }
        }));
    }

    /// <summary>
    /// Lets the connection layer restart a search; StartSearching still does nothing while
    /// AllowSearching is false.
    /// </summary>
    private void BleCentral_OnStartSearching(object? sender,
    System.EventArgs e)
    {
        StartSearching();
    }

    /// <summary>
    /// Gate for StartSearching; LicenseAcceptCommand sets it before starting the first search.
    /// </summary>
    public bool AllowSearching { get; set; }

    public string LogEmailAddress { get; set; }

    private void ReportStatus(string message)
    {
        StatusMessage = message;
    }

    /// <summary>
    /// Async void event handler: connection properties are refreshed for every state, but the
    /// start-up sequence runs only for "CanSendCommands".
    /// </summary>
    private async void MainPageViewModel_OnStateChanged(object sender, BleStatusChangedArgs e)
    {
        RefreshConnectionProperties();

        if (e.Status == "CanSendCommands")
        {
            // A 500 ms pause comes before start-up. Because the continuation is an async lambda,
            // ContinueWith yields a Task<Task>, and this await finishes when the lambda first
            // yields, not when the whole sequence ends.
            await Task.Delay(500).ContinueWith(async task =>
            {
                // Starts true and is cleared by any failed check below; a false value at the end
                // leads to the update prompt on the main thread.
                bool probablyUpToDate = true;
                var templatePresent = File.Exists(System.IO.Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, XmlFileName));

                // On the power-level main screen the power levels are hidden while the device is
                // brought up.
                if (MainViewViewModel.IsPowerLevelMainScreen)
                    MainViewViewModel.Instance.PowerLevelsIsVisible = false;

                // This is built as a delegate so the DFU path can hand it to IxravoUpdate to run
                // after the update. The normal path runs it directly.
                Func<System.Threading.Tasks.Task> newOnOpen = async () =>
                {
                    try
                    {
                        // Checked again here because, in the DFU path, this delegate runs only
                        // after IxravoUpdate, which may have changed the file.
                        templatePresent = File.Exists(System.IO.Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, XmlFileName));
                        BusyIndicator = true;
                        // InitializeAsync's progress text is routed into StatusMessage and so into
                        // the log. The timeout and the Main device index are set after it, so
                        // every following request uses them.
                        var result = await BaseViewModel.Parallax.InitializeAsync("", XT, (message) => { StatusMessage = message; });
                        BaseViewModel.Parallax.Timeout = 3500;
                        BaseViewModel.Parallax.DeviceIndex = (uint)DeviceIndex.Main;

                        if (templatePresent)
                        {
                            // A false Item1 is treated as a failed read and leads to the retry
                            // loop; parsing is skipped only when Item2 is true and
                            // ResumeFromSleepOk is set.
                            var correctAppVersion = await Models.Feature.ReadTemplate(XmlFileName);

                            if (correctAppVersion.Item1)
                            {
                                if (!correctAppVersion.Item2 || !ResumeFromSleepOk)
                                {
                                    var approved = await Models.Feature.ParseTemplate(XmlFileName);
                                    probablyUpToDate = approved;
                                    if (!probablyUpToDate)
                                    {
                                        StatusMessage = "Failed to parse template";
                                        await MessageBoxAsync("Error", "Failed to parse the existing template  at #1.", "", "", int.MaxValue);
                                    }
                                }
                            }
                            else
                            {
                                probablyUpToDate = false;
                                // Up to three more reads, 500 ms apart. A read that needs no
                                // parse, or whose parse is approved, ends the loop; a failed parse
                                // waits and tries again; if all three reads fail, probablyUpToDate
                                // stays false.
                                for (int i = 0; i < 3; i++)
                                {
                                    StatusMessage = "Retrying ReadTemplate";
                                    correctAppVersion = await Models.Feature.ReadTemplate(XmlFileName);
                                    if (correctAppVersion.Item1)
                                    {
                                        if (!correctAppVersion.Item2 || !ResumeFromSleepOk)
                                        {
                                            var approved = await Models.Feature.ParseTemplate(XmlFileName);
                                            probablyUpToDate = approved;
                                            if (!probablyUpToDate)
                                            {
                                                StatusMessage = "Failed to parse template";
                                                await MessageBoxAsync("Error", "Failed to parse the existing template at #2.", "", "", int.MaxValue);
                                                await Task.Delay(500);
                                                continue;
                                            }
                                        }
                                        break;
                                    }
                                    else
                                    {
                                        await Task.Delay(500);
                                    }
                                }

                                // Reached when no attempt produced a usable template.
                                if (!probablyUpToDate)
                                {
                                    StatusMessage = "SetMTA to template extension failed";
                                    await MessageBoxAsync("Error", "Failed to read the existing template.", "", "", int.MaxValue);
                                    if (!BleCentral.Connected)
                                        return;
                                }
                            }

                        }
                        else
                        {
                            // With no template file the update path is forced, and the prompt
                            // below uses the first-connection wording.
                            probablyUpToDate = false;
                        }

                        if (probablyUpToDate)
                        {
                            // On the first run, with no stored version, the current version is
                            // saved and the update check is still forced. A stored version that
                            // differs from the running one also forces it, and the stored value is
                            // not rewritten here.
                            string appVersion = Preferences.Get("AppVersion", "0");
                            if (appVersion == "0")
                            {
                                Preferences.Set("AppVersion", AppInfo.Version.ToString());
                                appVersion = AppInfo.Version.ToString();
                                probablyUpToDate = false;
                                StatusMessage = $"Saving app version {appVersion}";
                            }
                            else if (!appVersion.Equals(AppInfo.Version.ToString()))
                            {
                                probablyUpToDate = false;
                                StatusMessage = $"App version not equal {appVersion} != {AppInfo.Version.ToString()}";
                            }
                        }

                        // Replaces Parallax.DeviceInfo, so the index lookups below read what was
                        // just fetched; if the device gave no answer they see the -1 versions.
                        await this.UpdateParallaxDeviceInfo();

                        int mainVersion = Parallax.DeviceInfo[(int)PCPDevice.DeviceIndex.Main].FirmwareVersion[0];
                        // The aux value is read only when a second info entry exists; otherwise it
                        // is 0, which does not count as a failure.
                        int auxVersion = Parallax.DeviceInfo.Count > 1 ? Parallax.DeviceInfo[(int)PCPDevice.DeviceIndex.Aux].FirmwareVersion[1] : 0;

                        // check firmware versions - if -1 then something went wrong.
                        if (mainVersion == -1 || auxVersion == -1)
                        {
                            probablyUpToDate = false;
                            StatusMessage = $"Device reported firmware versions: Main: {mainVersion} Aux: {auxVersion}";
                        }

                        // Both VIN values are set to the VIN the module holds so that VINLockGood holds
                        // and ShowViews can become true.
                        byte[] vin = await BaseViewModel.Parallax.UploadLargeBlocks(Phaser_Types.ext.EXT_VIN_FIRST_EDITION, 0, 17);
                        this.VINConnected = vin == null ? "" : System.Text.Encoding.UTF8.GetString(vin);
                        this.VINLocked = this.VINConnected;

                        if (probablyUpToDate)
                        {
                            // The feature list is loaded only when every check passed; otherwise
                            // the main menu is not opened here and the update prompt takes over.
                            MainViewViewModel.Instance.InitializeFeatureList();

                            MainViewViewModel.Instance.Refresh();

                            await Task.Delay(100);//time for instance to get created for this initialize. 

                            // The first character of the main device's Type picks one trouble-code
                            // description file; any other character loads none, while the extended
                            // descriptions load in every case. The -1 fallback device info never
                            // reaches this branch, because the firmware check has already cleared
                            // probablyUpToDate.
                            string type = Parallax.DeviceInfo[(int)PCPDevice.DeviceIndex.Main].Type.Substring(0, 1);
                            if (type.Equals("1"))
                            {
                                await DiagnosticTroubleCode.LoadDescriptions("FordDTCs.txt");
                            }
                            else
                            if (type.Equals("2"))
                            {
                                await DiagnosticTroubleCode.LoadDescriptions("GMDTCs.txt");
                            }
                            else
                            if (type.Equals("3"))
                            {
                                await DiagnosticTroubleCode.LoadDescriptions("DodgeDTCs.txt");
                            }

                            await DiagnosticTroubleCode.LoadExtendedDescriptions("ExtendedDTCDescriptions.txt");

                            // These flags switch the page from the search or no-device state to
                            // the main menu; setting ShowMainMenu also hides the VIN locking view
                            // through its setter.
                            MainViewViewModel.Instance.ShowOptions = true;
                            TutorialIsShowing = false;
                            ShowInformationView = false;
                            NoDeviceDetectedView = false;
                            IsDemoMode = false;
                            ShowMainMenu = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception in the sequence ends up here, and the busy indicator is
                        // cleared before the error box is shown.
                        StatusMessage = "Fatal Exception: " + ex.Message;
                        BusyIndicator = false;
                        await MessageBoxAsync("ERROR", "Error starting connection.\r\n\r\nPlease close the app completely and start it again.", "", "", int.MaxValue);
                    }

                    // Runs on the main thread because it shows dialogs and may start the update.
                    // The preference flag is read here so it overrides a result that looked up to
                    // date.
                    MainThread.BeginInvokeOnMainThread(async () =>
                    {
                        bool updateRequired = false;
                        RefreshConnectionProperties();

                        if (Preferences.Get("UpdateRequired", false))
                        {
                            probablyUpToDate = false;
                            StatusMessage = "UpdateRequired Flag set in device preferences";
                            updateRequired = true;
                        }

                        if (!probablyUpToDate)
                        {
                            // Without a connection there is nothing to update, so the busy
                            // indicator is cleared and no prompt is shown.
                            if (!BleCentral.Connected)
                            {
                                BusyIndicator = false;
                                return;
                            }

                            bool startUpdate = true;
                            if (updateRequired)
                            {
                                BusyIndicator = false;
                                // Only a Continue button is offered and its result is ignored, so
                                // startUpdate stays true and the update always follows.
                                await MessageBoxAsync("ALERT", "We have detected an interrupted update.\r\n\r\nForce close this app, power cycle the device and restart the app.\r\n\r\nIf you have already done that and are now restarting the app, hit continue and allow the update to complete.\r\n\r\nIf you have done so and still came to this message, contact customer service.", "", "Continue");
                            }
                            else if (!templatePresent)
                            {
                                BusyIndicator = false;
                                StatusMessage = "No template present on device. update check required.";
                                // Cancel is button1 and returns false; Continue is button2 and
                                // returns true.
                                startUpdate = await MessageBoxAsync("ALERT", "We have detected that this is the first time connecting to this module.\r\n\r\nThe app needs to check for module updates before continuing.\r\n\r\nThis could take 15 minutes or more.\r\n\r\nOnce you start the update, you will not be able to drive your vehicle until the update is complete.\r\n\r\nIf now is not a good time, choose cancel and close the app.\r\n\r\nYou can come back to the app when you are able to perform this update.\r\n\r\nOtherwise choose Continue...", "Cancel", "Continue");
                            }
                            else
                            {
                                BusyIndicator = false;
                                StatusMessage = "Module Template issues or featurelist issues detected, module probably needs update";
                                startUpdate = await MessageBoxAsync("ALERT", "We have detected that your device is out of date.\r\n\r\nThe app needs to update your device.\r\n\r\nThis could take 15 minutes or more.\r\n\r\nOnce you start the update, you will not be able to drive your vehicle until the update is complete.\r\n\r\nIf now is not a good time, choose cancel and close the app.\r\n\r\nYou can come back to the app when you are able to perform this update.\r\n\r\nOtherwise choose Continue...", "Cancel", "Continue");
                            }

                            if (startUpdate)
                            {
                                // The busy indicator stays up for four seconds before the update
                                // view takes over.
                                BusyIndicator = true;
                                await Task.Delay(4000);
                                BusyIndicator = false;
                                await MainViewViewModel.Instance.IxravoUpdate(false, null, templatePresent, false);
                            }
                            else
                            {
                                BusyIndicator = false;
                                await MessageBoxAsync("ALERT", "Please close the app until you are able to spend about 15 minutes updating your device.", "", "", int.MaxValue);
                            }
                        }
                    });
                };
                // WasDFUMode is cleared before the update so a later state change takes the normal
                // path; the update receives newOnOpen to run afterwards.
                if (BleCentral.WasDFUMode)
                {
                    BleCentral.WasDFUMode = false;
                    BusyIndicator = false;
                    await MainViewViewModel.Instance.IxravoUpdate(true, newOnOpen, templatePresent, true);
                }
                else
                {
                    await newOnOpen();
                    // On the power-level main screen the busy indicator is left as it is.
                    if (!MainViewViewModel.IsPowerLevelMainScreen)
                        BusyIndicator = false;
                }

            });
        }
    }

    private string _vinConnected = string.Empty;

    /// <summary>
    /// Created and loaded in the constructor, each with a preference key matching its property
    /// name.
    /// </summary>
    public TelviRen.Models.Pressure PressureSetting { get; set; }
    public TelviRen.Models.Temperature TemperatureSetting { get; set; }
    public TelviRen.Models.Distance DistanceSetting { get; set; }
    public TelviRen.Models.Speed SpeedSetting { get; set; }
    public TelviRen.Models.Liquid LiquidSetting { get; set; }

    /// <summary>
    /// A change also raises TutorialIsNotShowing, the inverse used by bindings.
    /// </summary>
    public bool TutorialIsShowing
    {
        get { return _tutorialIsShowing; }
        set
        {
            if (_tutorialIsShowing != value)
            {
                _tutorialIsShowing = value;
                SafePropertyChanged("TutorialIsShowing");
                SafePropertyChanged("TutorialIsNotShowing");
            }
        }
    }

    public bool TutorialIsNotShowing
    {
        get { return !TutorialIsShowing; }
    }

    /// <summary>
    /// Backed by _noDeviceConnectedView. A change re-raises every computed property that reads it
    /// and asks NoDeviceDetectedViewModel to refresh its buttons, so that instance must exist by
    /// then.
    /// </summary>
    public bool NoDeviceDetectedView
    {
        get { return _noDeviceConnectedView; }
        set
        {
            if (_noDeviceConnectedView != value)
            {
                _noDeviceConnectedView = value;
                SafePropertyChanged("NoDeviceDetectedView");
                SafePropertyChanged("ShowSearching");
                SafePropertyChanged("PowerLevelsIsVisible");
                SafePropertyChanged("ShowMainHeader");
                SafePropertyChanged("ShowViews");

                NoDeviceDetectedViewModel.Instance.RefreshVisiblButtons();
            }
        }
    }

    /// <summary>
    /// Any change hides the VIN locking view. On the power-level main screen the menu flag is
    /// mirrored into MainViewViewModel.ShowOptions.
    /// </summary>
    public bool ShowMainMenu
    {
        get { return _showMainMenu; }
        set
        {
            if (_showMainMenu != value)
            {
                _showMainMenu = value;
                ShowVINLocking = false;
                SafePropertyChanged("ShowMainMenu");
                SafePropertyChanged("ShowSearching");
                SafePropertyChanged("PowerLevelsIsVisible");
                SafePropertyChanged("ShowMainHeader");
                SafePropertyChanged("ShowViews");

                if (MainViewViewModel.IsPowerLevelMainScreen)
                {
                    MainViewViewModel.Instance.ShowOptions = value;
                }
            }
        }
    }

    public bool ShowVINLocking
    {
        get { return _showVINLocking; }
        set
        {
            if (_showVINLocking != value)
            {
                _showVINLocking = value;
                SafePropertyChanged("ShowVINLocking");

            }
        }
    }

    public string VINLockMessageTop
    {
        get { return _vinLockMessageTop; }
        set
        {
            if (_vinLockMessageTop != value)
            {
                _vinLockMessageTop = value;
                SafePropertyChanged("VINLockMessageTop");

            }
        }
    }
    public string VINLockMessageBottom
    {
        get { return _vinLockMessageBottom; }
        set
        {
            if (_vinLockMessageBottom != value)
            {
                _vinLockMessageBottom = value;
                SafePropertyChanged("VINLockMessageBottom");

            }
        }
    }
    public string VINLockButtonText
    {
        get { return _vinLockButtonText; }
        set
        {
            if (_vinLockButtonText != value)
            {
                _vinLockButtonText = value;
                SafePropertyChanged("VINLockButtonText");

            }
        }
    }

    public ICommand VINLockCommand
    {
        get { return _vinLockCommand; }
        set
        {
            if (_vinLockCommand != value)
            {
                _vinLockCommand = value;
                SafePropertyChanged("VINLockCommand");
            }
        }
    }

    public ICommand VINLockCancelCommand
    {
        get { return _vinLockCancelCommand; }
        set
        {
            if (_vinLockCancelCommand != value)
            {
                _vinLockCancelCommand = value;
                SafePropertyChanged("VINLockCancelCommand");
            }
        }
    }

    /// <summary>
    /// Opening installs a BackCommand that returns to the no-device view, and that command then
    /// replaces itself with a no-op, so a second back press does nothing. Closing only hides the
    /// back button, because BackIsVisible follows the new value last.
    /// </summary>
    public bool ShowWebView
    {
        get { return _showWebView; }
        set
        {
            if (_showWebView != value)
            {
                _showWebView = value;

                if (_showWebView)
                {
                    BackCommand = new Command(() =>
                    {
                        ShowWebView = false;
                        ShowMainMenu = false;
                        NoDeviceDetectedView = true;
                        BackIsVisible = false;
                        BackCommand = new Command(() =>
                        {
                            return;
                        });
                    });
                }

                SafePropertyChanged("ShowWebView");
                SafePropertyChanged("ShowSearching");
                SafePropertyChanged("PowerLevelsIsVisible");
                SafePropertyChanged("ShowMainHeader");
                SafePropertyChanged("ShowViews");

                BackIsVisible = _showWebView;
            }
        }
    }

    /// <summary>
    /// Feeds ShowViews: demo mode shows the feature views without a connection or a matching VIN.
    /// </summary>
    public bool IsDemoMode
    {
        get { return _isDemoMode; }
        set
        {
            if (_isDemoMode != value)
            {
                _isDemoMode = value;
                SafePropertyChanged("IsDemoMode");
                SafePropertyChanged("ShowMainHeader");
                SafePropertyChanged("ShowViews");
            }
        }
    }

    public bool IsVehicleNotSupportedMode
    {
        get { return _isVehicleNotSupportedMode; }
        set
        {
            if (_isVehicleNotSupportedMode != value)
            {
                _isVehicleNotSupportedMode = value;
                SafePropertyChanged("IsVehicleNotSupportedMode");
                SafePropertyChanged("ShowMainHeader");
                SafePropertyChanged("ShowViews");
            }
        }
    }

    public bool ShowIxravoUpdate
    {
        get { return _showIxravoUpdate; }
        set
        {
            if (_showIxravoUpdate != value)
            {
                _showIxravoUpdate = value;
                SafePropertyChanged("ShowIxravoUpdate");
            }
        }
    }

    /// <summary>
    /// No equality check, so setting true always re-raises every message-box property. This is what
    /// pushes new content to the view, since those are plain auto-properties without notifications;
    /// content must therefore be set before this flag.
    /// </summary>
    public bool ShowMessageBox
    {
        get { return _showMessageBox; }
        set
        {
            _showMessageBox = value;
            SafePropertyChanged("ShowMessageBox");
            if (_showMessageBox)
            {
                SafePropertyChanged("MessageBoxTitle");
                SafePropertyChanged("MessageBoxTitleColor");
                SafePropertyChanged("MessageBoxText");
                SafePropertyChanged("MessageBoxTitleIsBold");
                SafePropertyChanged("MessageBoxTitleIsNotBold");
                SafePropertyChanged("MessageBoxImageSource");
                SafePropertyChanged("MessageBoxImageIsVisible");
                SafePropertyChanged("MessageBoxButton1");
                SafePropertyChanged("MessageBoxButton2");
                SafePropertyChanged("MessageBoxButton1Command");
                SafePropertyChanged("MessageBoxButton2Command");
                SafePropertyChanged("MessageBoxAre2ButtonsVisible");
                SafePropertyChanged("MessageBoxIs1ButtonVisible");
            }
        }
    }

    /// <summary>
    /// Hiding the dialog calls OnHiding on the picker view model; an unchanged value raises
    /// nothing.
    /// </summary>
    public bool ShowOptionPickerDialog
    {
        get { return _showOptionPickerDialog; }
        set
        {
            if (_showOptionPickerDialog != value)
            {
                _showOptionPickerDialog = value;
                SafePropertyChanged("ShowOptionPickerDialog");
                if (!_showOptionPickerDialog)
                {
                    OptionPickerDialogViewModel.Instance.OnHiding();
                }
            }
        }
    }

    /// <summary>
    /// Fills the shared picker view model and shows the dialog, then returns at once; it does not
    /// wait for the user's choice.
    /// </summary>
    public void OptionPickerDialogAsync(string title, string description, ObservableCollection<OptionItem> options, int selectedOptionIndex, string buttonText, Command<string> buttonCommand)
    {
        OptionPickerDialogViewModel.Instance.Title = title;
        OptionPickerDialogViewModel.Instance.Description = description;
        OptionPickerDialogViewModel.Instance.Options = options;
        OptionPickerDialogViewModel.Instance.SelectedOptionIndex = selectedOptionIndex;
        OptionPickerDialogViewModel.Instance.ButtonText = buttonText;
        OptionPickerDialogViewModel.Instance.ButtonCommand = buttonCommand;
        this.ShowOptionPickerDialog = true;
    }



    public ICommand LogSendCommand { get; set; }
    public ICommand LogClearCommand { get; set; }
    public ICommand LogCloseCommand { get; set; }

    /// <summary>
    /// Opening starts a background task that shows the busy indicator for half a second and then
    /// refreshes the bound log list, so the list is re-read once the view is up.
    /// </summary>
    public bool ShowAppLogs
    {
        get { return _showAppLogs; }
        set
        {
            if (_showAppLogs != value)
            {
                _showAppLogs = value;
                SafePropertyChanged("ShowAppLogs");
                if (_showAppLogs)
                {
                    var task = new Task(async () =>
                    {
                        BusyIndicator = true;
                        await Task.Delay(500);
                        SafePropertyChanged("ObservableStatusMessageList");
                        BusyIndicator = false;
                    });
                    task.Start();
                }
            }
        }
    }

    /// <summary>
    /// Read lazily from the bundled LicenseAgreement.txt resource and cached; if the resource is
    /// not found, the value stays null and the next read tries again.
    /// </summary>
    public string LicenseAgreementText
    {
        get
        {
            if (string.IsNullOrEmpty(_licenseAgreementText))
            {
                var fileStream = FileNameHelper.GetResourceFilename("LicenseAgreement.txt");
                if (fileStream != null)
                {
                    using (var reader = new StreamReader(fileStream))
                    {
                        _licenseAgreementText = reader.ReadToEnd();
                    }
                }
            }
            return _licenseAgreementText;

        }
    }

    public bool ShowLicenseAgreement
    {
        get { return _showLicenseAgreement; }
        set
        {
            if (_showLicenseAgreement != value)
            {
                _showLicenseAgreement = value;
                SafePropertyChanged("ShowLicenseAgreement");
                SafePropertyChanged("ShowSearching");
                SafePropertyChanged("PowerLevelsIsVisible");
            }
        }
    }

    /// <summary>
    /// Each get returns a new command. Declining only records an analytics event and shows the
    /// notice, leaving the agreement on screen.
    /// </summary>
    public ICommand LicenseDeclineCommand
    {
        get
        {
            return new Command(() =>
            {
                AnalyticsTrackEvent("License Declined", null);
                MessageBox("Agreement", "In order to use this application you must accept the license agreement. If you do not want to use this app, please close the application.", "", "OK", null, null);
            });
        }
    }

    /// <summary>
    /// Accepting persists the flag, hides the agreement and starts the first search; AllowSearching
    /// must be set first, or StartSearching would do nothing.
    /// </summary>
    public ICommand LicenseAcceptCommand
    {
        get
        {
            return new Command(() =>
            {
                Preferences.Set("LicenseAccepted", true);
                ShowLicenseAgreement = false;
                this.AllowSearching = true;
                this.StartSearching();
            });
        }
    }

    /// <summary>
    /// Must be assigned before ShowInformation or DefaultInfoCommand run, because ShowInformation
    /// dereferences it.
    /// </summary>
    public InfoHelpViewModel InfoHelpViewModel;

    public void ShowInformation(InfoHelpViewModel.Views view)
    {
        this.InfoHelpViewModel.CurrentView = view;
        ShowInformationView = true;
    }

    protected void DefaultInfoCommand()
    {
        ShowInformation(InfoHelpViewModel.Views.Main);

    }


    /// <summary>
    /// Restores the command the constructor installs, after other code has swapped InfoCommand.
    /// </summary>
    public void ResetInfoCommand()
    {
        InfoCommand = new Command(DefaultInfoCommand);
    }


    public ICommand HeaderQuestionMarkCommand
    {
        get
        {
            return new Command(() =>
            {
                MainViewViewModel.Instance.WebHelpIsVisible = !MainViewViewModel.Instance.WebHelpIsVisible;
            });
        }

    }

    public ICommand MenuCommand
    {
        get
        {
            return new Command(() =>
            {
                LoadMenu();
            });
        }
    }

    /// <summary>
    /// Chooses the animation from MainViewViewModel.InfoViewIsVisible; InfoView.Instance must exist
    /// when it runs.
    /// </summary>
    protected void LoadMenu()
    {
        if (MainViewViewModel.Instance.InfoViewIsVisible)
        {
            InfoView.Instance.AnimateIn();
        }
        else
        {
            InfoView.Instance.AnimateOut();
        }
    }

    public void CloseMenu()
    {
        if (MainViewViewModel.Instance.InfoViewIsVisible)
        {
            InfoView.Instance.Close();
        }
    }

    /// <summary>
    /// Showing saves the back button's visibility into BackWasShowing and hides the button; hiding
    /// does not restore it here.
    /// </summary>
    public bool ShowInformationView
    {
        get { return _showInformationView; }
        set
        {
            if(_showInformationView != value)
            {
                _showInformationView = value;
                if (_showInformationView)
                {
                    BackWasShowing = BackIsVisible;
                    BackIsVisible = false;
                }
                SafePropertyChanged("ShowInformationView");
                SafePropertyChanged("NotShowingInformationView");
            }
        }
    }

    public bool NotShowingInformationView
    {
        get { return !ShowInformationView; }
    }

    public bool BackWasShowing = false;

    public float MessageBoxTimeoutProgress
    {
        get { return _messageBoxTimeoutProgress; }
        set
        {
            if (_messageBoxTimeoutProgress != value)
            {
                _messageBoxTimeoutProgress = value;
                SafePropertyChanged("MessageBoxTimeoutProgress");
            }
        }
    }


    public bool ShowMessageBoxTimeoutProgress
    {
        get { return _showMessageBoxTimeoutProgress; }
        set
        {
            if (_showMessageBoxTimeoutProgress != value)
            {
                _showMessageBoxTimeoutProgress = value;
                SafePropertyChanged("ShowMessageBoxTimeoutProgress");
            }
        }
    }

    /// <summary>
    /// Stored upper-cased, so a null title throws.
    /// </summary>
    public string MessageBoxTitle
    {
        get { return _messageBoxTitle; }
        set { _messageBoxTitle = value.ToUpper(); }
    }

    public Color MessageBoxTitleColor
    {
        get { return _messageBoxTitleColor; }
        set { _messageBoxTitleColor = value; }
    }

    public string MessageBoxText { get; set; }
    public bool MessageBoxTitleIsBold { get; set; }
    public bool MessageBoxTitleIsNotBold { get { return !MessageBoxTitleIsBold; } }

    public ImageSource MessageBoxImageSource { get; set; }
    public bool MessageBoxImageIsVisible { get { return this.MessageBoxImageSource != null; } }



    public string MessageBoxButton1 { get; set; }
    public string MessageBoxButton2 { get; set; }
    public ICommand MessageBoxButton1Command { get; set; }
    public ICommand MessageBoxButton2Command { get; set; }
    /// <summary>
    /// Two buttons show only when both labels are set. The single-button layout uses button2, which
    /// is why one-button calls pass "" for button1 and their label as button2.
    /// </summary>
    public bool MessageBoxAre2ButtonsVisible { get { return !string.IsNullOrEmpty(MessageBoxButton1) && !string.IsNullOrEmpty(MessageBoxButton2); } }
    public bool MessageBoxIs1ButtonVisible { get { return !string.IsNullOrEmpty(MessageBoxButton2) && string.IsNullOrEmpty(MessageBoxButton1); } }

    /// <summary>
    /// Sets every content property first and raises ShowMessageBox last, since only that setter
    /// notifies the view. Each button hides the box before running its callback, so a callback can
    /// open another box without it being hidden. The title colour defaults to red.
    /// </summary>
    public void MessageBox(string title, string text, string button1 = "", string button2 = "OK", Action callbackButton1 = null, Action callbackButton2 = null, bool titleIsBold = false, Color messageBoxTitleColor = null, string imageSource = "")
    {
        MessageBoxTitle = title;
        MessageBoxText = text;
        MessageBoxTitleColor = messageBoxTitleColor ?? Colors.Red;
        MessageBoxTitleIsBold = titleIsBold;
        MessageBoxImageSource = imageSource;
        MessageBoxButton1 = button1;
        MessageBoxButton2 = button2;

        MessageBoxButton1Command = new Command(() =>
        {
            this.ShowMessageBox = false;
            callbackButton1?.Invoke();
        });

        MessageBoxButton2Command = new Command(() =>
        {
            this.ShowMessageBox = false;
            callbackButton2?.Invoke();
        });

        ShowMessageBox = true;
    }

    /// <summary>
    /// Awaitable form: button1 returns false, button2 returns true, and a timeout or
    /// CancelMessageBox returns false. The busy indicator is hidden while the box is up and
    /// restored afterwards.
    /// </summary>
    public async Task<bool> MessageBoxAsync(string title, string text, string button1 = "", string button2 = "OK", int timeout = 0, bool titleIsBold = false, Color messageBoxTitleColor = null,
        string imageSource = null)
    {
        bool returnValue = false;
        _messageBoxFinished = false;
        bool wasBusy = BusyIndicator;
        BusyIndicator = false;

        MessageBox(title, text, button1, button2, () =>
        {
            returnValue = false;
            _messageBoxFinished = true;
        }, () =>
        {
            returnValue = true;
            _messageBoxFinished = true;
        }, titleIsBold, messageBoxTitleColor, imageSource);
        MessageBoxTimeoutProgress = 1f;
        // The countdown bar shows only for a finite positive timeout.
        ShowMessageBoxTimeoutProgress = timeout > 0 && timeout != Int32.MaxValue;

        // With no buttons and no timeout, the call returns at once and leaves the box open.
        if (!string.IsNullOrEmpty(button1) || !string.IsNullOrEmpty(button2) || timeout > 0)
        {
            Stopwatch s = new Stopwatch();
            s.Start();
            // Polls every 100 ms. A timeout of 0 waits for a button; a positive timeout also ends
            // after that many milliseconds. Int32.MaxValue keeps the loop running even after a
            // button press, so such a call never returns.
            while (timeout == Int32.MaxValue || (!_messageBoxFinished && (timeout == 0 || s.ElapsedMilliseconds < timeout)))
            {
                await Task.Delay(100);
                if (ShowMessageBoxTimeoutProgress)
                {
                    // Fraction of time left: with a timeout of 5000 and 2000 ms elapsed, (5000 -
                    // 2000) / 5000 = 0.6.
                    this.MessageBoxTimeoutProgress = ((float)timeout - s.ElapsedMilliseconds) / timeout;
                }
            }
        }
        ShowMessageBoxTimeoutProgress = false;
        // Only timed boxes are closed here; an untimed box has already been hidden by its button.
        if (timeout > 0)
        {
            ShowMessageBox = false;
        }

        BusyIndicator = wasBusy;

        return returnValue;
    }

    /// <summary>
    /// The colour callers name backgroundColor is the title bar colour.
    /// </summary>
    public Task<bool> MessageBoxAsync(string title, string text, string button1, string button2, Color backgroundColor)
    {
        return MessageBoxAsync(title, text, button1, button2, messageBoxTitleColor: backgroundColor);
    }

    /// <summary>
    /// Ends a pending MessageBoxAsync wait, which then returns false, and hides the box.
    /// </summary>
    public void CancelMessageBox()
    {
        _messageBoxFinished = true;
        ShowMessageBox = false;
    }


    private string _busyText = string.Empty;
    public bool ShowBusyText { get; set; }

    /// <summary>
    /// Returns true only when the user picks CANCEL in a yes/no update message for the feature; a
    /// plain update message or CONTINUE returns false. Only the first feature with an update
    /// message of either kind is shown.
    /// </summary>
    public async Task<bool> ShowFeatureUpdateMessage(string featureId)
    {
        bool abort = false;
        var features = Models.FeatureAlias.GetFeaturesByFeatureId(featureId);
        if (features != null && features.Count() > 0)
        {
            bool wasBusy = BusyIndicator;
            foreach (var feature in features)
            {
                string message;
                if (feature.GetSkuSpecificMessage(TemplateMessageTypes.update, out message))
                {
                    BusyIndicator = false;

                    await Instance.MessageBoxAsync("INFORMATION", message, "", "OK", messageBoxTitleColor: Colors.DarkOliveGreen);
                    break;
                }
                else if (feature.GetSkuSpecificMessage(TemplateMessageTypes.update_yes_no, out message))
                {
                    BusyIndicator = false;

                    if (!await Instance.MessageBoxAsync("INFORMATION", message, "CONTINUE", "CANCEL", messageBoxTitleColor: Colors.DarkOliveGreen))
                    {
                        break;
                    }
                    else
                    {
                        abort = true;
                        break;
                    }
                }
            }
            // Restored after the loop because the dialogs cleared it.
            BusyIndicator = wasBusy;
        }
        return abort;
    }


    public string BusyText
    {
        get { return _busyText; }
        set
        {
            // ShowBusyText follows the text and has no notification of its own, so both names are
            // raised here.
            if (value != _busyText)
            {
                _busyText = value;
                ShowBusyText = _busyText != string.Empty;
                SafePropertyChanged("ShowBusyText");
                SafePropertyChanged("BusyText");
            }
        }
    }

    public bool BusyIndicatorActive
    {
        get { return _busyIndicator; }
    }

    /// <summary>
    /// Turning the indicator off also clears BusyText, so the next busy period starts without old
    /// text.
    /// </summary>
    public bool BusyIndicator
    {
        get { return _busyIndicator; }
        set
        {
            if (_busyIndicator != value)
            {
                _busyIndicator = value;
                SafePropertyChanged("BusyIndicator");
                SafePropertyChanged("BusyIndicatorActive");

                if (value == false)
                    BusyText = string.Empty;
            }
        }
    }

    /// <summary>
    /// Sets the indicator and waits 300 ms so the UI can show it before the caller starts work.
    /// </summary>
    public async Task SetBusyWithWait(bool busy)
    {
        BusyIndicator = busy;

        await Task.Delay(300);
    }

    public ICommand BusyLogsCommand
    {
        get { return _busyLogsCommand; }
        set
        {
            if (_busyLogsCommand != value)
            {
                _busyLogsCommand = value;
                SafePropertyChanged("BusyLogsCommand");
            }
        }
    }

    /// <summary>
    /// Read directly from BleCentral, so it raises no notification; RefreshConnectionProperties
    /// announces it.
    /// </summary>
    public bool Connected { get { return BleCentral != null && BleCentral.Connected; } }
    public bool NotConnected { get { return !Connected; } }
    /// <summary>
    /// When set, StartSearching reruns the start-up sequence instead of scanning.
    /// </summary>
    public bool NoVINConnected { get; set; }

    public bool ShowMainHeader
    {
        get { return this.ShowViews || ShowWebView || ShowMainMenu; }
    }

    /// <summary>
    /// The search view shows only while nothing is connected and no other screen is up: no-device,
    /// web view, main menu, VIN locking or license.
    /// </summary>
    public bool ShowSearching
    {
        get { return !Connected && !NoDeviceDetectedView && !ShowWebView && !ShowMainMenu && !ShowVINLocking && !ShowLicenseAgreement; }
    }

    /// <summary>
    /// For example, a connection with VINConnected "ABC" and VINLocked "ABC" shows the views. Demo
    /// mode shows them even when unconnected, and the no-device view hides them in either case.
    /// </summary>
    public bool ShowViews
    {
        get { return ((Connected && VINLockGood) || IsDemoMode) && !NoDeviceDetectedView; }
    }



    private string _vinLocked = string.Empty;

    public event EventHandler OnVINConnectedChanged;
    public event EventHandler OnVINLockedChanged;
    public event EventHandler<GraphIndexedValue> OnAddGraphValue;


    private bool _backIsVisible = false;
    public bool BackIsVisible
    {
        get
        {
            return _backIsVisible;
        }
        set
        {
            if (_backIsVisible != value)
            {
                _backIsVisible = value;

                SafePropertyChanged("BackIsVisible");
                SafePropertyChanged("BackIsNotVisible");
            }
        }
    }

    public bool BackIsNotVisible
    {
        get { return !BackIsVisible; }
    }

    /// <summary>
    /// No equality check, so assigning the same command still raises the change.
    /// </summary>
    public ICommand BackCommand
    {
        get { return _backCommand; }
        set
        {
            _backCommand = value;
            SafePropertyChanged("BackCommand");
        }
    }

    /// <summary>
    /// Does nothing while BackCommand is still null.
    /// </summary>
    public void ExecuteBackCommand(object parameter = null)
    {
        if (BackCommand != null)
        {
            BackCommand.Execute(parameter);
        }
    }

    public ICommand InfoCommand
    {
        get { return _infoCommand; }
        set
        {
            if (_infoCommand != value)
            {
                _infoCommand = value;
                SafePropertyChanged("InfoCommand");
            }
        }
    }

    /// <summary>
    /// Installs a new back command and returns the previous one so the caller can restore it later.
    /// A null argument hides the back button and installs a no-op command, so this method never
    /// leaves BackCommand null.
    /// </summary>
    public ICommand SetBack(ICommand command)
    {
        ICommand returnValue = this.BackCommand;

        if (command != null)
        {
            this.BackCommand = command;
            this.BackIsVisible = true;
        }
        else
        {
            this.BackIsVisible = false;
            this.BackCommand = new Command(() =>
            {
                return;
            });
        }

        return returnValue;
    }


    /// <summary>
    /// The setter is private, so only this class sets it. Setting raises the dependent properties
    /// and fires OnVINConnectedChanged with a null sender and null args.
    /// </summary>
    public string VINConnected
    {
        get { return _vinConnected; }

        private set
        {
            _vinConnected = value;

            SafePropertyChanged("VINConnected");
            SafePropertyChanged("VINLockGood");
            SafePropertyChanged("ShowViews");
            SafePropertyChanged("ShowMainHeader");

            OnVINConnectedChanged?.Invoke(null, null);
        }
    }

    /// <summary>
    /// Public, so other code can lock or clear the VIN. Setting raises the dependent properties and
    /// the event even when the value is unchanged.
    /// </summary>
    public string VINLocked
    {
        get { return _vinLocked; }

        set
        {
            _vinLocked = value;

            SafePropertyChanged("VINLocked");
            SafePropertyChanged("VINLockGood");
            SafePropertyChanged("ShowViews");
            SafePropertyChanged("ShowMainHeader");

            OnVINLockedChanged?.Invoke(null, null);
        }
    }

    /// <summary>
    /// Both empty gives true, and "ABC" against "" gives false. A locked value containing
    /// "NoVinIsFound" gives false even when the two strings match.
    /// </summary>
    public bool VINLockGood
    {
        get
        {
            return this.VINConnected.Equals(this.VINLocked) && this.VINLocked.Contains("NoVinIsFound") == false;
        }
    }

    public bool ContinueSearching { get; set; }

    /// <summary>
    /// 15 s on a physical device and 1 s on an emulator or simulator (DeviceType.Virtual).
    /// </summary>
    private int SearchTimeout
    {
        get
        {
            return DeviceInfo.DeviceType != DeviceType.Virtual ? 15000 : 1000;
        }
    }

    /// <summary>
    /// When the last update succeeded, it first leaves the update view on the main thread, unless
    /// the device came back in DFU mode, and then navigates home.
    /// </summary>
    public void StartSearching()
    {
        if (MainViewViewModel.Instance != null)
        {
            MainThread.BeginInvokeOnMainThread(new Action(() =>
            {
                if (DaldaLix.ViewModels.IxravoUpdateViewModel.Instance.UpdateSucceeded)
                {
                    if (!BleCentral.WasDFUMode)
                    {
                        DaldaLix.ViewModels.IxravoUpdateViewModel.Instance.BackCommand.Execute(this);
                    }
                    MainViewViewModel.Instance.NavHomeButton.Execute(this);
                }
            }));
        }

        if (this.AllowSearching)
        {
            Instance.NoDeviceDetectedView = false;
            // The watchdog is also armed when connected but no VIN was read; in that case it ends
            // without action, because Connected is true.
            if (!Connected || NoVINConnected)
            {
                IsDemoMode = false;
                ShowMainMenu = false;
                BusyIndicator = true;
                StatusMessage = $"Starting connection timeout {this.SearchTimeout}";
                // Stops a running watchdog: clearing _keepSearching makes its loop exit, and this
                // thread blocks in 20 ms steps until the watchdog clears _stillSearching, so two
                // watchdogs never run at once.
                while (_stillSearching)
                {
                    _keepSearching = false;
                    Task.Delay(20).Wait();
                }

                _keepSearching = true;
                _stillSearching = true;

                var task = new Task(async () =>
                {
                    // 15000 ms gives 1500 ticks of at least 10 ms each; _keepSearching is checked
                    // on every tick so a newer search can cancel this one.
                    int searchTimeout = (int)(SearchTimeout / 10f);
                    for (int i = 0; i < searchTimeout && _keepSearching; i++)
                    {
                        await Task.Delay(10);
                    }
                    // If the search is still wanted and nothing is connected after the timeout,
                    // the link is dropped, searching stops and the no-device view appears.
                    if (_keepSearching && !this.Connected)
                    {
                        BleCentral.Disconnect(true);

                        ContinueSearching = false;
                        BusyIndicator = false;
                        NoDeviceDetectedView = true;
                        RefreshConnectionProperties();
                    }
                    _keepSearching = false;
                    _stillSearching = false;
                });
                task.Start();
            }

            // With a connection but no VIN read, the start-up sequence is rerun directly instead
            // of scanning again.
            if (NoVINConnected)
            {
                MainPageViewModel_OnStateChanged(this, new BleStatusChangedArgs("CanSendCommands"));
            }
            else
            {
                var task2 = Task.Delay(100).ContinueWith(async task =>
                {
                    string savedName = TelviRen.Services.PreferenceManager.Get("SavedDeviceName", null);
                    // Looks for the device saved under "SavedDeviceName". The callback hands back
                    // ContinueSearching, which the watchdog sets false on timeout, and a found
                    // device's name is saved for next time.
                    BleCentral.ProximityScanDistance = -60;

                    this.ContinueSearching = true;
                    var result = await BleCentral.GetConnectedDevice(savedName, (isConnectingMode) =>
                    {
                        return this.ContinueSearching;
                    });
                    if (result != null)
                    {
                        TelviRen.Services.PreferenceManager.Set("SavedDeviceName", result.Name);
                    }
                });
            }
        }
    }

    /// <summary>
    /// Does nothing unless MainViewViewModel.Instance exists. Otherwise, on the main thread, it
    /// closes any message box, releasing a pending MessageBoxAsync, navigates home and then sends
    /// the disconnect command.
    /// </summary>
    public void Disconnect()
    {
        if (MainViewViewModel.Instance != null)
        {
            MainThread.BeginInvokeOnMainThread(new Action(() =>
            {
                this.CancelMessageBox();
                MainViewViewModel.Instance.NavHomeButton.Execute(this);

                BaseViewModel.Parallax.CommandDisconnect();
            }));
        }
    }

    /// <summary>
    /// Raises every property that depends on the connection state, because Connected and the views
    /// computed from it change without their own notifications.
    /// </summary>
    protected void RefreshConnectionProperties()
    {
        SafePropertyChanged("Connected");
        SafePropertyChanged("NotConnected");
        SafePropertyChanged("NoDeviceDetectedView");
        SafePropertyChanged("ShowViews");
        SafePropertyChanged("ShowMainMenu");
        SafePropertyChanged("ShowMainHeader");
        SafePropertyChanged("ShowWebView");
        SafePropertyChanged("ShowSearching");
        SafePropertyChanged("PowerLevelsIsVisible");
        SafePropertyChanged("ConnectionStatus");
        SafePropertyChanged("ConnectionStatusColor");
    }

    /// <summary>
    /// Always replaces DeviceInfo with a one-entry list. If the main unit gives no answer, an entry
    /// with -1 versions and a fixed serial number and type is used instead, which the start-up
    /// check treats as failure. The Aux entry is requested only when ResumeFromSleepOk and
    /// _hadAuxLastTime are both set, and DeviceIndex is set back to Main at the end in every case.
    /// </summary>
    public async Task UpdateParallaxDeviceInfo()
    {
        var deviceInfo = await BaseViewModel.Parallax.GetDeviceInformation();
        if (deviceInfo == null)
        {
            deviceInfo = new PCPDeviceInfo
            {
                BluetoothVersion = -1,
                CalibrationVersion = new[] { -1, -1 },
                BootloaderVersion = -1,
                FirmwareVersion = new int[2] { -1, -1 },
                FPGAType = -1,
                FPGAVersion = new int[2] { -1, -1 },
                HardwareVersion = -1,
                HasAux = false,
                SerialNumber = 11241966,
                Type = "32710"
            };
        }
        Parallax.DeviceInfo = new List<PCPDeviceInfo> { deviceInfo };

        deviceInfo.BluetoothVersion = BleCentral.BleVersion;
        // When an analytics client exists, its serial number follows the device, including the
        // fallback entry's serial number.
        if (_analytics != null)
        {
            _analytics.SerialNumber = deviceInfo.SerialNumber.ToString();
        }
        AnalyticsTrackEvent("Device Info Main SKU", new Dictionary<string, string> { { "DeviceInfoMainSKU", deviceInfo?.Type ?? "none" } });

        if (ResumeFromSleepOk)
        {
            if (_hadAuxLastTime)
            {
                BaseViewModel.Parallax.DeviceIndex = (uint)DeviceIndex.Aux;
                deviceInfo = await BaseViewModel.Parallax.GetDeviceInformation();
                if (deviceInfo != null)
                {
                    Parallax.DeviceInfo.Add(deviceInfo);
                    deviceInfo.BluetoothVersion = BleCentral.BleVersion;
                    _hadAuxLastTime = true;
                }
                else
                {
                    await Task.Delay(500);
                    _hadAuxLastTime = false;
                }
            }
        }
        BaseViewModel.Parallax.DeviceIndex = (uint)DeviceIndex.Main;
    }

    /// <summary>
    /// Cleared when the Aux request returns nothing.
    /// </summary>
    bool _hadAuxLastTime = false;

    #region Analytics
    private IAnalytics _analytics = null;

    /// <summary>
    /// Records an event through the analytics service; a null event name is sent as an empty
    /// string.
    /// </summary>
    public void AnalyticsTrackEvent(string eventName, IDictionary<string, string> properties = null)
    {
        // The analytics client is fetched from the MAUI service container on first use: through
        // Application.Current.MainPage's handler, or the platform application's services while the
        // page has no handler.
        if (_analytics == null)
        {
            IServiceProvider services = (Microsoft.Maui.Controls.Application.Current?.MainPage?.Handler as IElementHandler)?.MauiContext?.Services ?? IPlatformApplication.Current?.Services;
            _analytics = services?.GetService(typeof(IAnalytics)) as IAnalytics;
            // Initialize runs only once, when the service is first found; the event file is kept
            // under local application data.
            _analytics?.Initialize(ParallaxMAUI.App.Instance.BetaReleaseType, Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "AnalyticsEvents.txt"), Preferences.Get("AnalyticsUrl", "https://analytics.example/api/AnalyticsUpload?code=YOUR_FUNCTION_KEY"), DeviceDetails.GetDeviceId(), DeviceInfo.Current.Platform.ToString(), ParallaxMAUI.App.Instance.BrandType.ToString(), "YOUR_APP_ID");

        }

        // Tracking is posted to the main thread, so this method returns before the event is sent.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            // If no IAnalytics service is registered, _analytics stays null and nothing is tracked.
            if (_analytics != null)
                await _analytics.TrackEvent(eventName ?? "", properties);
        });
    }
    #endregion

    private static DrasaRio.Models.ParallaxDevice XT;

    /// <summary>
    /// Handshake between StartSearching and its watchdog: _keepSearching asks the watchdog to keep
    /// waiting, and _stillSearching says it is still running.
    /// </summary>
    bool _keepSearching;
    bool _stillSearching;

}
