/*
 * Drives a help panel that shows one topic at a time. Setting CurrentView clears every topic flag,
 * turns on the one matching the chosen enum value, and raises change notifications so bound views
 * re-read both the topic flags and the feature visibility flags. The feature flags are computed on
 * each read from a shared vehicle-type object and hide a feature only when its flag is set. On
 * construction the instance registers itself with the shared main page view model. The close
 * command hands control back to that model by restoring its back button and hiding the information
 * view.
 */
using Parallax.Models;
using System.Windows.Input;

namespace Parallax.ViewModels
{
    public class InfoHelpViewModel : BaseViewModel
    {
        /// <summary>
        /// Starts at the enum default None, so all topic flags start false, and assigning None
        /// before any other value does nothing.
        /// </summary>
        private Views _currentView;

        /// <summary>
        /// Adding a topic takes five matching edits: an enum member, a Show flag, a reset line, a
        /// switch case and a notification. Without the reset the topic stays shown beside others,
        /// and without the notification the binding never sees it.
        /// </summary>
        public enum Views
        {
            /// <summary>
            /// None has no flag of its own, so choosing it hides every topic.
            /// </summary>
            None,
            Main,
            TireSize,
            TirePressure,
            TPMSOnOff,
            AxleGearRatio,
            TurboTimer,
            TransferCaseGearRatio,
            AutoStartStop,
            ElectronicPowerSteering,
            SplashScreen,
            SplashScreenDetail,
            ABSInitialization,
            BrakePedalRelearn,
            CAMCrankSync,
            Gauge,
            AutoTireSizeAdjust,
            ManualRegen,
            LightingOptions
        };

        //vehicle type
        public bool AutoParkFeatureIsVisible { get { return !VehicleType.Instance.IsFord67; } }
        public bool SeatBeltFeatureIsVisible { get { return !VehicleType.Instance.IsFord67; } }
        public bool TravelLinkWarningFeatureIsVisible { get { return !VehicleType.Instance.IsFord67; } }
        public bool BlindSpotDetectionFeatureIsVisible { get { return !VehicleType.Instance.IsFord67; } }
        public bool TowingPackageFeatureIsVisible { get { return !VehicleType.Instance.IsFord67; } }
        public bool AuxSwitchesFeatureIsVisible { get { return !VehicleType.Instance.IsFord67; } }
        public bool CargoCameraFeatureIsVisible { get { return !VehicleType.Instance.IsFord67; } }
        public bool BackupCameraFeatureIsVisible { get { return !VehicleType.Instance.IsFord67; } }
        public bool PowerSteeringFeatureIsVisible { get { return !VehicleType.Instance.IsFord67; } }
        public bool FrontAxleLockerFeatureIsVisible { get { return !VehicleType.Instance.IsFord67; } }
        public bool RearAxleLoackerFeatureIsVisible { get { return !VehicleType.Instance.IsFord67; } }
        public bool SwayBarFeatureIsVisible { get { return !VehicleType.Instance.IsFord67; } }
        public bool LineLockFeatureIsVisible { get { return !VehicleType.Instance.IsFord67; } }
        public bool RockLockFeatureIsVisible { get { return !VehicleType.Instance.IsFord67; } }
        public bool HaloLightsFeatureIsVisible { get { return !VehicleType.Instance.IsFord67; } }
        public bool TurnSignalDropoutFeatureIsVisible { get { return !VehicleType.Instance.IsFord67; } }
        public bool ManualRegenFeatureIsVisible { get { return !VehicleType.Instance.IsFord67; } }


