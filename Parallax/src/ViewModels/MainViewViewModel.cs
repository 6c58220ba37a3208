/*
 * Drives the main screen: it builds the grid of feature tiles from the module's template, opens
 * the matching page or on/off dialog when a tile is tapped, and runs the firmware update flow.
 * InitializeFeatureList creates every possible tile, and GetSupportedFeatures copies into
 * FeatureItemCollection only those whose keys appear in Feature.FeatureList. SelectFeatureCommand
 * then dispatches taps by tile ID. A page opens by setting one visibility flag, hiding the options
 * list and installing a Back command on MainPageViewModel that reverses both. IxravoUpdate saves
 * EEPROM-backed settings to Preferences before updating and, once the new template parses,
 * rebuilds the tiles and writes the settings back.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Parallax.Extensions;
using Parallax.Models;
using DaldaLix.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Input;
using static System.Text.Json.JsonSerializer;

namespace Parallax.ViewModels
{
    public class MainViewViewModel : BaseViewModel
    {
        /// <summary>
        /// Set by the constructor, so Instance is null until the first MainViewViewModel is built
        /// and afterwards points at the most recently constructed one.
        /// MainViewViewModel_OnShowEvent reads InfoViewIsVisible through it.
        /// </summary>
        private static MainViewViewModel _instance;
        private ObservableCollectionEx<FeatureItem> _featureItemCollection;
        /// <summary>
        /// The setter raises a change only when a different collection reference is assigned.
        /// GetSupportedFeatures writes the backing field directly and raises this notification
        /// itself once the new collection is filled, so bindings see one refresh rather than one
        /// per tile.
        /// </summary>
        public ObservableCollectionEx<FeatureItem> FeatureItemCollection 
        {
            get => _featureItemCollection;
            set
            {
                if (_featureItemCollection != value)
                {
                    _featureItemCollection = value;
                    SafePropertyChanged("FeatureItemCollection");
                }
            }
        }
        public static MainViewViewModel Instance => _instance;
        private bool _showOptions;
        /// <summary>
        /// These brand flags read ParallaxMAUI.App.Instance.BrandType on every access, so they
        /// follow the current brand but raise no change notification of their own.
        /// </summary>
        public static bool IsCompBrand => ParallaxMAUI.App.Instance.BrandType == ParallaxMAUI.App.BrandTypes.COMP;
        public static bool IsAPRPCUBrand => ParallaxMAUI.App.Instance.BrandType == ParallaxMAUI.App.BrandTypes.APRPCU;
        public static bool IsDINANPCUBrand => ParallaxMAUI.App.Instance.BrandType == ParallaxMAUI.App.BrandTypes.DINANPCU;
        public static bool IsEZBrand => ParallaxMAUI.App.Instance.BrandType == ParallaxMAUI.App.BrandTypes.EZ;
        /// <summary>
        /// True for the COMP, APRPCU, DINANPCU and EZ brand types. For these the main screen is the
        /// Power Levels view: the constructor skips showing the options list, the ShowOptions
        /// setter toggles PowerLevelsIsVisible instead, and IxravoUpdate refreshes the power level
        /// after an update.
        /// </summary>
        public static bool IsPowerLevelMainScreen => IsCompBrand || IsAPRPCUBrand || IsDINANPCUBrand || IsEZBrand;
        /// <summary>
        /// ShowThreeColumns and ShowOneColumn are exact opposites. EZ counts as a power-level main
        /// screen but is in neither brand list here, so it gets ShowThreeColumns true and
        /// ShowOneColumn false, the same as brands outside the four.
        /// </summary>
        public bool ShowThreeColumns => !IsCompBrand && !IsAPRPCUBrand && !IsDINANPCUBrand;
        public bool ShowOneColumn => IsCompBrand || IsAPRPCUBrand || IsDINANPCUBrand;
        /// <summary>
        /// These visibility flags are each the negation of VehicleType.Instance.IsFord67 and are
        /// computed on every read. Bindings learn of a change only when Refresh raises their names.
        /// </summary>
        public bool AutoStopStartFeatureIsVisible => !VehicleType.Instance.IsFord67;
        public bool HaloLightsFeatureIsVisible => !VehicleType.Instance.IsFord67;
        public bool HaloLightsFeatureNotIsVisible => !HaloLightsFeatureIsVisible;
        public bool FactoryLightOptionsFeatureIsVisible => !VehicleType.Instance.IsFord67;
        public bool PackageModulesFeatureIsVisible => !VehicleType.Instance.IsFord67;
        public bool SplashScreensFeatureIsVisible => !VehicleType.Instance.IsFord67;
        public bool ServiceOptionsFeatureIsVisible => !VehicleType.Instance.IsFord67;

        /// <summary>
        /// Rebuilds the tile collection and re-announces the IsFord67-based visibility flags.
        /// GetSupportedFeatures reads _featureItemsList, so InitializeFeatureList must have run
        /// before the first Refresh.
        /// </summary>
        public void Refresh()
        {
            // The rebuild is queued on the main thread because it replaces the collection that
            // bound views observe. Refresh therefore returns before the new tiles exist.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                GetSupportedFeatures();
            });
            // These notifications are raised straight away on the calling thread, so they can
            // reach bindings before the queued rebuild has replaced the tiles.
            SafePropertyChanged("AutoStopStartFeatureIsVisible");
            SafePropertyChanged("HaloLightsFeatureIsVisible");
            SafePropertyChanged("HaloLightsFeatureNotIsVisible");
            SafePropertyChanged("FactoryLightOptionsFeatureIsVisible");
            SafePropertyChanged("PackageModulesFeatureIsVisible");
            SafePropertyChanged("SplashScreensFeatureIsVisible");
            SafePropertyChanged("ServiceOptionsFeatureIsVisible");
        }

        /// <summary>
        /// Pushes the current options/more state out to bindings. With resetView true every feature
        /// page flag is cleared first, so showing the options list or the More view never leaves a
        /// feature page open behind it. With false only the notifications are raised.
        /// </summary>
        protected void SetToOptions(bool resetView)
        {
            if (resetView)
            {
                AxleGearRatioIsVisible = false;
                TransferCaseIsVisible = false;
                EngineOptionsIsVisible = false;
                TireSizeIsVisible = false;
                TPMSIsVisible = false;
                SplashScreenIsVisible = false;
                ABSInitializeIsVisible = false;
                BrakePedalRelearnIsVisible = false;
                CAMCrankSyncIsVisible = false;
                AutoTireSizeAdjustIsVisible = false;
                DiagnosticsIsVisible = false;
                HighIdleIsVisible = false;
                InfoViewIsVisible = false;
                ManualRegenIsVisible = false;
                MaxCruiseIsVisible = false;
                SpeedLimiterIsVisible = false;
                PowerLevelsIsVisible = false;
                ThrottleSensitivityIsVisible = false;
                TurboTimerIsVisible = false;
                LightingOptionsIsVisible = false;
                EnableDisableIsVisible = false;
                GaugesIsVisible = false;
                BoostByGearIsVisible = false;
                // The Back button is hidden as well, since none of the pages it served is still
                // open. The next page that opens installs its own Back command through SetBack.
                MainPageViewModel.Instance.BackIsVisible = false;
            }
            // These are raised in both cases because ShowOptions and ShowMore change their backing
            // fields without notifying, and ShowDetails and NotShowMore are derived from them.
            SafePropertyChanged("ShowOptions");
            SafePropertyChanged("ShowInfo");
            SafePropertyChanged("ShowMore");
            SafePropertyChanged("NotShowOptions");
            SafePropertyChanged("NotShowHome");
            SafePropertyChanged("NotShowGauges");
            SafePropertyChanged("NotShowScan");
            SafePropertyChanged("NotShowInfo");
            SafePropertyChanged("NotShowMore");
            SafePropertyChanged("ShowDetails");
            SafePropertyChanged("OptionsTitleSize");
        }
        /// <summary>
        /// Routes a navigation action through the CanExit hook when one is set, so the current page
        /// can run, delay or drop it. With no hook the action runs at once, and a null action is
        /// ignored.
        /// </summary>
        private void CheckCanExit(Action action)
        {
            if (action != null)
            {
                if (CanExit != null)
                {
                    CanExit(action);
                }
                else
                {
                    action();
                }
            }
        }
        /// <summary>
        /// The getter returns only _showOptions, which this setter never changes on power-level
        /// brands. There the property acts as a request to show or hide the Power Levels view. All
        /// of the work is queued on the main thread, so a read right after a set can still return
        /// the old value.
        /// </summary>
        public bool ShowOptions
        {
            get { return _showOptions; }
            set
            {
                // Power-level brands skip the change check and CheckCanExit entirely, so each
                // assignment queues a new action, even an assignment of the value already held.
                if (IsPowerLevelMainScreen)
                {
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        // Asking for options while Power Levels is hidden opens it and hides
                        // Diagnostics and Gauges. Any other case copies value into
                        // PowerLevelsIsVisible: setting false hides Power Levels, and setting true
                        // while it is already shown changes nothing.
                        if (!PowerLevelsIsVisible && value)
                        {
                            PowerLevelsIsVisible = true;
                            DiagnosticsIsVisible = false;
                            GaugesIsVisible = false;
                            ShowView(this, "PowerLevels", true);
                        }
                        else
                        {
                            PowerLevelsIsVisible = value;
                        }
                    });
                }
                else
                {
                    // On other brands nothing happens when the value is unchanged. A change passes
                    // through CheckCanExit first, so a page with a CanExit hook can hold it back,
                    // and the field itself is written later on the main thread.
                    if (_showOptions != value)
                    {
                        CheckCanExit(() =>
                        {
                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                _showOptions = value;
                                if(_showOptions)
                                {
                                    // Options and More never show together: turning options on
                                    // clears _showMore directly, and SetToOptions then announces
                                    // both. SetToOptions(true) also closes every feature page,
                                    // while SetToOptions(false) only re-raises the notifications.
                                    _showMore = false;
                                }
                                SetToOptions(_showOptions);
                            });
                        });
                    }
                }
            }
        }
        private bool _showMore;
        /// <summary>
        /// Mirrors the ShowOptions setter for the More view, on every brand. A change passes
        /// through CheckCanExit, and then, on the main thread, turning More on clears _showOptions
        /// and closes every feature page through SetToOptions.
        /// </summary>
        public bool ShowMore
        {
            get { return _showMore; }
            set
            {
                if (_showMore != value)
                {
                    CheckCanExit(() =>
                    {
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            _showMore = value;
                            if (_showMore)
                            {
                                _showOptions = false;
                            }
                            SetToOptions(_showMore);
                        });
                    });
                }
            }
        }
        public bool NotShowMore => !ShowMore;
        /// <summary>
        /// MainViewViewModel_OnShowEvent reads this flag to decide whether hiding the options view
        /// also closes the menu. SetToOptions(true) clears it.
        /// </summary>
        private bool _infoViewIsVisible;
        public bool InfoViewIsVisible
        {
            get { return _infoViewIsVisible; }
            set
            {
                if (_infoViewIsVisible != value)
                {
                    _infoViewIsVisible = value;
                    SafePropertyChanged("InfoViewIsVisible");
                }
            }
        }
        /// <summary>
        /// This is derived from ShowOptions and has no setter of its own, so its change
        /// notification comes only from SetToOptions.
        /// </summary>
        public bool ShowDetails => !ShowOptions;

        private bool _showHeaderEdit;
        /// <summary>
        /// The header edit and add members below are plain bindable values. Each setter stores the
        /// value and notifies only on a change, and the constructor seeds HeaderEditText with
        /// "EDIT".
        /// </summary>
        public bool ShowHeaderEdit { get => _showHeaderEdit; set { if (_showHeaderEdit != value) { _showHeaderEdit = value; SafePropertyChanged("ShowHeaderEdit"); } } }
        private string _headerEditText;
        public string HeaderEditText { get => _headerEditText; set { if (_headerEditText != value) { _headerEditText = value; SafePropertyChanged("HeaderEditText"); } } } 
        private ICommand _HeaderEditCommand;
        public ICommand HeaderEditCommand { get => _HeaderEditCommand; set { if (_HeaderEditCommand != value) { _HeaderEditCommand = value; SafePropertyChanged("HeaderEditCommand"); } } }
        private bool _showHeaderAdd;
        public bool ShowHeaderAdd { get => _showHeaderAdd; set { if (_showHeaderAdd != value) { _showHeaderAdd = value; SafePropertyChanged("ShowHeaderAdd"); } } }
        private ICommand _HeaderAddCommand;
        public ICommand HeaderAddCommand { get => _HeaderAddCommand; set { if (_HeaderAddCommand != value) { _HeaderAddCommand = value; SafePropertyChanged("HeaderAddCommand"); } } }

        /// <summary>
        /// The feature page flags follow one pattern: the setter acts only on a real change and
        /// notifies bindings. Many also call MainPageViewModel.Instance.ResetInfoCommand, guarded
        /// against a missing MainPageViewModel.
        /// </summary>
        private bool _axleGearRatioIsVisible;
        public bool AxleGearRatioIsVisible { get => _axleGearRatioIsVisible; set { if (_axleGearRatioIsVisible != value) { _axleGearRatioIsVisible = value; SafePropertyChanged("AxleGearRatioIsVisible"); if (!_splashScreenIsVisible && MainPageViewModel.Instance != null) { MainPageViewModel.Instance.ResetInfoCommand(); } } } }
        private bool _transferCaseIsVisible;
        public bool TransferCaseIsVisible { get => _transferCaseIsVisible; set { if (_transferCaseIsVisible != value) { _transferCaseIsVisible = value; SafePropertyChanged("TransferCaseIsVisible"); if (!_splashScreenIsVisible && MainPageViewModel.Instance != null) { MainPageViewModel.Instance.ResetInfoCommand(); } } } }
        private bool _lightingOptionsIsVisible;
        public bool LightingOptionsIsVisible { get => _lightingOptionsIsVisible; set { if (_lightingOptionsIsVisible != value) { _lightingOptionsIsVisible = value; SafePropertyChanged("LightingOptionsIsVisible"); } } }
        private bool _boostByGearIsVisible;
        public bool BoostByGearIsVisible { get => _boostByGearIsVisible; set { if (_boostByGearIsVisible != value) { _boostByGearIsVisible = value; SafePropertyChanged("BoostByGearIsVisible"); } } }
        private bool _tpmsIsVisible;
        public bool TPMSIsVisible { get => _tpmsIsVisible; set { if (_tpmsIsVisible != value) { _tpmsIsVisible = value; SafePropertyChanged("TPMSIsVisible"); } } }
        private bool _manualRegenIsVisible;
        public bool ManualRegenIsVisible { get => _manualRegenIsVisible; set { if (_manualRegenIsVisible != value) { _manualRegenIsVisible = value; SafePropertyChanged("ManualRegenIsVisible"); } } }
        private bool _enableDisableIsVisible;
        public bool EnableDisableIsVisible { get => _enableDisableIsVisible; set { if (_enableDisableIsVisible != value) { _enableDisableIsVisible = value; SafePropertyChanged("EnableDisableIsVisible"); } } }
        /// <summary>
        /// The DPF regen tile is created once in the constructor and put into the list by every
        /// InitializeFeatureList call. The overlay colour and text set through the two write-only
        /// properties below therefore survive a rebuild of the tile list.
        /// </summary>
        private FeatureItem _nextManualRegenFeatureItem;
        /// <summary>
        /// These are write-only pass-throughs to the regen tile's overlay. Nothing is stored in
        /// this class, so there is no getter to bind to.
        /// </summary>
        public Microsoft.Maui.Graphics.Color NextManualRegenColor { set { if (_nextManualRegenFeatureItem != null) _nextManualRegenFeatureItem.OverlayColor = value; } }
        public string NextManualRegenText { set { if (_nextManualRegenFeatureItem != null) _nextManualRegenFeatureItem.OverlayText = value; } }
        /// <summary>
        /// Reuses the single EnableDisableViewModel page for every on/off feature by handing it a
        /// title, a message and the read and write delegates that talk to the module. If that view
        /// model does not exist yet, nothing is shown and the busy indicator is left as it was.
        /// </summary>
        protected void ShowEnableDisable(string title, string message, Func<Task<bool>> read, Func<bool, Task> write)
        {
            if(EnableDisableViewModel.Instance != null)
            {
                EnableDisableViewModel.Instance.Title = title;
                EnableDisableViewModel.Instance.Message = message;
                EnableDisableViewModel.Instance.ReadFeatureEnabledDisabledStatus = read;
                EnableDisableViewModel.Instance.WriteFeatureEnabledDisabledStatus = write;
                EnableDisableIsVisible = true;
                ShowView(this, "EnableDisableViewModel", true);
                // SelectFeatureCommand turns the busy indicator on for on/off tiles before
                // reaching this method, and this is where those paths turn it off again once the
                // page is up.
                MainPageViewModel.Instance.BusyIndicator = false;
            }
        }

        private bool _tpmsIsOn;
        /// <summary>
        /// MenuExpandCommand refreshes the displayed state by writing _tpmsIsOn directly. Reading
        /// the module therefore never goes through this setter and never triggers a write.
        /// </summary>
        public bool TPMSIsOn
        {
            get { return _tpmsIsOn; }
            set
            {
                if (_tpmsIsOn != value)
                {
                    _tpmsIsOn = value;

                    // The new value is kept before the device answers. With the engine off or on
                    // a failed write it is switched back and the change is reported.
                    MainPageViewModel.Instance.BusyIndicator = true;
                    // EngineRunning answers through a callback, so the rest of the setter runs
                    // later. The busy indicator set just above is cleared on each branch inside
                    // it.
                    VehicleType.Instance.EngineRunning((engineRunning) =>
                    {
                        if (!engineRunning)
                        {
                            _tpmsIsOn = !value;
                            SafePropertyChanged("TPMSIsOn");
                            MainPageViewModel.Instance.BusyIndicator = false;
                            MainPageViewModel.Instance.MessageBox("Attention", "Engine must be on to set TPMS On / Off", "", "OK");
                        }
                        else
                        {
                            // _tpmsIsOn still holds the requested value when this call is made, so
                            // that is the value written. The callback gets a success flag once the
                            // write finishes.
                            _tpmsEnabledModel.WriteTPMSEnabled((writeTPMSEnabledSuccess) =>
                            {
                                MainPageViewModel.Instance.BusyIndicator = false;
                                if (!writeTPMSEnabledSuccess)
                                {
                                    _tpmsIsOn = !value;
                                    MainPageViewModel.Instance.MessageBox("Error", "Error setting TPMS On / Off", "", "OK");
                                }
                                // This is raised on success too, so bindings re-read the field
                                // whichever way the write went.
                                SafePropertyChanged("TPMSIsOn");
                                // When TPMS ends up off, whether by request or by rollback, the
                                // info command is reset.
                                if (!_tpmsIsOn && MainPageViewModel.Instance != null)
                                {
                                    MainPageViewModel.Instance.ResetInfoCommand();
                                }
                            }, _tpmsIsOn);
                        }
                    });
                }
            }
        }
        private bool _absInitializeIsVisible;
        public bool ABSInitializeIsVisible { get => _absInitializeIsVisible; set { if (_absInitializeIsVisible != value) { _absInitializeIsVisible = value; SafePropertyChanged("ABSInitializeIsVisible"); if (!_absInitializeIsVisible && MainPageViewModel.Instance != null) { MainPageViewModel.Instance.ResetInfoCommand(); } } } }
        private bool _brakePedalRelearnIsVisible;
        public bool BrakePedalRelearnIsVisible { get => _brakePedalRelearnIsVisible; set { if (_brakePedalRelearnIsVisible != value) { _brakePedalRelearnIsVisible = value; SafePropertyChanged("BrakePedalRelearnIsVisible"); if (!_brakePedalRelearnIsVisible && MainPageViewModel.Instance != null) { MainPageViewModel.Instance.ResetInfoCommand(); } } } }
        private bool _camCrankSyncIsVisible;
        public bool CAMCrankSyncIsVisible { get => _camCrankSyncIsVisible; set { if (_camCrankSyncIsVisible != value) { _camCrankSyncIsVisible = value; SafePropertyChanged("CAMCrankSyncIsVisible"); if (!_camCrankSyncIsVisible && MainPageViewModel.Instance != null) { MainPageViewModel.Instance.ResetInfoCommand(); } } } }
        private bool _engineOptionsIsVisible;
        public bool EngineOptionsIsVisible { get => _engineOptionsIsVisible; set { if (_engineOptionsIsVisible != value) { _engineOptionsIsVisible = value; SafePropertyChanged("EngineOptionsIsVisible"); if (!_engineOptionsIsVisible && MainPageViewModel.Instance != null) { MainPageViewModel.Instance.ResetInfoCommand(); } } } }
        private bool _highIdleIsVisible;
        public bool HighIdleIsVisible { get => _highIdleIsVisible; set { if (_highIdleIsVisible != value) { _highIdleIsVisible = value; SafePropertyChanged("HighIdleIsVisible"); if (!_highIdleIsVisible && MainPageViewModel.Instance != null) { MainPageViewModel.Instance.ResetInfoCommand(); } } } }
        private bool _powerLevelsIsVisible;
        /// <summary>
        /// The getter also requires a MainPageViewModel to exist with ShowSearching false, but the
        /// setter compares against the raw field. For example, with the field true and
        /// ShowSearching true the getter reads false, yet setting true again does nothing and
        /// raises no notification.
        /// </summary>
        public bool PowerLevelsIsVisible { get => _powerLevelsIsVisible && MainPageViewModel.Instance != null && !MainPageViewModel.Instance.ShowSearching; set { if (_powerLevelsIsVisible != value) { _powerLevelsIsVisible = value; SafePropertyChanged("PowerLevelsIsVisible"); if (!_powerLevelsIsVisible && MainPageViewModel.Instance != null) { MainPageViewModel.Instance.ResetInfoCommand(); } } } }
        private bool _throttleSensitivityIsVisible;
        public bool ThrottleSensitivityIsVisible { get => _throttleSensitivityIsVisible; set { if (_throttleSensitivityIsVisible != value) { _throttleSensitivityIsVisible = value; SafePropertyChanged("ThrottleSensitivityIsVisible"); if (!_throttleSensitivityIsVisible && MainPageViewModel.Instance != null) { MainPageViewModel.Instance.ResetInfoCommand(); } } } }
        private bool _tireSizeIsVisible;
        public bool TireSizeIsVisible { get => _tireSizeIsVisible; set { if (_tireSizeIsVisible != value) { _tireSizeIsVisible = value; SafePropertyChanged("TireSizeIsVisible"); if (!_tireSizeIsVisible && MainPageViewModel.Instance != null) { MainPageViewModel.Instance.ResetInfoCommand(); } } } }
        private bool _autoTireSizeAdjustIsVisible;
        public bool AutoTireSizeAdjustIsVisible { get => _autoTireSizeAdjustIsVisible; set { if (_autoTireSizeAdjustIsVisible != value) { _autoTireSizeAdjustIsVisible = value; SafePropertyChanged("AutoTireSizeAdjustIsVisible"); if (!_autoTireSizeAdjustIsVisible && MainPageViewModel.Instance != null) { MainPageViewModel.Instance.ResetInfoCommand(); } } } }
        private bool _splashScreenIsVisible;
        public bool SplashScreenIsVisible { get => _splashScreenIsVisible; set { if (_splashScreenIsVisible != value) { _splashScreenIsVisible = value; SafePropertyChanged("SplashScreenIsVisible"); if (!_splashScreenIsVisible && MainPageViewModel.Instance != null) { MainPageViewModel.Instance.ResetInfoCommand(); } } } }
        private bool _diagnosticsIsVisible;
        public bool DiagnosticsIsVisible { get => _diagnosticsIsVisible; set { if (_diagnosticsIsVisible != value) { _diagnosticsIsVisible = value; SafePropertyChanged("DiagnosticsIsVisible"); if (!_diagnosticsIsVisible && MainPageViewModel.Instance != null) { MainPageViewModel.Instance.ResetInfoCommand(); } } } }
        private bool _gaugesIsVisible;
        public bool GaugesIsVisible { get => _gaugesIsVisible; set { if (_gaugesIsVisible != value) { _gaugesIsVisible = value; SafePropertyChanged("GaugesIsVisible"); if (!_gaugesIsVisible && MainPageViewModel.Instance != null) { MainPageViewModel.Instance.ResetInfoCommand(); } } } }
        private bool _maxCruiseIsVisible;
        public bool MaxCruiseIsVisible { get => _maxCruiseIsVisible; set { if (_maxCruiseIsVisible != value) { _maxCruiseIsVisible = value; SafePropertyChanged("MaxCruiseIsVisible"); if (!_maxCruiseIsVisible && MainPageViewModel.Instance != null) { MainPageViewModel.Instance.ResetInfoCommand(); } } } }
        private bool _speedLimiterIsVisible;
        public bool SpeedLimiterIsVisible { get => _speedLimiterIsVisible; set { if (_speedLimiterIsVisible != value) { _speedLimiterIsVisible = value; SafePropertyChanged("SpeedLimiterIsVisible"); if (!_speedLimiterIsVisible && MainPageViewModel.Instance != null) { MainPageViewModel.Instance.ResetInfoCommand(); } } } }
        private bool _turboTimerIsVisible;
        public bool TurboTimerIsVisible { get => _turboTimerIsVisible; set { if (_turboTimerIsVisible != value) { _turboTimerIsVisible = value; SafePropertyChanged("TurboTimerIsVisible"); if (!_turboTimerIsVisible && MainPageViewModel.Instance != null) { MainPageViewModel.Instance.ResetInfoCommand(); } } } }
        private bool _webHelpIsVisible;
        /// <summary>
        /// Unlike the other flags, turning WebHelpIsVisible on also asks ShowView for WebHelpView.
        /// Turning it off only notifies.
        /// </summary>
        public bool WebHelpIsVisible { get => _webHelpIsVisible; set { if (_webHelpIsVisible != value) { _webHelpIsVisible = value; SafePropertyChanged("WebHelpIsVisible"); if (_webHelpIsVisible) { ShowView(this, "WebHelpView", true); } } } }
        private bool _webDTCIsVisible;
        public bool WebDTCIsVisible { get => _webDTCIsVisible; set { if (_webDTCIsVisible != value) { _webDTCIsVisible = value; SafePropertyChanged("WebDTCIsVisible"); } } }

        /// <summary>
        /// These Show...View commands build a new Command on each get. This one and
        /// ShowTransferCaseRatiosView remember the Back command in force before opening and
        /// reinstate it when Back is used, so the caller's Back chain survives. The later ones hide
        /// the Back button instead.
        /// </summary>
        public System.Windows.Input.ICommand ShowAxleGearRatiosView
        {
            get
            {
                return new Command(() =>
                {
                    var savedBackCommand = MainPageViewModel.Instance.BackCommand;
                    ShowOptions = false;
                    AxleGearRatioIsVisible = true;
                    ShowView(this, "AxleRatio", true);
                    MainPageViewModel.Instance.SetBack(new Command(() => 
                    {
                        MainPageViewModel.Instance.SetBack(savedBackCommand);
                        AxleGearRatioIsVisible = false;
                        ShowOptions = true;
                    }));
                });
            }
        }
        public System.Windows.Input.ICommand ShowTransferCaseRatiosView
        {
            get
            {
                return new Command(() =>
                {
                    var savedBackCommand = MainPageViewModel.Instance.BackCommand;
                    ShowOptions = false;
                    TransferCaseIsVisible = true;
                    ShowView(this, "TransferCase", true);
                    MainPageViewModel.Instance.SetBack(new Command(() =>
                    {
                        MainPageViewModel.Instance.SetBack(savedBackCommand);
                        TransferCaseIsVisible = false;
                        ShowOptions = true;
                    }));
                });
            }
        }
        /// <summary>
        /// As in the option pages below, Back here hides the page and the Back button and re-shows
        /// the options list; no earlier Back command is restored.
        /// </summary>
        public System.Windows.Input.ICommand ShowEngineOptionsView
        {
            get
            {
                return new Command(() =>
                {
                    ShowOptions = false;
                    EngineOptionsIsVisible = true;
                    ShowView(this, "Engine", true);
                    MainPageViewModel.Instance.SetBack(new Command(() =>
                    {
                        EngineOptionsIsVisible = false;
                        MainPageViewModel.Instance.BackIsVisible = false;
                        ShowOptions = true;
                    }));
                });
            }
        }
        /// <summary>
        /// ShowSwayBarSystemView, ShowAxleLockersView and ShowBrakeLockersView only write their own
        /// name to StatusMessage and open no page.
        /// </summary>
        public System.Windows.Input.ICommand ShowSwayBarSystemView
        {
            get
            {
                return new Command(() =>
                {
                    StatusMessage = "ShowSwayBarSystemView";
                });
            }
        }
        public System.Windows.Input.ICommand ShowAxleLockersView
        {
            get
            {
                return new Command(() =>
                {
                    StatusMessage = "ShowAxleLockersView";
                });
            }
        }
        public System.Windows.Input.ICommand ShowBrakeLockersView
        {
            get
            {
                return new Command(() =>
                {
                    StatusMessage = "ShowBrakeLockersView";
                });
            }
        }
        public System.Windows.Input.ICommand ShowTireSizeView
        {
            get
            {
                return new Command(() =>
                {
                    ShowOptions = false;
                    TireSizeIsVisible = true;
                    ShowView(this, "TireSize", true);
                    MainPageViewModel.Instance.SetBack(new Command(() =>
                    {
                        TireSizeIsVisible = false;
                        MainPageViewModel.Instance.BackIsVisible = false;
                        ShowOptions = true;
                    }));
                });
            }
        }
        public System.Windows.Input.ICommand ShowAutoTireSizeAdjustView
        {
            get
            {
                return new Command(() =>
                {
                    ShowOptions = false;
                    AutoTireSizeAdjustIsVisible = true;
                    ShowView(this, "AutoTireSizeAdjust", true);
                    MainPageViewModel.Instance.SetBack(new Command(() =>
                    {
                        AutoTireSizeAdjustIsVisible = false;
                        MainPageViewModel.Instance.BackIsVisible = false;
                        ShowOptions = true;
                    }));
                });
            }
        }
        public System.Windows.Input.ICommand ShowTirePressureSettingsView
        {
            get
            {
                return new Command(() =>
                {
                    ShowOptions = false;
                    TPMSIsVisible = true;
                    ShowView(this, "TPMS", true);
                    MainPageViewModel.Instance.SetBack(new Command(() =>
                    {
                        TPMSIsVisible = false;
                        MainPageViewModel.Instance.BackIsVisible = false;
                        ShowOptions = true;
                    }));
                });
            }
        }
        
        public System.Windows.Input.ICommand ShowSplashScreensView
        {
            get
            {
                return new Command(() =>
                {
                    ShowOptions = false;
                    SplashScreenIsVisible = true;
                    ShowView(this, "SplashScreen", true);
                    MainPageViewModel.Instance.SetBack(new Command(() =>
                    {
                        SplashScreenIsVisible = false;
                        MainPageViewModel.Instance.BackIsVisible = false;
                        ShowOptions = true;
                    }));
                });
            }
        }
        public System.Windows.Input.ICommand ShowBrakePedalRelearnView
        {
            get
            {
                return new Command(() =>
                {
                    ShowOptions = false;
                    BrakePedalRelearnIsVisible = true;
                    ShowView(this, "BrakePedalRelearn", true);
                    MainPageViewModel.Instance.SetBack(new Command(() =>
                    {
                        BrakePedalRelearnIsVisible = false;
                        MainPageViewModel.Instance.BackIsVisible = false;
                        ShowOptions = true;
                    }));
                });
            }
        }
        public System.Windows.Input.ICommand ShowABSInitializationView
        {
            get
            {
                return new Command(() =>
                {
                    ShowOptions = false;
                    ABSInitializeIsVisible = true;
                    ShowView(this, "ABSInit", true);
                    MainPageViewModel.Instance.SetBack(new Command(() =>
                    {
                        ABSInitializeIsVisible = false;
                        MainPageViewModel.Instance.BackIsVisible = false;
                        ShowOptions = true;
                    }));
                });
            }
        }
        public System.Windows.Input.ICommand ShowCAMCrankSyncView
        {
            get
            {
                return new Command(() =>
                {
                    ShowOptions = false;
                    CAMCrankSyncIsVisible = true;
                    ShowView(this, "CAMCrankSync", true);
                    MainPageViewModel.Instance.SetBack(new Command(() =>
                    {
                        CAMCrankSyncIsVisible = false;
                        MainPageViewModel.Instance.BackIsVisible = false;
                        ShowOptions = true;
                    }));
                });
            }
        }

        /// <summary>
        /// Home goes through the ShowOptions setter. On power-level brands it therefore opens the
        /// Power Levels view rather than the options list.
        /// </summary>
        public System.Windows.Input.ICommand NavHomeButton
        {
            get
            {
                return new Command(() => 
                { 
                    ShowOptions = true;
                });
            }
        }
        /// <summary>
        /// Maps the command parameter from the view to an InfoHelpViewModel page. Some keys differ
        /// from the enum names, such as "SplashScreens" for Views.SplashScreen and "ABSInit" for
        /// Views.ABSInitialization. An unknown key only sets StatusMessage.
        /// </summary>
        public System.Windows.Input.ICommand InfoButton
        {
            get
            {
                return new Command<string>((menuItem) =>
                {
                    StatusMessage = "Info for " + menuItem;
                    switch(menuItem)
                    {
                        case "TireSize":
                            MainPageViewModel.Instance.ShowInformation(InfoHelpViewModel.Views.TireSize);
                            break;
                        case "AutoTireSizeAdjust":
                            MainPageViewModel.Instance.ShowInformation(InfoHelpViewModel.Views.AutoTireSizeAdjust);
                            break;
                        case "TirePressure":
                            MainPageViewModel.Instance.ShowInformation(InfoHelpViewModel.Views.TirePressure);
                            break;
                        case "TPMSOnOff":
                            MainPageViewModel.Instance.ShowInformation(InfoHelpViewModel.Views.TPMSOnOff);
                            break;
                        case "AxleGearRatio":
                            MainPageViewModel.Instance.ShowInformation(InfoHelpViewModel.Views.AxleGearRatio);
                            break;
                        case "TransferCaseGearRatio":
                            MainPageViewModel.Instance.ShowInformation(InfoHelpViewModel.Views.TransferCaseGearRatio);
                            break;
                        case "AutoStartStop":
                            MainPageViewModel.Instance.ShowInformation(InfoHelpViewModel.Views.AutoStartStop);
                            break;
                        case "SplashScreens":
                            MainPageViewModel.Instance.ShowInformation(InfoHelpViewModel.Views.SplashScreen);
                            break;
                        case "ABSInit":
                            MainPageViewModel.Instance.ShowInformation(InfoHelpViewModel.Views.ABSInitialization);
                            break;
                        case "BrakePedalRelearn":
                            MainPageViewModel.Instance.ShowInformation(InfoHelpViewModel.Views.BrakePedalRelearn);
                            break;
                        case "CAMCrankSync":
                            MainPageViewModel.Instance.ShowInformation(InfoHelpViewModel.Views.CAMCrankSync);
                            break;
                    }
                });
            }
        }

        private bool _autoStartStop;

        /// <summary>
        /// Unlike TPMSIsOn, this setter does not store the requested value: _autoStartStop is
        /// updated only from the module's reply in startStopCallback. The module is written only
        /// while the engine is running.
        /// </summary>
        public bool AutoStartStop
        {
            get { return _autoStartStop; }
            set
            {
                if (_autoStartStop != value)
                {
                    // The write callback and the failed-start path share this action, so both
                    // report the same error text.
                    Action showError = new Action(() =>
                    {
                        MainPageViewModel.Instance.MessageBox("Error", "Error setting Auto Start / Stop", "", "OK");
                    });

                    // The reply is Error, On or some other result. Any result that is not Error
                    // and not On is stored as off.
                    Action<StartStop.Results> startStopCallback = new Action<StartStop.Results>((result) =>
                    {
                        if (result == StartStop.Results.Error)
                        {
                            showError();
                        }
                        else
                        {
                            _autoStartStop = result == StartStop.Results.On ? true : false;
                            SafePropertyChanged("AutoStartStop");
                        }
                    });

                    MainPageViewModel.Instance.BusyIndicator = true;
                    VehicleType.Instance.EngineRunning((engineRunning) =>
                    {
                        if (!engineRunning)
                        {
                            MainPageViewModel.Instance.BusyIndicator = false;
                            MainPageViewModel.Instance.MessageBox("Attention", "Engine must be on to set Auto Start / Stop", "", "OK");
                        }
                        else
                        {
                            // WriteAutoStartStop returns false when it does not accept the
                            // request. That case is handled here by clearing the busy indicator
                            // and reporting the error.
                            if (!_startStopModel.WriteAutoStartStop(value, startStopCallback))
                            {
                                MainPageViewModel.Instance.BusyIndicator = false;
                                showError();
                            }
                        }
                    });

                    // This is raised at once, before any reply. A bound switch therefore re-reads
                    // the unchanged field and shows the old state until startStopCallback stores
                    // the module's result.
                    SafePropertyChanged("AutoStartStop");
                }
            }
        }
        /// <summary>
        /// These are plain auto-properties with no change notification. MenuExpandCommand reads
        /// them to decide whether a section has just been opened.
        /// </summary>
        public bool DrivetrainIsExpanded { get; set; }
        public bool TireOptionsIsExpanded { get; set; }

        /// <summary>
        /// When the Drivetrain or Tire Options section is expanded, reads the current Auto
        /// Start/Stop or TPMS state from the module. Collapsing a section, or passing any other
        /// parameter, does nothing.
        /// </summary>
        public System.Windows.Input.ICommand MenuExpandCommand
        {
            get
            {
                return new Command<string>((menuItem) =>
                {
                    switch (menuItem)
                    {
                        case "Drivetrain":
                            if (DrivetrainIsExpanded)
                            {
                                Action<StartStop.Results> startStopCallback = new Action<StartStop.Results>((result) =>
                                {
                                    if (result != StartStop.Results.Error)
                                    {
                                        // The backing field is written directly, so the
                                        // AutoStartStop setter, which would write to the module,
                                        // is not triggered. An Error result leaves the old value
                                        // in place.
                                        _autoStartStop = result == StartStop.Results.On ? true : false;
                                        SafePropertyChanged("AutoStartStop");
                                    }
                                });

                                _startStopModel.ReadAutoStartStop(startStopCallback);
                            }
                            break;
                        case "TireOptions":
                            if (TireOptionsIsExpanded)
                            {
                                Action<TPMSEnabled.Results> tpmsEnabledCallback = new Action<TPMSEnabled.Results>((result) =>
                                {
                                    if (result != TPMSEnabled.Results.Error)
                                    {
                                        // Here, too, the field is set without the setter, so
                                        // refreshing the TPMS display never writes the value back
                                        // to the module.
                                        _tpmsIsOn = result == TPMSEnabled.Results.On ? true : false;
                                        SafePropertyChanged("TPMSIsOn");
                                    }
                                });
                                _tpmsEnabledModel.ReadTPMSEnabled(tpmsEnabledCallback);
                            }
                            break;
                    }
                });
            }
        }

        /// <summary>
        /// One model each handles the Auto Start/Stop and TPMS on/off reads and writes. Both are
        /// created in the constructor and used by the setters and by MenuExpandCommand.
        /// </summary>
        Models.StartStop _startStopModel;
        Models.TPMSEnabled _tpmsEnabledModel;

        /// <summary>
        /// The constructor registers this object as the shared Instance before anything else, so
        /// code reached from the setters below can already find it.
        /// </summary>
        public MainViewViewModel()
        {
            _instance = this;
            if (!IsPowerLevelMainScreen)
            {
                // This is skipped on power-level brands, where ShowOptions would open Power Levels
                // instead. Because of CheckCanExit and the main-thread queue, the options list may
                // appear only after the constructor returns.
                ShowOptions = true;
            }

            HeaderEditText = "EDIT";

            _startStopModel = new Models.StartStop();
            _tpmsEnabledModel = new Models.TPMSEnabled();

            _nextManualRegenFeatureItem = new FeatureItem()
                {
                    ID = "ManualRegen",
                    Name = "DPF Regen",
                    ImageSourceString = "manual_regen.png",
                    OverlayColor = Colors.Green,
                    OverlayText = "200 miles",
                    HasOverlay = false,
                };

            // Subscribes to OnShowEvent so that MainViewViewModel_OnShowEvent runs whenever a
            // content view is shown or hidden.
            OnShowEvent += MainViewViewModel_OnShowEvent;
        }
        /// <summary>
        /// Holds every tile this screen can show, in display order. GetSupportedFeatures copies
        /// items from it by ID, so the same FeatureItem objects appear in both lists.
        /// </summary>
        private List<FeatureItem> _featureItemsList;
        /// <summary>
        /// Builds a fresh master tile list; each rebuild creates new tiles except the shared regen
        /// tile. Call it before GetSupportedFeatures, and again after a template change, because
        /// the PowerLevels name and some images are chosen from the current flags at build time.
        /// </summary>
        public void InitializeFeatureList()
        {
            _featureItemsList = new List<FeatureItem>()
            {
                new FeatureItem()
                {
                    // The name follows PowerLevelsViewModel.GetAPPModeOnlyFlag() at build time.
                    // The COMP brand gets the wide images here and for ECT Protect.
                    ID = "PowerLevels",
                    Name = PowerLevelsViewModel.GetAPPModeOnlyFlag() ? "Pedal Sensitivity" : "Power Level",
                    ImageSourceString = IsCompBrand ? "power_levels_wide.png" : "power_levels.png",
                    OverlayColor = Colors.Transparent,
                    OverlayText = "",
                    HasOverlay = false,
                },
                new FeatureItem()
                {
                    ID = "TireSize",
                    Name = "Tire Size",
                    ImageSourceString = "tire_size.png",
                    OverlayColor = Colors.Transparent,
                    OverlayText = "",
                    HasOverlay = false,
                },
                new FeatureItem()
                {
                    ID = "AxleRatio",
                    Name = "Gear Ratio",
                    ImageSourceString = "axle_gear_ratio.png",
                    OverlayColor = Colors.Transparent,
                    OverlayText = "",
                    HasOverlay = false,
                },
                new FeatureItem()
                {
                    ID = "TPMS",
                    Name = "TPMS",
                    ImageSourceString = "tpms.png",
                    OverlayColor = Colors.Transparent,
                    OverlayText = "",
                    HasOverlay = false,
                },
                new FeatureItem()
                {
                    ID = "ButtonRecall",
                    Name = "Button Recall",
                    ImageSourceString = "button_recall_off.png",
                    OverlayColor = Colors.Transparent,
                    OverlayText = "",
                    HasOverlay = false,
                    IsToggle = true,
                },
                new FeatureItem()
                {
                    ID = "TurboTimer",
                    Name = "Turbo Timer",
                    ImageSourceString = "turbo_timer.png",
                    OverlayColor = Colors.Transparent,
                    OverlayText = "",
                    HasOverlay = false,
                },
                new FeatureItem()
                {
                    ID = "MaxCruise",
                    Name = "Max Cruise",
                    ImageSourceString = "max_cruise.png",
                    OverlayColor = Colors.Transparent,
                    OverlayText = "",
                    HasOverlay = false,
                },
                new FeatureItem()
                {
                    ID = "SpeedLimiter",
                    Name = "Speed Limiter",
                    ImageSourceString = "speed_limiter_off.png",
                    OverlayColor = Colors.Transparent,
                    OverlayText = "",
                    HasOverlay = false,
                },
                new FeatureItem()
                {
                    ID = "FogsAndHighBeams",
                    Name = "Fog/Hi Beams",
                    ImageSourceString = "headlights_off.png",
                    OverlayColor = Colors.Transparent,
                    OverlayText = "",
                    HasOverlay = false,
                    IsToggle = true,
                },
                new FeatureItem()
                {
                    ID = "ECTProtect",
                    Name = "ECT Protect",
                    ImageSourceString = IsCompBrand ? "ect_protect_off_wide.png" : "ect_protect_off.png",
                    OverlayColor = Colors.Transparent,
                    OverlayText = "",
                    HasOverlay = false,
                },
                new FeatureItem()
                {
                    ID = "DisplayGear",
                    Name = "Display Gear",
                    ImageSourceString = "display_gear_off.png",
                    OverlayColor = Colors.Transparent,
                    OverlayText = "",
                    HasOverlay = false,
                    IsToggle = true,
                },
                new FeatureItem()
                {
                    ID = "SwayBar",
                    Name = "Sway Bar",
                    ImageSourceString = "swaybar_off.png",
                    OverlayColor = Colors.Transparent,
                    OverlayText = "",
                    HasOverlay = false,
                    IsToggle = true,
                },
                new FeatureItem()
                {
                    ID = "AxleLock",
                    Name = "Axle Lock",
                    ImageSourceString = "lockers_off.png",
                    OverlayColor = Colors.Transparent,
                    OverlayText = "",
                    HasOverlay = false,
                    IsToggle = true,
                },
                new FeatureItem()
                {
                    ID = "TCKill",
                    Name = "TC Kill",
                    ImageSourceString = "traction_control_off.png",
                    OverlayColor = Colors.Transparent,
                    OverlayText = "",
                    HasOverlay = false,
                    IsToggle = true,
                },
                new FeatureItem()
                {
                    ID = "MDSDisable",
                    Name = "MDS",
                    ImageSourceString = "mds_disable_off.png",
                    OverlayColor = Colors.Transparent,
                    OverlayText = "",
                    HasOverlay = false,
                    IsToggle = true,
                },
                new FeatureItem()
                {
                    ID = "AutoSS",
                    Name = "Auto SS",
                    ImageSourceString = "auto_start_stop_off.png",
                    OverlayColor = Colors.Transparent,
                    OverlayText = "",
                    HasOverlay = false,
                },
                new FeatureItem()
                {
                    ID = "HonkWarning",
                    Name = "Honk Warning",
                    ImageSourceString = "honk_warning_off.png",
                    OverlayColor = Colors.Transparent,
                    OverlayText = "",
                    HasOverlay = false,
                    IsToggle = true,
                },
                new FeatureItem()
                {
                    ID = "BatteryManagementSystem",
                    Name = "BMS",
                    ImageSourceString = "battery_management_system_off.png",
                    OverlayColor = Colors.Transparent,
                    OverlayText = "",
                    HasOverlay = false,
                    IsToggle = true,
                },
                new FeatureItem()
                {
                    ID = "FanControl",
                    Name = "Fan Control",
                    ImageSourceString = "fan_control_off.png",
                    OverlayColor = Colors.Transparent,
                    OverlayText = "",
                    HasOverlay = false,
                    IsToggle = true,
                },
                new FeatureItem()
                {
                    ID = "VP44PumpWireTappedState",
                    Name = "PW Status",
                    ImageSourceString = "fan_control_off.png",
                    OverlayColor = Colors.Transparent,
                    OverlayText = "",
                    HasOverlay = false,
                    IsToggle = true,
                },
                _nextManualRegenFeatureItem,
                new FeatureItem()
                {
                    ID = "Diagnostics",
                    Name = "Diagnostics",
                    ImageSourceString = "diagnostics.png",
                    OverlayColor = Colors.Transparent,
                    OverlayText = "",
                    HasOverlay = false,
                },
                new FeatureItem()
                {
                    ID = "HighIdle",
                    Name = "High Idle",
                    ImageSourceString = "high_idle.png",
                    OverlayColor = Colors.Transparent,
                    OverlayText = "",
                    HasOverlay = false,
                },
                new FeatureItem()
                {
                    ID = "TransferCase",
                    Name = "Transfer Case Ratio",
                    ImageSourceString = "transfer_case.png",
                    OverlayColor = Colors.Transparent,
                    OverlayText = "",
                    HasOverlay = false,
                },
                new FeatureItem()
                {
                    ID = "LightingOptions",
                    Name = "Lighting Options",
                    ImageSourceString = "headlights_off.png",
                    OverlayColor = Colors.Transparent,
                    OverlayText = "",
                    HasOverlay = false,
                },
                new FeatureItem()
                {
                    ID = "RemoteStartDuration",
                    Name = "Remote Start Duration",
                    ImageSourceString = "remote_start_duration_off.png",
                    OverlayColor = Colors.Transparent,
                    OverlayText = "",
                    HasOverlay = false,
                },
            };
        }

        /// <summary>
        /// Rebuilds FeatureItemCollection from the master list according to what the current
        /// template offers. Each CheckFeatureSupport call adds at most one tile, so the order of
        /// the calls here sets the tile order on screen.
        /// </summary>
        public void GetSupportedFeatures()
        {
            _featureItemCollection = new ObservableCollectionEx<FeatureItem>();
            // Notifications stay off while the new collection fills, and a single
            // FeatureItemCollection change is raised at the end.
            _featureItemCollection.SuppressNotification = true;

            // This is true when any key from this lighting group exists in the template. When it
            // is true, the separate Fog/Hi Beams tile is held back and Lighting Options is added
            // unconditionally.
            bool hasTwoINFeature = Feature.FeatureList.ContainsKey("DRLDropout") || Feature.FeatureList.ContainsKey("DRLLocation") || Feature.FeatureList.ContainsKey("LicenseDropout") || Feature.FeatureList.ContainsKey("DarkMode") || Feature.FeatureList.ContainsKey("HeadlampSwitch") || Feature.FeatureList.ContainsKey("DRLType") || Feature.FeatureList.ContainsKey("DRLAmber");

            CheckFeatureSupport("PowerLevel", "PowerLevels");
            CheckFeatureSupport("TireSizeMod", "TireSize");
            CheckFeatureSupport("AxleMod", "AxleRatio");
            CheckFeatureSupport("TPMSMod", "TPMS");
            // Button Recall has no single template key. It is shown when Feature.RecallFeatureList
            // holds at least one entry, and a null list counts as empty.
            if (Feature.RecallFeatureList?.Count > 0)
            {
                var recallFeature = _featureItemsList.Where(f => (f.ID == "ButtonRecall")).FirstOrDefault();
                if (recallFeature != null)
                    _featureItemCollection.Add(recallFeature);
            }
            CheckFeatureSupport("TTEGTEnable", "TurboTimer");
            CheckFeatureSupport("MaxCruise", "MaxCruise");
            CheckFeatureSupport("SpeedLimiter", "SpeedLimiter");
            // doNotAdd is hasTwoINFeature, so outside demo mode this tile is skipped whenever one
            // of the lighting keys above is present.
            CheckFeatureSupport("FogsAndBeams", "FogsAndHighBeams", hasTwoINFeature);
            CheckFeatureSupport("ECTProtect", "ECTProtect");
            CheckFeatureSupport("DisplayGear", "DisplayGear");
            CheckFeatureSupport("SwayBar", "SwayBar");
            CheckFeatureSupport("AxleLock", "AxleLock");
            CheckFeatureSupport("TCKill", "TCKill");
            CheckFeatureSupport("MDSDisable", "MDSDisable");
            CheckFeatureSupport("AutoSS", "AutoSS");
            CheckFeatureSupport("HonkWarning", "HonkWarning");
            CheckFeatureSupport("BatteryManagementSystem", "BatteryManagementSystem");
            CheckFeatureSupport("FanControl", "FanControl");
            CheckFeatureSupport("VP44PumpWireTappedState", "VP44PumpWireTappedState");
            CheckFeatureSupport("ManualRegen", "ManualRegen");
            CheckFeatureSupport("DTCRead", "Diagnostics");
            CheckFeatureSupport("HighIdle", "HighIdle");
            CheckFeatureSupport("TransferCase", "TransferCase");
            // An empty key passes the key test in CheckFeatureSupport unconditionally. For
            // example, a template with only DarkMode from the group still gets the Lighting
            // Options tile through this branch.
            if(hasTwoINFeature)
            {
                CheckFeatureSupport(string.Empty, "LightingOptions");
            }
            else
            {
                CheckFeatureSupport("DRLDropout", "LightingOptions");
            }
            CheckFeatureSupport("RemoteStartDuration", "RemoteStartDuration");

            _featureItemCollection.SuppressNotification = false;
            SafePropertyChanged("FeatureItemCollection");
        }

        /// <summary>
        /// Adds the master-list tile with the given ID to the collection being built and returns
        /// whether it did. The key test passes when key is empty or present in Feature.FeatureList.
        /// An ID missing from the master list adds nothing and is reported through StatusMessage.
        /// </summary>
        protected bool CheckFeatureSupport(string key, string id, bool doNotAdd = false)
        {
            bool added = false;

            // && binds tighter than ||, so the test reads (key passes && !doNotAdd) || demo mode,
            // and demo mode adds the tile regardless of key or doNotAdd. For example, key
            // "SwayBar" absent from the template gives false with demo off and true with demo on.
            if (((key == string.Empty) || Feature.FeatureList.ContainsKey(key)) && !doNotAdd || MainPageViewModel.Instance.IsDemoMode)
            {
                var item = _featureItemsList.Where(f => (f.ID == id)).FirstOrDefault();
                if (item != null)
                {
                    _featureItemCollection.Add(item);
                    added = true;
                }
                else
                    StatusMessage = "Feature not in Feature Items List: " + id;
            }
            if (!added)
            {
                StatusMessage = "Feature not in Feature List: " + id;
            }

            return added;
        }

        /// <summary>
        /// Handles only the "MainOptions" content view. Showing it resets MainPageViewModel's info
        /// command, and hiding it closes the menu when the info view is open. Any other view name
        /// is ignored.
        /// </summary>
        protected void MainViewViewModel_OnShowEvent(object sender, ShowEventArgs showEventArgs)
        {
            if (showEventArgs.ContentViewName.Equals("MainOptions"))
            {
                if (MainPageViewModel.Instance != null)
                {
                    if (showEventArgs.Showing)
                    {
                        MainPageViewModel.Instance.ResetInfoCommand();
                    }
                    else
                    {
                        // Instance is the static reference set by the constructor; with a single
                        // view model it is this object.
                        if (Instance.InfoViewIsVisible)
                        {
                            MainPageViewModel.Instance.CloseMenu();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles a tile tap, with the tile ID as parameter. In order it turns on busy for on/off
        /// IDs, decides whether the template tile message appears as a box, pre-reads Auto
        /// Start/Stop, shows or captures the template message, then dispatches on the ID. Command
        /// does not await the async body, so its later steps run after the tap handler returns.
        /// </summary>
        public ICommand SelectFeatureCommand
        {
            get
            {
                return new Command<object>(async (id) =>
                {
                    var featureID = id as string;
                    // The busy state at the time of the tap is remembered, so each dialog below
                    // can clear the indicator while it waits for the user and put it back
                    // afterwards.
                    var wasBusy = MainPageViewModel.Instance.BusyIndicator;

                    // Busy is turned on for these IDs. The cases below turn it off through
                    // ShowEnableDisable, the option pickers, or just before their message boxes.
                    if (featureID is "ButtonRecall" or "DisplayGear" or "HonkWarning" or "BoostByGear" or "FogsAndHighBeams" or "SwayBarToggle" or "AxleLock" or "TCKill" or "AutoSS" or "Gauges" or "MDSDisable" or "RemoteStartDuration" or "FanEnable" or "VP44PumpWireTappedState")
                    {
                        MainPageViewModel.Instance.BusyIndicator = true;
                    }

                    bool templateMessageWasShown = false;
                    var showTileMessage = false;
                    
                    // The template tile message appears as a box only for a tile that is in the
                    // current collection and is not a toggle. For example, SwayBar is created with
                    // IsToggle = true, so its message is kept for the enable/disable page instead.
                    foreach (var item in FeatureItemCollection as IEnumerable<FeatureItem>)
                    {
                        if ((item.ID == featureID) && !item.IsToggle)
                        {
                            showTileMessage = true;
                            break;
                        }
                    }
                    // byte.MaxValue serves as the "no reading" mark. It is the starting value and
                    // is compared with the module's reply below, and the AutoSS case opens its
                    // picker only for any other value. A reply equal to it shows message "30" and
                    // ends there.
                    int autoSSCurrentValue = byte.MaxValue;
                    if (featureID == "AutoSS" && !MainPageViewModel.Instance.IsDemoMode && Feature.FeatureList.ContainsKey("AutoSS"))
                    {
                        var autoSSTemp = Feature.FeatureList["AutoSS"];
                        if (autoSSTemp != null)
                        {
                            autoSSCurrentValue = await autoSSTemp.ReadInt();
                            if (autoSSCurrentValue == byte.MaxValue)
                            {
                                MainPageViewModel.Instance.BusyIndicator = false;
                                await MainPageViewModel.Instance.MessageBoxAsync("INFORMATION", Feature.GetMessageByID("30"), "", "OK", backgroundColor: Colors.DarkOliveGreen);
                                MainPageViewModel.Instance.BusyIndicator = wasBusy;
                            }
                            // Whenever the AutoSS feature is found, its tile message is not shown
                            // as a box. The loop below only captures it into featureMessage, which
                            // becomes the picker's message.
                            showTileMessage = false;
                        }
                    }
                    string featureMessage = string.Empty;
                    // Looks through the aliases for this tile and uses the first one that has a
                    // SKU-specific tile or tile_yes_no message. When showTileMessage is false the
                    // loop stops at that alias without showing anything, leaving the text in
                    // featureMessage for the dialogs below.
                    var featureList = FeatureAlias.GetFeaturesByFeatureId(featureID);
                    if (featureList != null && featureList.Count() > 0)
                    {
                        foreach (var featureItem in featureList)
                        {
                            if (featureItem.GetSkuSpecificMessage(TemplateMessageTypes.tile, out featureMessage))
                            {
                                if (!showTileMessage)
                                {
                                    break;
                                }
                                // The box is shown with busy off, and busy is restored afterwards.
                                // Setting templateMessageWasShown makes the AxleRatio,
                                // TransferCase, ManualRegen and ECTProtect cases skip their
                                // built-in messages.
                                MainPageViewModel.Instance.BusyIndicator = false;
                                await MainPageViewModel.Instance.MessageBoxAsync("INFORMATION", featureMessage, "", "OK", backgroundColor: Colors.DarkOliveGreen);
                                MainPageViewModel.Instance.BusyIndicator = wasBusy;
                                templateMessageWasShown = true;
                                break;
                            }
                            if (featureItem.GetSkuSpecificMessage(TemplateMessageTypes.tile_yes_no, out featureMessage))
                            {
                                if (!showTileMessage)
                                {
                                    break;
                                }
                                MainPageViewModel.Instance.BusyIndicator = false;
                                // A true result from this two-button box ends the command at once,
                                // with no page opened and the busy indicator left off. Otherwise
                                // busy is restored and the tap continues as after a shown tile
                                // message.
                                if (await MainPageViewModel.Instance.MessageBoxAsync("INFORMATION", featureMessage, "CONTINUE", "CANCEL", backgroundColor: Colors.DarkOliveGreen))
                                    return;
                                MainPageViewModel.Instance.BusyIndicator = wasBusy;
                                templateMessageWasShown = true;
                                break;
                            }
                        }
                    }

                    switch (featureID)
                    {
                        // On/off features go through ShowEnableDisable: read returns whether the
                        // feature is on, and write receives the new state. Button Recall uses
                        // Feature's recall helpers, and it counts as on when RecallEnabled()
                        // returns 1.
                        case "ButtonRecall":
                            ShowEnableDisable("Button Recall", featureMessage, async () =>
                            {
                                return await Feature.RecallEnabled() == 1;
                            }, async (enabled) =>
                            {
                                await Feature.WriteRecallFeatures(enabled ? 1 : 0);
                            });
                            break;
                        case "DisplayGear":
                            ShowEnableDisable("Current Gear", featureMessage, async () =>
                            {
                                // The feature is looked up inside each delegate, at the moment the
                                // page reads or writes, rather than once here. A missing feature
                                // reads as off.
                                Feature displayGearFeature = Feature.FeatureList.ContainsKey(featureID) ? Feature.FeatureList[featureID] : null;
                                return ((displayGearFeature != null) && (await displayGearFeature.ReadInt() == 1));
                            }, async (enabled) =>
                            {
                                Feature displayGearFeature = Feature.FeatureList.ContainsKey(featureID) ? Feature.FeatureList[featureID] : null;
                                await displayGearFeature?.WriteInt(enabled ? 1 : 0);
                            });
                            break;
                        // Outside demo mode this case opens nothing; in demo mode it only shows a
                        // notice.
                        case "HighIdle":
                            if (MainPageViewModel.Instance.IsDemoMode)
                            {
                                await MainPageViewModel.Instance.MessageBoxAsync("ATTENTION", "This feature is available on some applications.", "", "OK");
                            }
                            break;
                        // Page features share one pattern: hide the options list, set the page's
                        // flag, ask ShowView for the page named by featureID, and install a Back
                        // command. That Back command clears the flag, hides the Back button and
                        // shows the options list again.
                        case "PowerLevels":
                            ShowOptions = false;
                            PowerLevelsIsVisible = true;
                            ShowView(this, featureID, true);
                            MainPageViewModel.Instance.SetBack(new Command(() =>
                            {
                                PowerLevelsIsVisible = false;
                                MainPageViewModel.Instance.BackIsVisible = false;
                                ShowOptions = true;
                            }));
                            break;
                        case "ThrottleSensitivity":
                            ShowOptions = false;
                            ThrottleSensitivityIsVisible = true;
                            ShowView(this, featureID, true);
                            MainPageViewModel.Instance.SetBack(new Command(() =>
                            {
                                ThrottleSensitivityIsVisible = false;
                                MainPageViewModel.Instance.BackIsVisible = false;
                                ShowOptions = true;
                            }));
                            break;
                        case "TireSize":
                            ShowOptions = false;
                            TireSizeIsVisible = true;
                            ShowView(this, featureID, true);
                            MainPageViewModel.Instance.SetBack(new Command(() => 
                            {
                                TireSizeIsVisible = false;
                                MainPageViewModel.Instance.BackIsVisible = false;
                                ShowOptions = true;
                            }));
                            break;
                        case "AxleRatio":
                            // The gear warning is skipped when a template message was already
                            // shown. Otherwise the page opens only when this CONTINUE/CANCEL box
                            // returns false; the same gate guards TransferCase and ManualRegen
                            // below.
                            if (templateMessageWasShown || !await MainPageViewModel.Instance.MessageBoxAsync("ATTENTION", "You must physically install the gears on your vehicle for this feature to work properly.\r\n\r\nIf you HAVE physically installed the gears you have indicated, click CONTINUE.\r\n\r\nIf you HAVE NOT physically installed the gears you have indicated, click CANCEL.", "CONTINUE", "CANCEL"))
                            {
                                ShowOptions = false;
                                AxleGearRatioIsVisible = true;
                                ShowView(this, featureID, true);
                                MainPageViewModel.Instance.SetBack(new Command(() => 
                                {
                                    AxleGearRatioIsVisible = false;
                                    MainPageViewModel.Instance.BackIsVisible = false;
                                    ShowOptions = true;
                                }));
                            }
                            break;
                        case "TransferCase":
                            if (templateMessageWasShown || !await MainPageViewModel.Instance.MessageBoxAsync("ATTENTION", "You must physically change the Gears in your transfer case on your vehicle for this feature to work properly.\r\n\r\nIf you HAVE physically installed the Gears in your transfer case that you have indicated, click CONTINUE.\r\n\r\nIf you HAVE NOT physically installed the Gears in your transfer case that you have indicated, click CANCEL.", "CONTINUE", "CANCEL"))
                            {
                                ShowOptions = false;
                                TransferCaseIsVisible = true;
                                ShowView(this, featureID, true);
                                MainPageViewModel.Instance.SetBack(new Command(() => 
                                {
                                    TransferCaseIsVisible = false;
                                    MainPageViewModel.Instance.BackIsVisible = false;
                                    ShowOptions = true;
                                }));
                            }
                            break;
                        case "LightingOptions":
                            ShowOptions = false;
                            LightingOptionsIsVisible = true;
                            ShowView(this, featureID, true);
                            MainPageViewModel.Instance.SetBack(new Command(() => 
                            {
                                LightingOptionsIsVisible = false;
                                MainPageViewModel.Instance.BackIsVisible = false;
                                ShowOptions = true;
                            }));
                            break;
                        case "TPMS":
                            ShowOptions = false;
                            TPMSIsVisible = true;
                            ShowView(this, featureID, true);
                            MainPageViewModel.Instance.SetBack(new Command(() => 
                            {
                                TPMSIsVisible = false;
                                MainPageViewModel.Instance.BackIsVisible = false;
                                ShowOptions = true;
                            }));
                            break;
                        case "ManualRegen":
                            if (templateMessageWasShown || !await MainPageViewModel.Instance.MessageBoxAsync("WARNING", "Are you sure you want to force a manual DPF regeneration?\n\nThis process could take over 30 minutes.\n\nBefore starting, make sure that the vehicle is outside in a well ventilated area with the hood up.\n\nEngine Coolant temp should be above 160 deg F, Fuel Level should be above 15%, and engine should have been idling for at least 1 minute.\n\nDo not press the brake unless you want to cancel.\n\nIf you get a negative vehicle response or timeout error, make sure nothing else is plugged into the OBDII port and there are no diagnostic trouble codes, then try again.", "YES - CONTINUE", "NO - CANCEL"))
                            {
                                ShowOptions = false;
                                ManualRegenIsVisible = true;
                                ShowView(this, featureID, true);
                                MainPageViewModel.Instance.SetBack(new Command(() => 
                                {
                                    ManualRegenIsVisible = false;
                                    MainPageViewModel.Instance.BackIsVisible = false;
                                    ShowOptions = true;
                                }));
                            }
                            break;
                        case "Diagnostics":
                            ShowOptions = false;
                            // Power Levels is hidden explicitly along with the options list, and
                            // the Back handler below decides whether it comes back.
                            PowerLevelsIsVisible = false;
                            DiagnosticsIsVisible = true;
                            ShowView(this, featureID, true);
                            MainPageViewModel.Instance.SetBack(new Command(() => 
                            {
                                DiagnosticsIsVisible = false;
                                MainPageViewModel.Instance.BackIsVisible = false;
                                // On TALDANO and Tellevik PCU brands, Back from Diagnostics
                                // returns to Power Levels, since that is their main screen. Other
                                // brands return to the options list.
                                if (IsAPRPCUBrand || IsDINANPCUBrand)
                                {
                                    PowerLevelsIsVisible = true;
                                    ShowView(this, "PowerLevels", true);
                                }
                                else
                                {
                                    ShowOptions = true;
                                }
                            }));
                            break;
                        case "Gauges":
                            ShowOptions = false;
                            PowerLevelsIsVisible = false;
                            GaugesIsVisible = true;
                            ShowView(this, featureID, true);
                            MainPageViewModel.Instance.SetBack(new Command(() => 
                            {
                                GaugesIsVisible = false;
                                MainPageViewModel.Instance.BackIsVisible = false;
                                // Only the Tellevik PCU brand returns to Power Levels from Gauges
                                // and Boost by Gear.
                                if (IsDINANPCUBrand)
                                {
                                    PowerLevelsIsVisible = true;
                                    ShowView(this, "PowerLevels", true);
                                }
                                else
                                {
                                    ShowOptions = true;
                                }
                            }));
                            break;
                        case "BoostByGear":
                            ShowOptions = false;
                            PowerLevelsIsVisible = false;
                            // Boost by Gear hides both Power Levels and Gauges before it shows
                            // itself. Its Back command follows the same brand rule as the one for
                            // Gauges.
                            GaugesIsVisible = false;
                            BoostByGearIsVisible = true;
                            ShowView(this, featureID, true);
                            MainPageViewModel.Instance.SetBack(new Command(() => 
                            {
                                BoostByGearIsVisible = false;
                                MainPageViewModel.Instance.BackIsVisible = false;
                                if (IsDINANPCUBrand)
                                {
                                    PowerLevelsIsVisible = true;
                                    ShowView(this, "PowerLevels", true);
                                }
                                else
                                {
                                    ShowOptions = true;
                                }
                            }));
                            break;
                        // This case is informational only: the built-in ECT text is shown unless
                        // the template tile message was already shown.
                        case "ECTProtect":
                            if (!templateMessageWasShown)
                            {
                                await MainPageViewModel.Instance.MessageBoxAsync("INFORMATION", "ECT Protect is a default safety feature that limits the modules ability to add power if the vehicle ECT (Engine Coolant Temperature) is not within a safe operating temperature.", "", "OK", backgroundColor: Colors.DarkOliveGreen);
                            }
                            break;
                        case "FogsAndHighBeams":
                            // Fog/Hi Beams is stored inverted: the page sees it as on when the
                            // module value is 0, and turning it on writes 0 while turning it off
                            // writes 1. A template message replaces the built-in description when
                            // one is present.
                            ShowEnableDisable("Fog/Hi Beams", (string.IsNullOrEmpty(featureMessage)) ? "This feature will allow the fog lights to remain on while the high beams are activated." : featureMessage, async () =>
                            {
                                Feature FogsAndBeamsFeature = Feature.FeatureList.ContainsKey("FogsAndBeams") ? Feature.FeatureList["FogsAndBeams"] : null;
                                return ((FogsAndBeamsFeature != null) && (await FogsAndBeamsFeature.ReadInt() == 0));
                            }, async (enabled) =>
                            {
                                Feature FogsAndBeamsFeature = Feature.FeatureList.ContainsKey("FogsAndBeams") ? Feature.FeatureList["FogsAndBeams"] : null;
                                await FogsAndBeamsFeature?.WriteInt(!enabled ? 1 : 0);
                            });
                            break;
                        case "MaxCruise":
                            ShowOptions = false;
                            MaxCruiseIsVisible = true;
                            ShowView(this, featureID, true);
                            MainPageViewModel.Instance.SetBack(new Command(() => 
                            {
                                MaxCruiseIsVisible = false;
                                MainPageViewModel.Instance.BackIsVisible = false;
                                ShowOptions = true;
                            }));
                            break;
                        case "SpeedLimiter":
                            ShowOptions = false;
                            SpeedLimiterIsVisible = true;
                            ShowView(this, featureID, true);
                            MainPageViewModel.Instance.SetBack(new Command(() => 
                            {
                                SpeedLimiterIsVisible = false;
                                MainPageViewModel.Instance.BackIsVisible = false;
                                ShowOptions = true;
                            }));
                            break;
                        case "TurboTimer":
                            ShowOptions = false;
                            TurboTimerIsVisible = true;
                            ShowView(this, featureID, true);
                            MainPageViewModel.Instance.SetBack(new Command(() => 
                            {
                                TurboTimerIsVisible = false;
                                MainPageViewModel.Instance.BackIsVisible = false;
                                ShowOptions = true;
                            }));
                            break;
                        case "SwayBar":
                            ShowEnableDisable("Sway Bar", (string.IsNullOrEmpty(featureMessage)) ? "This feature allows disconnection of the sway bar in 2WD, 4HI, and 4LO. Turn off Cruise Control, then press and hold Cruise RES for 5 seconds to disconnect/reconnect the sway bar. The sway bar will automatically reconnect at speeds over 45 mph." : featureMessage, async () =>
                            {
                                Feature swayBarFeature = Feature.FeatureList.ContainsKey(featureID) ? Feature.FeatureList[featureID] : null;
                                return ((swayBarFeature != null) && (await swayBarFeature.ReadInt() == 1));
                            }, async (enabled) =>
                            {
                                Feature swayBarFeature = Feature.FeatureList.ContainsKey(featureID) ? Feature.FeatureList[featureID] : null;
                                await swayBarFeature?.WriteInt(enabled ? 1 : 0);
                            });
                            break;
                        case "AxleLock":
                            // The drivetrain warning is always shown first, with busy off, before
                            // the enable/disable page opens.
                            MainPageViewModel.Instance.BusyIndicator = false;
                            await MainPageViewModel.Instance.MessageBoxAsync("WARNING", "Drive train damage can occur if the vehicle is driven at high speeds with axles locked - see vehicle user manual for details", "", "OK");
                            ShowEnableDisable("Axle Lock", (string.IsNullOrEmpty(featureMessage)) ? "This feature allows the rear axle to be locked in 2WD, 4HI, and 4LO, and the front axle in 4HI (not independently of the rear axle). After enabling this feature, use the dash buttons to lock/unlock the axles while stopped." : featureMessage, async () =>
                            {
                                Feature axleLockFeature = Feature.FeatureList.ContainsKey(featureID) ? Feature.FeatureList[featureID] : null;
                                return ((axleLockFeature != null) && (await axleLockFeature.ReadInt() == 1));
                            }, async (enabled) =>
                            {
                                Feature axleLockFeature = Feature.FeatureList.ContainsKey(featureID) ? Feature.FeatureList[featureID] : null;
                                await axleLockFeature?.WriteInt(enabled ? 1 : 0);
                            });
                            break;
                        case "TCKill":
                            ShowEnableDisable("TC Kill", (string.IsNullOrEmpty(featureMessage)) ? "This feature will allow the traction control and electronic stability control to be fully disabled.\r\n\r\nPress and hold the the traction control button on the dash for 5 seconds.\r\n\r\nTo re-enable traction control and electronic stability control press the traction control button, then turn the key off and back on again." : featureMessage, async () =>
                            {
                                Feature TCKillFeature = Feature.FeatureList.ContainsKey(featureID) ? Feature.FeatureList[featureID] : null;
                                return ((TCKillFeature != null) && (await TCKillFeature.ReadInt() == 1));
                            }, async (enabled) =>
                            {
                                Feature TCKillFeature = Feature.FeatureList.ContainsKey(featureID) ? Feature.FeatureList[featureID] : null;
                                await TCKillFeature?.WriteInt(enabled ? 1 : 0);
                            });
                            break;
                        case "MDSDisable":
                            // MDS uses the same inverted mapping as Fog/Hi Beams: value 0 reads as
                            // enabled, and enabling writes 0.
                            ShowEnableDisable("MDS", featureMessage, async () =>
                            {
                                Feature MDSDisableFeature = Feature.FeatureList.ContainsKey(featureID) ? Feature.FeatureList[featureID] : null;
                                return ((MDSDisableFeature != null) && (await MDSDisableFeature.ReadInt() == 0));
                            }, async (enabled) =>
                            {
                                Feature MDSDisableFeature = Feature.FeatureList.ContainsKey(featureID) ? Feature.FeatureList[featureID] : null;
                                await MDSDisableFeature?.WriteInt(!enabled ? 1 : 0);
                            });
                            break;
                        case "IxravoUpdate":
                            // Starts the firmware update with beforeBackFunction null, so device
                            // info is re-read through UpdateParallaxDeviceInfo once the update
                            // completes.
                            await IxravoUpdate(false, null);
                            break;
                        case "AutoSS":
                            Feature feature = null;
                            // && binds tighter than ||, so the picker opens in demo mode, or when
                            // a real Auto Start/Stop value was read and the feature exists. After
                            // a byte.MaxValue reply this case does nothing more.
                            if (autoSSCurrentValue != byte.MaxValue && Feature.FeatureList.TryGetValue("AutoSS", out feature) && feature != null || MainPageViewModel.Instance.IsDemoMode)
                            {
                                var optionList = new ObservableCollection<OptionItem>{
                                    new OptionItem() { Text = "Enabled - Type 1", Value = "1"},
                                    new OptionItem() {Text = "Enabled - Type 2", Value = "2"},
                                    new OptionItem() {Text = "DISABLED", Value = "0"},
                                    new OptionItem() {Text = "CANCEL", Value = "CANCEL", BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#BF32B0FF")},
                                };
                                // The picker's first selected row is found by matching the value
                                // read to an option Value. For example, value 2 selects row 1
                                // (Enabled - Type 2), value 0 selects row 2 (DISABLED), and an
                                // unmatched value such as 7 leaves -1, which the clamps turn into
                                // row 0.
                                int selectedOptionIndex = -1;
                                int autoSSOption = 1;
                                await Task.Run(() =>
                                {
                                    if (!MainPageViewModel.Instance.IsDemoMode)
                                    {
                                        autoSSOption = autoSSCurrentValue;
                                        for (int i = 0; i < optionList.Count; i++ )
                                        {
                                            if(optionList[i].Value == autoSSOption.ToString())
                                            {
                                                selectedOptionIndex = i;
                                                break;
                                            }
                                        }
                                        selectedOptionIndex = System.Math.Max(selectedOptionIndex, 0);
                                        selectedOptionIndex = System.Math.Min(optionList.Count - 1, selectedOptionIndex);
                                    }
                                    else
                                    {
                                        // Demo mode preselects row autoSSOption, which is still 1
                                        // at this point.
                                        selectedOptionIndex = autoSSOption;
                                    }
                                    MainPageViewModel.Instance.BusyIndicator = false;
                                    MainPageViewModel.Instance.OptionPickerDialogAsync("AUTO START STOP", featureMessage, optionList, selectedOptionIndex, "CANCEL", new Command<string>((selection) =>
                                    {
                                        // Nothing is written in demo mode or when no feature was
                                        // found. The dialog is closed after every selection,
                                        // CANCEL included.
                                        if (!MainPageViewModel.Instance.IsDemoMode && feature != null)
                                        {
                                            if (selection != "CANCEL")
                                            {
                                                // The selection string is an option Value, so
                                                // int.Parse gets 0, 1 or 2. The write runs on a
                                                // background task with busy shown, and the picker
                                                // closes without waiting for it.
                                                autoSSOption = int.Parse(selection);
                                                Task.Run(async () =>
                                                {
                                                    MainPageViewModel.Instance.BusyIndicator = true;
                                                    await feature.WriteInt(autoSSOption);
                                                    MainPageViewModel.Instance.BusyIndicator = false;
                                                });
                                            }
                                        }
                                        MainPageViewModel.Instance.ShowOptionPickerDialog = false;
                                    }));
                                });
                            }
                            break;

                        case "HonkWarning":
                            ShowEnableDisable("Honk Warning", featureMessage, async () =>
                            {
                                Feature HonkWarningFeature = Feature.FeatureList.ContainsKey(featureID) ? Feature.FeatureList[featureID] : null;
                                return ((HonkWarningFeature != null) && (await HonkWarningFeature.ReadInt() == 1));
                            }, async (enabled) =>
                            {
                                Feature HonkWarningFeature = Feature.FeatureList.ContainsKey(featureID) ? Feature.FeatureList[featureID] : null;
                                await HonkWarningFeature?.WriteInt(enabled ? 1 : 0);
                            });
                            break;

                        case "BatteryManagementSystem":
                            ShowEnableDisable("Battery Management System", featureMessage, async () =>
                            {
                                Feature BatteryManagementSystemFeature = Feature.FeatureList.ContainsKey(featureID) ? Feature.FeatureList[featureID] : null;
                                return ((BatteryManagementSystemFeature != null) && (await BatteryManagementSystemFeature.ReadInt() == 1));
                            }, async (enabled) =>
                            {
                                Feature BatteryManagementSystemFeature = Feature.FeatureList.ContainsKey(featureID) ? Feature.FeatureList[featureID] : null;
                                await BatteryManagementSystemFeature?.WriteInt(enabled ? 1 : 0);
                            });
                            break;

                        case "FanControl":
                            ShowEnableDisable("Fan Control", featureMessage, async () =>
                            {
                                Feature FanControlFeature = Feature.FeatureList.ContainsKey(featureID) ? Feature.FeatureList[featureID] : null;
                                return ((FanControlFeature != null) && (await FanControlFeature.ReadInt() == 1));
                            }, async (enabled) =>
                            {
                                Feature FanControlFeature = Feature.FeatureList.ContainsKey(featureID) ? Feature.FeatureList[featureID] : null;
                                await FanControlFeature?.WriteInt(enabled ? 1 : 0);
                            });
                            break;

                        case "VP44PumpWireTappedState":
                            {
                                Feature FuelPumpWireTappedStatusFeature;
                                // Shows a message for module values 0, 1 and 2, and demo mode acts
                                // as if the value were 2. Any other value shows nothing.
                                if ((Feature.FeatureList.TryGetValue("VP44PumpWireTappedState", out FuelPumpWireTappedStatusFeature) && FuelPumpWireTappedStatusFeature != null) || MainPageViewModel.Instance.IsDemoMode)
                                {
                                    int FuelPumpWireTappedStatusFeatureValue;
                                    if (MainPageViewModel.Instance.IsDemoMode)
                                        FuelPumpWireTappedStatusFeatureValue = 2;
                                    else
                                        FuelPumpWireTappedStatusFeatureValue = await FuelPumpWireTappedStatusFeature.ReadInt();
                                    switch (FuelPumpWireTappedStatusFeatureValue)
                                    {
                                        case 0:
                                            MainPageViewModel.Instance.BusyIndicator = false;
                                            await MainPageViewModel.Instance.MessageBoxAsync("", "Pump wire not tapped.", "", "OK", backgroundColor: Colors.Black);
                                            break;
                                        case 1:
                                            MainPageViewModel.Instance.BusyIndicator = false;
                                            await MainPageViewModel.Instance.MessageBoxAsync("", "Engine must be running to detect pump status.", "", "OK", backgroundColor: Colors.Black);
                                            break;
                                        case 2:
                                            MainPageViewModel.Instance.BusyIndicator = false;
                                            await MainPageViewModel.Instance.MessageBoxAsync("", "Pump tapped correctly.", "", "OK", backgroundColor: Colors.Black);
                                            break;
                                    }
                                }
                            }
                            break;

                        case "RemoteStartDuration":
                            {
                                Feature RemoteStartDurationFeature;
                                if ((Feature.FeatureList.TryGetValue("RemoteStartDuration", out RemoteStartDurationFeature) && RemoteStartDurationFeature != null) || MainPageViewModel.Instance.IsDemoMode)
                                {
                                    var optionList = new ObservableCollection<OptionItem>{
                                        new OptionItem() {Text = "0 minutes", Value = "0"},
                                        new OptionItem() {Text = "5 minutes", Value = "1"},
                                        new OptionItem() {Text = "10 minutes", Value = "2"},
                                        new OptionItem() {Text = "15 minutes", Value = "3"},
                                        new OptionItem() {Text = "CANCEL", Value = "CANCEL", BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#BF32B0FF")}, };
                                    int selectedOptionIndex = -1;
                                    int remoteStartDuration = 1;
                                    await Task.Run(async () =>
                                    {
                                        if (!MainPageViewModel.Instance.IsDemoMode)
                                        {
                                            remoteStartDuration = await RemoteStartDurationFeature.ReadInt();
                                            // Option Values equal their row numbers. The value
                                            // read is clamped to 0..Count-2, which is 0..3 and
                                            // leaves out CANCEL, and that row's Value is parsed as
                                            // the index. For example, 2 selects "10 minutes", -4
                                            // becomes row 0, and 9 becomes row 3 ("15 minutes").
                                            selectedOptionIndex = int.Parse(optionList[System.Math.Min(System.Math.Max(remoteStartDuration, 0), optionList.Count - 2)].Value);
                                            selectedOptionIndex = System.Math.Min(optionList.Count - 1, selectedOptionIndex);
                                        }
                                        else
                                        {
                                            // Demo mode preselects row 1, which is "5 minutes".
                                            selectedOptionIndex = remoteStartDuration;
                                        }
                                        MainPageViewModel.Instance.BusyIndicator = false;
                                        MainPageViewModel.Instance.OptionPickerDialogAsync("REMOTE START DURATION", "Select the duration for the remote start.", optionList, selectedOptionIndex, "CANCEL", new Command<string>((selection) =>
                                        {
                                            // Only a choice other than CANCEL, outside demo mode,
                                            // is written to the module, as the option Value 0 to
                                            // 3. The dialog closes whichever choice was made.
                                            if (!MainPageViewModel.Instance.IsDemoMode)
                                            {
                                                if (selection != "CANCEL")
                                                {
                                                    int remoteStartDuration = int.Parse(selection);
                                                    Task.Run(async () =>
                                                    {
                                                        MainPageViewModel.Instance.BusyIndicator = true;
                                                        await RemoteStartDurationFeature.WriteInt(remoteStartDuration);
                                                        MainPageViewModel.Instance.BusyIndicator = false;
                                                    });
                                                }
                                            }
                                            MainPageViewModel.Instance.ShowOptionPickerDialog = false;
                                        }));
                                    });
                                }
                            }
                            break;
                    }

                    // Demo mode talks to no module, so the busy indicator is simply cleared at the
                    // end.
                    if(MainPageViewModel.Instance.IsDemoMode)
                    {
                        MainPageViewModel.Instance.BusyIndicator = false;
                    }
                });
            }
        }

        /// <summary>
        /// Returns true when the store reports a newer version than the installed one, after
        /// telling the user, and IxravoUpdate then stops so the app is updated before the module.
        /// An empty version string or any exception returns false.
        /// </summary>
        public async Task<bool> CheckForAppUpdate()
        {

            try
            {
                var currentInstalledVersion = LatestVersionMAUI.LatestVersion.Current.InstalledVersionNumber;
                // The installed version is stored under "AppVersion" on every call, before the
                // store is queried, so it is recorded even when the query fails.
                Microsoft.Maui.Storage.Preferences.Set("AppVersion", LatestVersionMAUI.LatestVersion.Current.InstalledVersionNumber);
                var latestVersionNumberString = await LatestVersionMAUI.LatestVersion.Current.GetLatestVersionNumber();
                if (latestVersionNumberString != string.Empty)
                {
                    Version latestVersion = Models.VersionWithBuildParser.Parse(latestVersionNumberString);

                    // Both strings go through VersionWithBuildParser and are compared as
                    // System.Version values, component by component rather than as text. For
                    // example, 1.10 counts as newer than 1.9.
                    if (Models.VersionWithBuildParser.Parse(currentInstalledVersion) < latestVersion)
                    {
                        if (await MainPageViewModel.Instance.MessageBoxAsync("INFORMATION", "There is a new version of this app available.\r\n\r\nWould you like to download it now?\r\n\r\n(You will not be able to use this app until the app is up to date!)", "Yes", "No", backgroundColor: Colors.DarkOliveGreen))
                        {
                            await MainPageViewModel.Instance.MessageBoxAsync("WARNING", "Please force close the app. Then return to the app when you are able to download and install the new version.", "", "", backgroundColor: Colors.Red);
                        }
                        else
                        {
                            await LatestVersionMAUI.LatestVersion.Current.OpenAppInStore();
                        }
                        // Both dialog branches end here and return true.
                        return true;
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions from the store lookup or from parsing are only reported through
                // StatusMessage. The method then returns false, so the module update can go ahead.
                StatusMessage = "Exception thrown when retrieving updates from App/Play store, this may be a new app still in beta-testing. Exception: " + ex.Message;
            }

            return false;
        }

        /// <summary>
        /// Prepares and starts a module firmware update through IxravoUpdateViewModel, then shows
        /// the update page. The UpdateRequired preference marks an update in progress: it is set
        /// before the update and cleared when the update completes. A later call that finds it
        /// still set skips the app-store check and the save step, and the completion callback
        /// re-reads the template and restores settings.
        /// </summary>
        public async Task IxravoUpdate(bool afterBLEReboot = false, Func<Task> beforeBackFunction = null, bool saveRestoreSettings = true, bool wasDFUMode = false)
        {
            // The module timeout is raised while this method runs and restored at its end, which
            // comes as soon as Initialize returns.
            int savedTimeout = Parallax.Timeout;
            Parallax.Timeout = 10000;
            var wasBusy = MainPageViewModel.Instance.BusyIndicator;
            if (Microsoft.Maui.Storage.Preferences.Get("UpdateRequired", false))
            {
                // When an update was already pending, the values saved by that earlier attempt are
                // still in Preferences. They are written back only when wasDFUMode is set;
                // otherwise saveRestoreSettings is forced off.
                if(!wasDFUMode)
                    saveRestoreSettings = false;
            }
            else
            {
                // A pending app update takes priority. This return comes before any settings are
                // saved or UpdateRequired is set.
                if (await CheckForAppUpdate())
                {
                    return;
                }

                // Settings are read while the current template still describes the module: EEPROM
                // values through SaveEEPROMValues, and the Button Recall value kept separately
                // under "SavedRecallFeatureValue".
                if (saveRestoreSettings)
                {
                    MainPageViewModel.Instance.BusyIndicator = true;
                    await SaveEEPROMValues();
                    if (Feature.RecallFeatureList?.Count > 0)
                    {
                        int recallValue = await Feature.RecallEnabled();
                        Microsoft.Maui.Storage.Preferences.Set("SavedRecallFeatureValue", recallValue);
                    }
                    MainPageViewModel.Instance.BusyIndicator = wasBusy;
                }

                // The flag is set only after saving, so while it is set the saved values in
                // Preferences belong to this update.
                Microsoft.Maui.Storage.Preferences.Set("UpdateRequired", true);
            }
            // The first element of the first device's firmware version is passed on, or -1 when no
            // device info or firmware version is known.
            var firmwareVersion = -1;
            if (Parallax?.DeviceInfo?.Count > 0 && Parallax?.DeviceInfo[0].FirmwareVersion?.Count() > 0)
                firmwareVersion = Parallax?.DeviceInfo?[0].FirmwareVersion?[0] ?? -1;
            // Initialize receives the completion callback, a feedback sink that writes
            // StatusMessage, the app data folder, a command handler, the BLE version,
            // afterBLEReboot, a constant true and the firmware version.
            IxravoUpdateViewModel.Instance.Initialize(Parallax, MainPageViewModel.Instance.IsDemoMode, new Action(async () =>
            {
                bool templateParsed = false;
                // The callback runs when the update completes. It re-reads the template first so
                // Feature reflects the updated module; the first item of ReadTemplate's result is
                // the success flag.
                var templateReadResult = await Feature.ReadTemplate(XmlFileName);
                bool templateRead = templateReadResult.Item1;
                if (!templateRead)
                {
                    StatusMessage = "Post Update Template Read Failure.";
                }
                else
                {
                    MainPageViewModel.Instance.BusyIndicator = true;
                    // A beforeBackFunction passed by the caller replaces the default device-info
                    // refresh, and either one runs before the template is parsed.
                    if (beforeBackFunction != null)
                    {
                        await beforeBackFunction();
                    }
                    else
                    {
                        await MainPageViewModel.Instance.UpdateParallaxDeviceInfo();
                    }

                    MainPageViewModel.Instance.BusyIndicator = true;
                    templateParsed = await Feature.ParseTemplate(XmlFileName);
                    if (!templateParsed)
                    {
                        StatusMessage = "Post Update Template Parse Failure.";
                    }
                }

                // A read failure offers an update first, and a parse failure offers one next. In
                // either box a true result starts IxravoUpdate again with default arguments, and
                // if UpdateRequired is still set that retry skips the store check and the save
                // step. Otherwise the user is asked to close the app.
                if (!templateRead || !templateParsed)
                {
                    MainPageViewModel.Instance.BusyIndicator = false;
                    if (!templateRead && await MainPageViewModel.Instance.MessageBoxAsync("ERROR", "We have detected an error reading the module's template.\r\n\r\nThe app needs to update your device.\r\n\r\nThis could take 15 minutes or more.\r\n\r\nOnce you start the update, you will not be able to drive your vehicle until the update is complete.\r\n\r\nIf now is not a good time, choose cancel and close the app.\r\n\r\nYou can come back to the app when you are able to perform this update.\r\n\r\nOtherwise choose Continue...", "Cancel", "Continue"))
                    {
                        await IxravoUpdate();
                    }
                    else if (!templateParsed && await MainPageViewModel.Instance.MessageBoxAsync("ERROR", "We have detected an error parsing the module's template.\r\n\r\nThe app needs to update your device.\r\n\r\nThis could take 15 minutes or more.\r\n\r\nOnce you start the update, you will not be able to drive your vehicle until the update is complete.\r\n\r\nIf now is not a good time, choose cancel and close the app.\r\n\r\nYou can come back to the app when you are able to perform this update.\r\n\r\nOtherwise choose Continue...", "Cancel", "Continue"))
                    {
                        await IxravoUpdate();
                    }
                    else
                    {
                        await MainPageViewModel.Instance.MessageBoxAsync("ALERT", "Please close the app until you are able to spend about 15 minutes updating your device.", "", "", int.MaxValue);
                    }
                }
                else
                {
                    MainPageViewModel.Instance.BusyIndicator = true;
                    // The master tile list is rebuilt first, so that Refresh below builds the
                    // collection from tiles made under the new template's flags.
                    InitializeFeatureList();
                    if (saveRestoreSettings)
                    {
                        // Settings saved before the update are written back at the new template's
                        // addresses. The recall value falls back to 0 when none was saved.
                        await RestoreEEPROMValues();
                        if (Feature.RecallFeatureList?.Count > 0)
                        {
                            int savedRecallValue = Microsoft.Maui.Storage.Preferences.Get("SavedRecallFeatureValue", 0);
                            StatusMessage = $"*************************** Post Update Writing Recall Features Value: EEProm Address: 0x{(Feature.RecallFeatureList[0].EEPROMAddress * 4):X} Value: {savedRecallValue}";
                            await Feature.WriteRecallFeatures(savedRecallValue);
                        }
                    }

                    // Refresh queues the tile rebuild on the main thread, and ShowOptions plus the
                    // extra notification bring the options list back.
                    Refresh();
                    ShowOptions = true;
                    SafePropertyChanged("ShowOptions");
                    MainPageViewModel.Instance.ShowIxravoUpdate = false;
                    MainPageViewModel.Instance.ShowMainMenu = true;
                    MainPageViewModel.Instance.VINLocked = MainPageViewModel.Instance.VINConnected;
                    MainPageViewModel.Instance.BusyIndicator = wasBusy;
                    // UpdateRequired is cleared here on success; the failure branches above leave
                    // it as it is.
                    Microsoft.Maui.Storage.Preferences.Set("UpdateRequired", false);

                    // Power-level brands re-read the power level, and the EZ brand shows message
                    // "30" as a warning.
                    if (IsPowerLevelMainScreen)
                    {
                        await PowerLevelsViewModel.Instance.RefreshPowerLevel();
                    }

                    if (IsEZBrand)
                    {
                        await MainPageViewModel.Instance.MessageBoxAsync("WARNING", Feature.GetMessageByID("30"), "", "OK", backgroundColor: Colors.SaddleBrown);
                    }
                }
            }), (string feedback) => { StatusMessage = feedback; }, FileSystem.AppDataDirectory, (string command) =>
            {
                bool success = false;
                switch (command)
                {
                    case "ClearDTCs":
                        Task.Run(async () =>
                        {
                            if (Feature.FeatureList.ContainsKey("DTCClear"))
                            {
                                success = await Feature.FeatureList["DTCClear"].WriteInt(1, false);
                            }
                        });
                        break;
                }

                Microsoft.Maui.Storage.Preferences.Set("UpdateRequired", false);

                return success;
            }, BleCentral.BleVersion, afterBLEReboot, true, firmwareVersion);
            // These steps run as soon as Initialize returns: the options list is hidden, Power
            // Levels is hidden on power-level brands, and the update page is shown.
            ShowOptions = false;
            MainPageViewModel.Instance.ShowIxravoUpdate = true;
            if (IsPowerLevelMainScreen)
                PowerLevelsIsVisible = false;
            Parallax.Timeout = savedTimeout;
        }

        /// <summary>
        /// Copies the module's EEPROM-backed settings into Preferences so RestoreEEPROMValues can
        /// write them back after an update. It fills SerializedEEPROMFeatureList, APPLevels and
        /// BoostByGear. The last two get an empty string when the feature is absent, so values from
        /// an earlier save are not restored.
        /// </summary>
        protected async Task SaveEEPROMValues()
        {
            System.Console.WriteLine(">>>>>>>>>>>>>>  SaveEEPROMValues");
            if (Feature.FeatureList?.Count > 0)
            {
                List<Feature> EEPROMFeatures = new List<Feature>();

                foreach (var keyValuePair in Feature.FeatureList)
                {
                    System.Console.WriteLine(">>>>>>>>>>>>>>  SaveEEPROMValues: Item Key: " + keyValuePair.Key);
                    Feature feature = keyValuePair.Value;
                    // Only features with a non-zero EEPROMAddress are saved, and recall features
                    // are left out because IxravoUpdate saves the RecallEnabled value separately.
                    // For an array feature each element is read into its own Value.
                    if (feature.EEPROMAddress != 0 && !Feature.RecallFeatureList.Contains(feature))
                    {
                        feature.Value = await feature.Read();
                        if (feature.ArrayFeatureList != null)
                        {
                            int index = 0;
                            foreach (Feature arrayFeature in feature.ArrayFeatureList)
                            {
                                arrayFeature.Value = await arrayFeature.Read();
                                System.Console.WriteLine($">>>>>>>>>>>>>> SaveEEPROMValues: Array Index: {index++} Name: {arrayFeature.Name} Address: 0x{(arrayFeature.EEPROMAddress * 4):X} Bits: 0x{arrayFeature.ExtraBits:X} Value(i, f): {arrayFeature.Value.i:X4}, {arrayFeature.Value.f}");
                            }
                        }
                        EEPROMFeatures.Add(feature);
                        System.Console.WriteLine($">>>>>>>>>>>>>>  SaveEEPROMValues: Name: {feature.Name} Address: 0x{(feature.EEPROMAddress * 4):X} Bits: 0x{feature.ExtraBits:X} Value(i, f): {feature.Value.i:X4}, {feature.Value.f}");
                    }
                }

                // GetPowerLevelAPPLevels is called twice, once for the log and once for the JSON
                // stored under APPLevels. The logged address is the list entry multiplied by four.
                if (Feature.FeatureList.ContainsKey("APP"))
                {
                    int index = 0;
                    foreach(int powerLevelAPPLevel in await Feature.FeatureList["APP"].GetPowerLevelAPPLevels())
                    {
                        System.Console.WriteLine($">>>>>>>>>>>>>>  SaveEEPROMValues: Address: 0x{(Feature.FeatureList["APP"].APPLevelAddressList[index++] * 4):X} PowerLevel: {powerLevelAPPLevel}");
                    }
                    string powerLevelAPPListSerialized = Serialize(await Feature.FeatureList["APP"].GetPowerLevelAPPLevels());
                    Microsoft.Maui.Storage.Preferences.Set("APPLevels", powerLevelAPPListSerialized);
                }
                else
                {
                    Microsoft.Maui.Storage.Preferences.Set("APPLevels", string.Empty);
                }

                // Boost by Gear is handled the same way, with ReadGearBackdownValues also called
                // twice.
                if (Feature.FeatureList.ContainsKey("BoostByGear"))
                {
                    int index = 0;
                    foreach (float gearBackdown in await Feature.FeatureList["BoostByGear"].ReadGearBackdownValues())
                    {
                        System.Console.WriteLine($">>>>>>>>>>>>>>  SaveEEPROMValues: Address: 0x{(Feature.FeatureList["BoostByGear"].GearBackdownAddressList[index++] * 4):X} BoostByGear: {gearBackdown}");
                    }
                    string boostByGearSerialized = Serialize(await Feature.FeatureList["BoostByGear"].ReadGearBackdownValues());
                    Microsoft.Maui.Storage.Preferences.Set("BoostByGear", boostByGearSerialized);
                }
                else
                {
                    Microsoft.Maui.Storage.Preferences.Set("BoostByGear", string.Empty);
                }

                if (EEPROMFeatures?.Count > 0)
                {
                    foreach (Feature feature in EEPROMFeatures)
                    {
                        System.Console.WriteLine($">>>>>>>>>>>>>>  SaveEEPROMValues: Name: {feature.Name} Address: 0x{(feature.EEPROMAddress * 4):X} Bits: 0x{feature.ExtraBits:X} Value(i, f): {feature.Value.i:X4}, {feature.Value.f}");
                    }
                    // ReferenceHandler.Preserve writes $id/$ref markers, so an object referenced
                    // more than once, or in a cycle, is serialized once and comes back as a shared
                    // reference. RestoreEEPROMValues deserializes with the same option.
                    string serialized = Serialize(EEPROMFeatures, new JsonSerializerOptions { ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.Preserve });
                    Microsoft.Maui.Storage.Preferences.Set("SerializedEEPROMFeatureList", serialized);
                }
            }
        }

        /// <summary>
        /// Rewrites the addresses in the saved feature list to those of the matching features now
        /// in Feature.FeatureList, matched by Name. Saved features with no name or no match keep
        /// their old address, and unnamed ones are also reported through StatusMessage.
        /// </summary>
        protected void UpdateEEPROMAddresses(List<Feature> EEPROMFeatures)
        {
            System.Console.WriteLine("***************** UpdateEEPROMAddresses");
            if (EEPROMFeatures?.Count > 0)
            {
                foreach (Feature feature in EEPROMFeatures)
                {
                    if (string.IsNullOrEmpty(feature.Name))
                    {
                        StatusMessage = $"***************** UpdateEEPROMAddresses: Is In Feature List: {(!string.IsNullOrEmpty(feature.Name) && Feature.FeatureList.ContainsKey(feature.Name))} Name: {feature.Name} Address: 0x{(feature.EEPROMAddress * 4):X} Bits: 0x{feature.ExtraBits:X} Value(i, f): {feature.Value.i:X4}, {feature.Value.f}";
                    }
                    if (!string.IsNullOrEmpty(feature.Name) && Feature.FeatureList.ContainsKey(feature.Name))
                    {
                        var newFeature = Feature.FeatureList[feature.Name];
                        feature.EEPROMAddress = newFeature.EEPROMAddress;
                        System.Console.WriteLine($"***************** UpdateEEPROMAddresses: New Address: 0x{(feature.EEPROMAddress * 4):X}");
                        if (feature.ArrayFeatureList != null && newFeature.ArrayFeatureList != null)
                        {
                            // Array elements are matched by position, up to the shorter of the two
                            // lists. For example, with 4 saved elements and 3 new ones, elements 0
                            // to 2 get new addresses and element 3 keeps its old one.
                            for (int index = 0; index < feature.ArrayFeatureList.Count && index < newFeature.ArrayFeatureList.Count; index++)
                            {
                                feature.ArrayFeatureList[index].EEPROMAddress = newFeature.ArrayFeatureList[index].EEPROMAddress;
                                System.Console.WriteLine($"***************** UpdateEEPROMAddresses: Array Index: {index} New Address: 0x{(feature.ArrayFeatureList[index].EEPROMAddress * 4):X}");
                            }
                        }
                    }
                }
            }
        }

       
        /// <summary>
        /// Writes back what SaveEEPROMValues stored. The feature list is deserialized, readdressed
        /// by UpdateEEPROMAddresses and written. Power-level APP levels and Boost by Gear values
        /// follow when they were saved and the current template still has those features, and an
        /// empty string in any key means nothing to restore.
        /// </summary>
        protected async Task RestoreEEPROMValues()
        {
            string serialized = Microsoft.Maui.Storage.Preferences.Get("SerializedEEPROMFeatureList", string.Empty);
            if (serialized != string.Empty)
            {
                List<Feature> EEPROMFeatures = Deserialize<List<Feature>>(serialized, new JsonSerializerOptions { ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.Preserve });
                if (EEPROMFeatures?.Count > 0)
                {
                    // Addresses must be updated before writing; otherwise each value would go to
                    // the address the old template gave it.
                    UpdateEEPROMAddresses(EEPROMFeatures);
                    foreach (Feature feature in EEPROMFeatures)
                    {
                        System.Console.WriteLine($">>>>>>>>>>>>>> write feature: {feature.Name}, 0x{(feature.EEPROMAddress * 4):X4}, Value(i, f): {feature.Value.i:X4}, {feature.Value.f}");
                        // This loop writes each saved value (an array element by element) back to
                        // the module, using the addresses just updated.
                        if (feature.ArrayFeatureList != null)
                        {
                            foreach (Feature arrayFeature in feature.ArrayFeatureList)
                            {
                                await arrayFeature.Write(arrayFeature.Value);
                                System.Console.WriteLine($">>>>>>>>>>>>>> write array feature: {arrayFeature.Name}, 0x{(arrayFeature.EEPROMAddress * 4):X4}, Value(i, f): {arrayFeature.Value.i:X4}, {arrayFeature.Value.f}");
                            }
                        }
                        else
                        {
                            await feature.Write(feature.Value);
                        }
                    }
                }
            }

            string powerLevelAPPSerialized = Microsoft.Maui.Storage.Preferences.Get("APPLevels", string.Empty);
            if (powerLevelAPPSerialized != string.Empty && Feature.FeatureList.ContainsKey("APP"))
            {
                List<int> powerLevelAPPList = Deserialize<List<int>>(powerLevelAPPSerialized);
                int index = 0;
                foreach(int powerLevel in powerLevelAPPList)
                {
                    System.Console.WriteLine($"***************** RestoreEEPROMValues: Address: 0x{(Feature.FeatureList["APP"].APPLevelAddressList[index++] * 4):X} PowerLevel: {powerLevel}");
                }

                // The saved list is written as a whole, and progress messages come back through
                // StatusMessage.
                await Feature.FeatureList["APP"].WritePowerLevelAPPLevels(powerLevelAPPList, (message) => { StatusMessage = message; });
            }

            string boostByGearSerialized = Microsoft.Maui.Storage.Preferences.Get("BoostByGear", string.Empty);
            if (boostByGearSerialized != string.Empty && Feature.FeatureList.ContainsKey("BoostByGear"))
            {
                List<float> boostByGearList = Deserialize<List<float>>(boostByGearSerialized);
                int index = 0;
                foreach (float boostByGear in boostByGearList)
                {
                    System.Console.WriteLine($"***************** RestoreEEPROMValues: Address: 0x{(Feature.FeatureList["BoostByGear"].GearBackdownAddressList[index++] * 4):X} PowerLevel: {boostByGear}");
                }

                // The Boost by Gear values are written back the same way, reporting through
                // StatusMessage.
                await Feature.FeatureList["BoostByGear"].WriteGearBackdownValues(boostByGearList, (message) => { StatusMessage = message; });
            }
        }
    }
}
