/*
 * Drives the tire pressure screen: it reads option flags and front/rear pressures from the vehicle
 * through a TPMS object, shows them in the user's chosen unit, and writes edited values back.
 * Pressures are held internally as whole PSI and converted to BAR or kPa only for display. Showing
 * the "TPMS" view triggers a background ReadTPMS, which decodes which options the vehicle supports
 * and their current states. The user then edits values through commands, and UpdateCommand or
 * ResetCommand packs them into option bytes for WriteTPMS. After a successful write, WriteTPMS
 * reads the values back.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using CANDeviceLibrary;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Parallax.Models;
using DrasaRio.Models;
using TelviRen.Models;
using TelviRen.Services;

namespace Parallax.ViewModels;

public class TPMSViewModel : BaseViewModel
{
    private string _unit;
    private string _enabledDisabled;

    protected bool _showSystemOption = false;
    protected bool _showLightOption = false;
    protected bool _showAdjustmentOption = false;
    protected bool _showThresholdToggleOption = false;

    private string _enabledDisabledLight;
    private string _enabledDisabledThresholdToggle;

    /// <summary>
    /// Front and rear pressures in whole PSI, taken from bytes 2 and 3 of a read and sent back as
    /// single bytes on write.
    /// </summary>
    private int _tpmsFront { get; set; }
    private int _tpmsRear { get; set; }
    private int _tpmsFrontResetValue { get; set; }
    private int _tpmsRearResetValue { get; set; }
    public const int PRESSURE_STEP = 1;

    /// <summary>
    /// Returns "OFF" when the system is disabled, otherwise formats the front PSI value in the
    /// selected unit, e.g. 32 PSI gives "2.21 BAR" or "221 kPa".
    /// </summary>
    public string TPMSFrontString
    {
        get
        {
            if (TPMSEnabled)
            {
                switch (TPMSUnits)
                {
                    case Pressure.Types.BAR:
                        return PSItoBAR(_tpmsFront).ToString() + " BAR";
                    case Pressure.Types.KPA:
                        return PSItoKPA(_tpmsFront).ToString() + " kPa";
                    default:
                        return _tpmsFront.ToString() + " PSI";
                }
            }
            return "OFF";
        }
    }

    public string TPMSRearString
    {
        get
        {
            if (TPMSEnabled)
            {
                switch (TPMSUnits)
                {
                    case Pressure.Types.BAR:
                        return PSItoBAR(_tpmsRear).ToString() + " BAR";
                    case Pressure.Types.KPA:
                        return PSItoKPA(_tpmsRear).ToString() + " kPa";
                    default:
                        return _tpmsRear.ToString() + " PSI";
                }
            }
            return "OFF";
        }
    }

    /// <summary>
    /// The unit is stored as the text "PSI", "KPA" or "BAR" and saved to preferences on each
    /// change, so the choice persists across sessions; every string that depends on it is
    /// refreshed.
    /// </summary>
    public string Unit
    {
        get => _unit;
        set
        {
            if (_unit != value)
            {
                _unit = value;
                Preferences.Set("TPMSUnits", _unit);
                SafePropertyChanged("Unit");
                SafePropertyChanged("TPMSUnits");
                SafePropertyChanged("TPMSFrontString");
                SafePropertyChanged("TPMSRearString");
            }
        }
    }

    /// <summary>
    /// Any text other than "KPA" or "BAR", including null, reads back as PSI. The setter ignores
    /// enum values other than the three handled.
    /// </summary>
    public Pressure.Types TPMSUnits
    {
        get
        {
            switch (Unit)
            {
                case "KPA":
                    return Pressure.Types.KPA;
                case "BAR":
                    return Pressure.Types.BAR;
                default:
                    return Pressure.Types.PSI;
            }
        }
        set
        {
            switch (value)
            {
                case Pressure.Types.PSI:
                    Unit = "PSI";
                    break;
                case Pressure.Types.KPA:
                    Unit = "KPA";
                    break;
                case Pressure.Types.BAR:
                    Unit = "BAR";
                    break;
            }
        }
    }

    /// <summary>
    /// Holds "ENABLED" or "DISABLED"; any change also refreshes the pressure strings and the
    /// opacity, since both depend on whether the system is on.
    /// </summary>
    public string EnabledDisabled
    {
        get => _enabledDisabled;
        set
        {
            if (_enabledDisabled != value)
            {
                _enabledDisabled = value;
                SafePropertyChanged("TPMSEnabled");
                SafePropertyChanged("EnabledDisabled");
                SafePropertyChanged("TPMSFrontString");
                SafePropertyChanged("TPMSRearString");
                SafePropertyChanged("TPMSOpacity");
            }
        }
    }

    public bool TPMSEnabled
    {
        get => EnabledDisabled == "ENABLED";
        set => EnabledDisabled = value ? "ENABLED" : "DISABLED";
    }

    /// <summary>
    /// Dims the pressure controls to a quarter opacity while the system is disabled.
    /// </summary>
    public float TPMSOpacity
    {
        get
        {
            if (!TPMSEnabled)
            {
                return 0.25f;
            }
            return 1f;
        }
    }

    public bool ShowSystemOption => _showSystemOption;
    public bool ShowLightOption => _showLightOption;
    public bool ShowAdjustmentOption => _showAdjustmentOption;
    /// <summary>
    /// Row heights collapse to 0 when the vehicle reports no adjustment or threshold-toggle
    /// support, hiding those rows.
    /// </summary>
    public int AdjustmentOptionRowHeight1
    {
        get
        {
            if (!_showAdjustmentOption)
            {
                return 0;
            }
            return 340;
        }
    }
    public int AdjustmentOptionRowHeight2
    {
        get
        {
            if (!_showAdjustmentOption)
            {
                return 0;
            }
            return 25;
        }
    }
    public bool ShowThresholdToggleOption => _showThresholdToggleOption;
    public int ThresholdToggleOptionRowHeight3
    {
        get
        {
            if (!_showThresholdToggleOption)
            {
                return 0;
            }
            return 70;
        }
    }

    public string EnabledDisabledLight
    {
        get => _enabledDisabledLight;
        set
        {
            if (_enabledDisabledLight != value)
            {
                _enabledDisabledLight = value;
                SafePropertyChanged("TPMSLightEnabled");
                SafePropertyChanged("EnabledDisabledLight");
            }
        }
    }

    public bool TPMSLightEnabled
    {
        get => EnabledDisabledLight == "ENABLED";
        set => EnabledDisabledLight = value ? "ENABLED" : "DISABLED";
    }

    public string EnabledDisabledThresholdToggle
    {
        get => _enabledDisabledThresholdToggle;
        set
        {
            if (_enabledDisabledThresholdToggle != value)
            {
                _enabledDisabledThresholdToggle = value;
                SafePropertyChanged("EnabledDisabledThresholdToggle");
                SafePropertyChanged("ThresholdSettingsDisablerIsVisible");
            }
        }
    }

    /// <summary>
    /// Only true when the vehicle supports the threshold toggle and the toggle is currently
    /// "DISABLED".
    /// </summary>
    public bool ThresholdSettingsDisablerIsVisible
    {
        get { return ShowThresholdToggleOption && EnabledDisabledThresholdToggle.Equals("DISABLED"); }
    }
    

    TPMS _tpms;

    public TPMSViewModel()
    {
        _tpms = new TPMS(Parallax);
        Title = "TPMS";

        // Unit is restored from preferences, defaulting to PSI.
        Unit = Preferences.Get("TPMSUnits", "PSI");

        // The backing strings are still null here, so TPMSEnabled and TPMSLightEnabled read false
        // and both fields start as "DISABLED" until a read replaces them.
        EnabledDisabled = TPMSEnabled ? "ENABLED" : "DISABLED";
        EnabledDisabledLight = TPMSLightEnabled ? "ENABLED" : "DISABLED";
        EnabledDisabledThresholdToggle = "ENABLED";

        _tpmsFrontResetValue = 0;
        _tpmsRearResetValue = 0;

        // Subscribes to the shared show event so the view model reloads each time the TPMS view
        // appears.
        BaseViewModel.OnShowEvent += TPMSViewModel_OnShowEvent;
    }

    protected void TPMSViewModel_OnShowEvent(object sender, ShowEventArgs showEventArgs)
    {
        if (showEventArgs.ContentViewName.Equals("TPMS") && showEventArgs.Showing)
        {
            // The unit is reloaded on every show, so a preference changed elsewhere is picked up.
            Unit = Preferences.Get("TPMSUnits", "PSI");

            // The read is started without awaiting it, so the zero checks below see whatever
            // values are present now; when the read completes it overwrites them and raises its
            // own notifications.
            Task.Run(async () =>
            {
                await ReadTPMS();
            });

            // A pressure of 0 is replaced with 40 PSI so the display and step buttons have a
            // starting point.
            if (_tpmsFront == 0)
            {
                _tpmsFront = 40;
            }

            if (_tpmsRear == 0)
            {
                _tpmsRear = 40;
            }

            SafePropertyChanged("TPMSUnits");
            SafePropertyChanged("TPMSFrontString");
            SafePropertyChanged("TPMSRearString");

            // Points the main page's info button at the tire pressure help for as long as this
            // view is shown.
            if (MainPageViewModel.Instance != null)
            {
                MainPageViewModel.Instance.InfoCommand = new Command(() =>
                {
                    MainPageViewModel.Instance.ShowInformation(InfoHelpViewModel.Views.TirePressure);
                });
            }
        }
    }

    protected async Task ReadTPMS()
    {
        try
        {
            MainPageViewModel.Instance.BusyIndicator = true;

            // Demo mode fills in fixed values with every option visible, without touching the
            // vehicle.
            if (MainPageViewModel.Instance.IsDemoMode)
            {
                _showAdjustmentOption = true;
                _showLightOption = true;
                _showSystemOption = true;
                _showThresholdToggleOption = true;

                EnabledDisabled = "ENABLED";
                EnabledDisabledLight = "ENABLED";
                EnabledDisabledThresholdToggle = "DISABLED";
                _tpmsFront = 32;
                _tpmsRear = 32;
            }
            else
            {
                var read = await _tpms.ReadTPMS();

                // When the read returns null, the current values are kept, but the notifications
                // below are still raised.
                if(read != null)
                {
                    // Capability bits in byte 0: 0x08 set shows the threshold toggle, 0x04 clear
                    // shows adjustment, 0x01 set shows the light option, and 0x02 clear shows the
                    // system option. Bit 0x10 carries the threshold toggle state.
                    _showThresholdToggleOption = (read[0] & 0x08) == 0x08;
                    _showAdjustmentOption = (read[0] & 0x04) == 0x00;
                    _showLightOption = (read[0] & 0x01) == 0x01;
                    _showSystemOption = (read[0] & 0x02) == 0x00;

                    if (_showThresholdToggleOption)
                    {
                        EnabledDisabledThresholdToggle = ((read[0] & 0x10) == 0x10) ? "ENABLED" : "DISABLED";
                    }

                    if (_showLightOption)
                    {
                        // Byte 1 carries the light state in bit 0x01 and the system state in bit
                        // 0x10.
                        EnabledDisabledLight = ((read[1] & 0x01) == 0x01) ? "ENABLED" : "DISABLED";
                    }

                    if (_showSystemOption)
                    {
                        EnabledDisabled = ((read[1] & 0x10) == 0x10) ? "ENABLED" : "DISABLED";
                    }
                    else
                    {
                        // When the system option is not offered, the system is treated as always
                        // enabled, so the pressure controls stay usable.
                        EnabledDisabled = "ENABLED";
                    }

                    _tpmsFront = read[2];
                    _tpmsRear = read[3];
                }
            }

            SafePropertyChanged("TPMSFrontString");
            SafePropertyChanged("TPMSRearString");

            // Visibility and row heights are notified after the flags change, so the layout
            // matches what the vehicle reported.
            SafePropertyChanged("AdjustmentOptionRowHeight1");
            SafePropertyChanged("AdjustmentOptionRowHeight2");
            SafePropertyChanged("ThresholdToggleOptionRowHeight3");

            SafePropertyChanged("ShowAdjustmentOption");
            SafePropertyChanged("ShowLightOption");
            SafePropertyChanged("ShowSystemOption");
            SafePropertyChanged("ShowThresholdToggleOption");
        }
        finally
        {
            // The busy indicator is cleared in finally, so a failed read still releases the UI.
            MainPageViewModel.Instance.BusyIndicator = false;
        }
    }

    /// <summary>
    /// Rounds to two decimals, e.g. 40 PSI × 0.0689 = 2.7579, which gives 2.76 BAR.
    /// </summary>
    private double PSItoBAR(int psi)
    {
        return Math.Round((psi * 0.0689475729), 2);
    }

    /// <summary>
    /// Rounds to a whole number, e.g. 40 PSI × 6.8948 = 275.79, which gives 276 kPa.
    /// </summary>
    private int PSItoKPA(int psi)
    {
        return (int)Math.Round((psi * 6.8947572932));
    }

    private byte BARtoPSI(int bar)
    {
        return (byte)Math.Round((bar * 14.503773773));
    }

    private byte KPAtoPSI(int kpa)
    {
        return (byte)Math.Round((kpa * 0.1450377377));
    }

    /// <summary>
    /// Unit changes are ignored while the system is disabled, as are the light and threshold
    /// toggles below. Only EnabledDisabledCommand is not gated, so it is the one command that can
    /// turn the system back on.
    /// </summary>
    public ICommand UnitCommand =>
        new Command(masterUnit =>
        {
            if (!TPMSEnabled) return;
            Unit = (string)masterUnit;
        });

    public ICommand EnabledDisabledCommand => new Command<string>(value => EnabledDisabled = value);

    public ICommand EnabledDisabledLightCommand =>
        new Command<string>(value =>
        {
            if (!TPMSEnabled) return;
            EnabledDisabledLight = value;
        });


    public ICommand EnabledDisabledThresholdToggleCommand =>
        new Command<string>(value =>
        {
            if (!TPMSEnabled) return;
            EnabledDisabledThresholdToggle = value;
        });

    /// <summary>
    /// Limits come from the "TPMSMod" feature when present, otherwise from 23 and 98. They are
    /// compared against the PSI values.
    /// </summary>
    public float PRESSURE_MINIMUM
    {
        get
        {
            Feature feature;
            if (!Feature.FeatureList.TryGetValue("TPMSMod", out feature))
            {
                return 23.0f;
            }
            return feature.Minimum;
        }
    }

    public float PRESSURE_MAXIMUM
    {
        get
        {
            Feature feature;
            if (!Feature.FeatureList.TryGetValue("TPMSMod", out feature))
            {
                return 98.0f;
            }
            return feature.Maximum;
        }
    }
    
    public ICommand FrontDecreaseCommand =>
        new Command(() =>
        {
            if (!TPMSEnabled)
            {
                return;
            }

            // Steps by 1 PSI only while above the minimum, e.g. with a minimum of 23, pressing at
            // 24 gives 23 and a further press does nothing.
            if (_tpmsFront > PRESSURE_MINIMUM)
            {
                _tpmsFront -= PRESSURE_STEP;
                SafePropertyChanged("TPMSFrontString");
            }
        });

    public ICommand FrontIncreaseCommand =>
        new Command(() =>
        {
            if (!TPMSEnabled)
            {
                return;
            }

            if (_tpmsFront < PRESSURE_MAXIMUM)
            {
                _tpmsFront += PRESSURE_STEP;
                SafePropertyChanged("TPMSFrontString");
            }
        });

    public ICommand RearDecreaseCommand =>
        new Command(() =>
        {
            if (!TPMSEnabled)
            {
                return;
            }

            if (_tpmsRear > PRESSURE_MINIMUM)
            {
                _tpmsRear -= PRESSURE_STEP;
                SafePropertyChanged("TPMSRearString");
            }
        });

    public ICommand RearIncreaseCommand =>
        new Command(() =>
        {
            if (!TPMSEnabled)
            {
                return;
            }

            if (_tpmsRear < PRESSURE_MAXIMUM)
            {
                _tpmsRear += PRESSURE_STEP;
                SafePropertyChanged("TPMSRearString");
            }
        });

    /// <summary>
    /// Writing is refused while the engine runs. Otherwise the pressures revert to the stored reset
    /// values when gotReadMessage is set, and are then written.
    /// </summary>
    public ICommand ResetCommand => new Command(() =>
    {
        MainPageViewModel.Instance.BusyIndicator = true;

        VehicleType.Instance.EngineRunning(async engineRunning =>
        {
            if (engineRunning)
            {
                MainPageViewModel.Instance.BusyIndicator = false;
                MainPageViewModel.Instance.MessageBox("Attention", "Engine must be off to change Tire Pressure Settings");
            }
            else
            {
                if (gotReadMessage)
                {
                    _tpmsFront = _tpmsFrontResetValue;
                    _tpmsRear = _tpmsRearResetValue;
                }

                await WriteTPMS();
            }
        });
    });

    public ICommand UpdateCommand => new Command(async () =>
    {
        // A true result from ShowFeatureUpdateMessage aborts the update before anything is
        // written.
        if(await MainPageViewModel.Instance.ShowFeatureUpdateMessage("TPMS")) return;

        MainPageViewModel.Instance.BusyIndicator = true;
        // Demo mode only waits one second, to mimic a write.
        if (MainPageViewModel.Instance.IsDemoMode)
        {
            await Task.Delay(1000);
        }
        else
        {
            await WriteTPMS();
        }

        MainPageViewModel.Instance.BusyIndicator = false;
    });


    private bool gotReadMessage = false;
    private byte[] tpmsReplyMessage = new byte[18];

    /// <summary>
    /// Builds the option bytes to mirror the read layout: threshold state in option1 bit 0x10,
    /// light in option2 bit 0x01, and system in option2 bit 0x10. Each is included only when the
    /// vehicle offers that option.
    /// </summary>
    protected async Task WriteTPMS()
    {
        int option1 = 0x00;
        if (ShowThresholdToggleOption)
        {
            option1 |= EnabledDisabledThresholdToggle.Equals("ENABLED") ? 0x10 : 0x00;
        }

        int option2 = 0x00;
        if (ShowLightOption)
        {
            option2 = EnabledDisabledLight.Equals("ENABLED") ? 0x01 : 0x00;
        }

        if (ShowSystemOption)
        {
            option2 |= EnabledDisabled.Equals("ENABLED") ? 0x10 : 0x00;
        }
        
        MainPageViewModel.Instance.BusyIndicator = true;
        // The pressures are truncated to single bytes, which holds for values within 0–255 PSI.
        var success = await _tpms.WriteTPMS((byte)option1, (byte)option2, (byte)_tpmsFront, (byte)_tpmsRear);
        if (success)
        {
            // The busy indicator is cleared before the message box, so the dialog is not hidden
            // behind it.
            MainPageViewModel.Instance.BusyIndicator = false;
            await MainPageViewModel.Instance.MessageBoxAsync("SUCCESS",
                "Modification Was Successful", "", "OK", 0, false, Colors.DarkOliveGreen);
            // On success the values are read back from the vehicle to refresh the display.
            await ReadTPMS();
        }
        else
        {
            MainPageViewModel.Instance.BusyIndicator = false;
            await MainPageViewModel.Instance.MessageBoxAsync("ERROR", "TPMS Modification Was Not Successful");
        }
    }
}