        //views for help
        public bool ShowMainInformationView { get; set; }
        public bool ShowTireSizeInformationView { get; set; }
        public bool ShowTirePressureInformationView { get; set; }
        public bool ShowTPMSOnOffInformationView { get; set; }
        public bool ShowAxleGearRatioInformationView { get; set; }
        public bool ShowTurboTimerInformationView { get; set; }
        public bool ShowTransferCaseGearRatioInformationView { get; set; }
        public bool ShowAutoStartStopInformationView { get; set; }
        public bool ShowElectronicPowerSteeringInformationView { get; set; }
        public bool ShowSplashScreenInformationView { get; set; }
        public bool ShowSplashScreenDetailInformationView { get; set; }
        public bool ShowABSInitializationInformationView { get; set; }
        public bool ShowBrakePedalRelearnInformationView { get; set; }
        public bool ShowCAMCrankInformationView { get; set; }
        public bool ShowGaugeInformationView { get; set; }
        public bool ShowAutoTireSizeAdjustInformationView { get; set; }
        public bool ShowAutoManualRegenInformationView { get; set; }
        public bool ShowLightingOptionsInformationView { get; set; }


        /// <summary>
        /// Only a real change does anything; assigning the value already held raises no
        /// notifications, so it cannot be used to force a refresh.
        /// </summary>
        public Views CurrentView
        {
            get
            {
                return _currentView;
            }
            set
            {
                if(_currentView != value)
                {
                    // Example: going from TireSize to Gauge clears ShowTireSizeInformationView,
                    // sets ShowGaugeInformationView, and then announces all 35 names below, 17
                    // feature flags and 18 topic flags.
                    _currentView = value;

                    // Clearing every flag first leaves at most one true afterwards, and a value
                    // with no case, such as None, leaves them all false. The flags are plain
                    // auto-properties with no notification of their own, so writing one directly
                    // skips this rule and the view will not see it until CurrentView next changes.
                    ShowMainInformationView = false;
                    ShowTireSizeInformationView = false;
                    ShowTirePressureInformationView = false;
                    ShowTPMSOnOffInformationView = false;
                    ShowAxleGearRatioInformationView = false;
                    ShowTurboTimerInformationView = false;
                    ShowTransferCaseGearRatioInformationView = false;
                    ShowAutoStartStopInformationView = false;
                    ShowElectronicPowerSteeringInformationView = false;
                    ShowSplashScreenInformationView = false;
                    ShowSplashScreenDetailInformationView = false;
                    ShowABSInitializationInformationView = false;
                    ShowBrakePedalRelearnInformationView = false;
                    ShowCAMCrankInformationView = false;
                    ShowGaugeInformationView = false;
                    ShowAutoTireSizeAdjustInformationView = false;
                    ShowAutoManualRegenInformationView = false;
                    ShowLightingOptionsInformationView = false;

                    // Two cases set flags whose names differ from their enum members: CAMCrankSync
                    // sets ShowCAMCrankInformationView, and ManualRegen sets
                    // ShowAutoManualRegenInformationView.
                    switch (_currentView)
                    {
                        case Views.Main:
                            ShowMainInformationView = true;
                            break;
                        case Views.TireSize:
                            ShowTireSizeInformationView = true;
                            break;
                        case Views.TirePressure:
                            ShowTirePressureInformationView = true;
                            break;
                        case Views.TPMSOnOff:
                            ShowTPMSOnOffInformationView = true;
                            break;
                        case Views.AxleGearRatio:
                            ShowAxleGearRatioInformationView = true;
                            break;
                        case Views.TurboTimer:
                            ShowTurboTimerInformationView = true;
                            break;
                        case Views.TransferCaseGearRatio:
                            ShowTransferCaseGearRatioInformationView = true;
                            break;
                        case Views.AutoStartStop:
                            ShowAutoStartStopInformationView = true;
                            break;
                        case Views.ElectronicPowerSteering:
                            ShowElectronicPowerSteeringInformationView = true;
                            break;
                        case Views.SplashScreen:
                            ShowSplashScreenInformationView = true;
                            break;
                        case Views.SplashScreenDetail:
                            ShowSplashScreenDetailInformationView = true;
                            break;
                        case Views.ABSInitialization:
                            ShowABSInitializationInformationView = true;
                            break;
                        case Views.BrakePedalRelearn:
                            ShowBrakePedalRelearnInformationView = true;
                            break;
                        case Views.CAMCrankSync:
                            ShowCAMCrankInformationView = true;
                            break;
                        case Views.Gauge:
                            ShowGaugeInformationView = true;
                            break;
                        case Views.AutoTireSizeAdjust:
                            ShowAutoTireSizeAdjustInformationView = true;
                            break;
                        case Views.ManualRegen:
                            ShowAutoManualRegenInformationView = true;
                            break;
                        case Views.LightingOptions:
                            ShowLightingOptionsInformationView = true;
                            break;
                    }




                    // The feature visibility getters raise nothing themselves, so in this class a
                    // change in the vehicle-type flag reaches the bindings only here, when the
                    // topic changes.
                    SafePropertyChanged("AutoParkFeatureIsVisible");
                    SafePropertyChanged("SeatBeltFeatureIsVisible");
                    SafePropertyChanged("TravelLinkWarningFeatureIsVisible");
                    SafePropertyChanged("BlindSpotDetectionFeatureIsVisible");
                    SafePropertyChanged("TowingPackageFeatureIsVisible");
                    SafePropertyChanged("AuxSwitchesFeatureIsVisible");
                    SafePropertyChanged("CargoCameraFeatureIsVisible");
                    SafePropertyChanged("BackupCameraFeatureIsVisible");
                    SafePropertyChanged("PowerSteeringFeatureIsVisible");
                    SafePropertyChanged("FrontAxleLockerFeatureIsVisible");
                    SafePropertyChanged("RearAxleLoackerFeatureIsVisible");
                    SafePropertyChanged("SwayBarFeatureIsVisible");
                    SafePropertyChanged("LineLockFeatureIsVisible");
                    SafePropertyChanged("RockLockFeatureIsVisible");
                    SafePropertyChanged("HaloLightsFeatureIsVisible");
                    SafePropertyChanged("TurnSignalDropoutFeatureIsVisible");
                    SafePropertyChanged("ManualRegenFeatureIsVisible");

                    // Every topic flag is announced, not just the old and new one, and only after
                    // all flags hold their final values, so bindings never see two topics on at
                    // once.
                    SafePropertyChanged("ShowMainInformationView");
                    SafePropertyChanged("ShowTireSizeInformationView");
                    SafePropertyChanged("ShowTirePressureInformationView");
                    SafePropertyChanged("ShowTPMSOnOffInformationView");
                    SafePropertyChanged("ShowAxleGearRatioInformationView");
                    SafePropertyChanged("ShowTurboTimerInformationView");
                    SafePropertyChanged("ShowTransferCaseGearRatioInformationView");
                    SafePropertyChanged("ShowAutoStartStopInformationView");
                    SafePropertyChanged("ShowElectronicPowerSteeringInformationView");
                    SafePropertyChanged("ShowSplashScreenInformationView");
                    SafePropertyChanged("ShowSplashScreenDetailInformationView");
                    SafePropertyChanged("ShowABSInitializationInformationView");
                    SafePropertyChanged("ShowBrakePedalRelearnInformationView");
                    SafePropertyChanged("ShowCAMCrankInformationView");
                    SafePropertyChanged("ShowGaugeInformationView");
                    SafePropertyChanged("ShowAutoTireSizeAdjustInformationView");
                    SafePropertyChanged("ShowAutoManualRegenInformationView");
                    SafePropertyChanged("ShowLightingOptionsInformationView");
                }
            }
        }

        /// <summary>
        /// Registration happens only if the main page model already exists when this one is built;
        /// otherwise this constructor does not register it.
        /// </summary>
        public InfoHelpViewModel()
        {
            if (MainPageViewModel.Instance != null)
            {
                MainPageViewModel.Instance.InfoHelpViewModel = this;
            }
        }

        /// <summary>
        /// Restores the back button to whatever MainPageViewModel recorded in BackWasShowing, then
        /// hides the information view. CurrentView is not reset, so the topic flags still hold the
        /// last topic.
        /// </summary>
        public ICommand InfoCloseCommand
        {
            get
            {
                return new Microsoft.Maui.Controls.Command(() =>
                {
                    MainPageViewModel.Instance.BackIsVisible = MainPageViewModel.Instance.BackWasShowing;
                    MainPageViewModel.Instance.ShowInformationView = false;
                });
            }
        }
    }
}
