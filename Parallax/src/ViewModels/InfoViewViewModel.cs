/*
 * Backs an information screen showing the signed-in user, the connected VIN, unit preferences, and
 * version details of the app, Bluetooth link and device modules. Unit properties are string views
 * over settings held by MainPageViewModel: reading formats the current type, and writing parses
 * the string and sets the matching type. ReadVersionInformation copies version numbers as bytes
 * from the shared device list into fields, and it runs when Showing is set to true. The version
 * strings are rebuilt from those fields on every read. The commands route to update, help, log,
 * support or brand web pages.
 */
using Parallax.Models;
using ParallaxMAUI;
using DrasaRio;
using System;
using System.Windows.Input;

namespace Parallax.ViewModels
{
    public class InfoViewViewModel : BaseViewModel
    {
        /// <summary>
        /// Holds the most recently constructed instance; each constructor call overwrites it.
        /// </summary>
        private static InfoViewViewModel _instance;

        /// <summary>
        /// All version bytes start at 0 and only ReadVersionInformation overwrites them. They show
        /// 0 until a device has been read, and they keep earlier values if a later read finds no
        /// usable data.
        /// </summary>
        private byte mainBootloaderVersion = 0x00;
        private byte mainVersion = 0x00;
        private byte mainCalVersion = 0x00;
        private byte auxBootloaderVersion = 0x00;
        private byte auxVersion = 0x00;
        private byte auxCalVersion = 0x00;
        private byte bleMajorVersion = 0x00;
        private byte dspic1BootloaderVersion = 0x00;
        private byte dspic1Version = 0x00;
        private byte dspic2BootloaderVersion = 0x00;
        private byte dspic2Version = 0x00;


        public static InfoViewViewModel Instance { get { return _instance;  } }

        /// <summary>
        /// With no signed-in user, this and UserEmailAddress return the two halves of one prompt,
        /// read across the name and email lines in place of user details.
        /// </summary>
        public string UserName
        {
            get
            {
                DaldaLix.ViewModels.IxravoUpdateViewModel.IxravoUser user = DaldaLix.ViewModels.IxravoUpdateViewModel.LoggedInUser;
                if(user == null)
                {
                    return "Check for Updates";
                }

                return user.firstName + " " + user.lastName;
            }
        }
        public string UserEmailAddress
        {
            get
            {
                DaldaLix.ViewModels.IxravoUpdateViewModel.IxravoUser user = DaldaLix.ViewModels.IxravoUpdateViewModel.LoggedInUser;
                if(user == null)
                {
                    return "to Get User Information";
                }

                return user.email;
            }
        }

        /// <summary>
        /// An empty VIN and the fixed NoVinIsFound00000 value both display as None. A missing main
        /// page model gives null, which also becomes None.
        /// </summary>
        public string VINConnected
        {
            get
            {
                string vin = MainPageViewModel.Instance?.VINConnected;
                if (String.IsNullOrEmpty(vin) || vin.Equals("NoVinIsFound00000"))
                    vin = "None";
                return vin;
            }
        }

        /// <summary>
        /// Writing parses the string with FromString and copies a matching type into the shared
        /// setting. A type with no case leaves the setting unchanged but still raises the
        /// notification, so the binding re-reads and shows the current value again. The other four
        /// unit properties follow the same pattern.
        /// </summary>
        public string PressureSetting
        {
            set
            {
                // Comparing against the getter's formatted text skips the update when a picker
                // writes back the same value it just read.
                if(!PressureSetting.Equals(value))
                {
                    switch (TelviRen.Models.Pressure.FromString(value))
                    {
                        case TelviRen.Models.Pressure.Types.PSI:
                            MainPageViewModel.Instance.PressureSetting.CurrentType = TelviRen.Models.Pressure.Types.PSI;
                            break;
                        case TelviRen.Models.Pressure.Types.BAR:
                            MainPageViewModel.Instance.PressureSetting.CurrentType = TelviRen.Models.Pressure.Types.BAR;
                            break;
                        case TelviRen.Models.Pressure.Types.KPA:
                            MainPageViewModel.Instance.PressureSetting.CurrentType = TelviRen.Models.Pressure.Types.KPA;
                            break;
                    }

                    SafePropertyChanged("PressureSetting");
                }
            }

            get
            {
                // ToString here produces the same text the setter compares against and FromString
                // parses.
                return MainPageViewModel.Instance?.PressureSetting.ToString();
            }
        }

        public string TemperatureSetting
        {
            set
            {
                if(!TemperatureSetting.Equals(value))
                {
                    switch(TelviRen.Models.Temperature.FromString(value))
                    {
                        case TelviRen.Models.Temperature.Types.F:
                            MainPageViewModel.Instance.TemperatureSetting.CurrentType = TelviRen.Models.Temperature.Types.F;
                            break;
                        case TelviRen.Models.Temperature.Types.C:
                            MainPageViewModel.Instance.TemperatureSetting.CurrentType = TelviRen.Models.Temperature.Types.C;
                            break;
                    }

                    SafePropertyChanged("TemperatureSetting");
                }
            }

            get
            {
                return MainPageViewModel.Instance?.TemperatureSetting.ToString();
            }
        }

        public string DistanceSetting
        {
            set
            {
                if(!DistanceSetting.Equals(value))
                {
                    switch(TelviRen.Models.Distance.FromString(value))
                    {
                        case TelviRen.Models.Distance.Types.MIFT:
                            MainPageViewModel.Instance.DistanceSetting.CurrentType = TelviRen.Models.Distance.Types.MIFT;
                            break;
                        case TelviRen.Models.Distance.Types.KMM:
                            MainPageViewModel.Instance.DistanceSetting.CurrentType = TelviRen.Models.Distance.Types.KMM;
                            break;
                    }

                    SafePropertyChanged("DistanceSetting");
                }
            }

            get
            {
                return MainPageViewModel.Instance?.DistanceSetting.ToString();
            }
        }

        public string SpeedSetting
        {
            set
            {
                if(!SpeedSetting.Equals(value))
                {
                    switch(TelviRen.Models.Speed.FromString(value))
                    {
                        case TelviRen.Models.Speed.Types.MPH:
                            MainPageViewModel.Instance.SpeedSetting.CurrentType = TelviRen.Models.Speed.Types.MPH;
                            break;
                        case TelviRen.Models.Speed.Types.KPH:
                            MainPageViewModel.Instance.SpeedSetting.CurrentType = TelviRen.Models.Speed.Types.KPH;
                            break;
                    }

                    SafePropertyChanged("SpeedSetting");
                }
            }

            get
            {
                return MainPageViewModel.Instance?.SpeedSetting.ToString();
            }
        }

        public string LiquidSetting
        {
            set
            {
                if (!LiquidSetting.Equals(value))
                {
                    switch (TelviRen.Models.Liquid.FromString(value))
                    {
                        case TelviRen.Models.Liquid.Types.GALQT:
                            MainPageViewModel.Instance.LiquidSetting.CurrentType = TelviRen.Models.Liquid.Types.GALQT;
                            break;
                        case TelviRen.Models.Liquid.Types.LML:
                            MainPageViewModel.Instance.LiquidSetting.CurrentType = TelviRen.Models.Liquid.Types.LML;
                            break;
                    }

                    SafePropertyChanged("LiquidSetting");
                }
            }

            get
            {
                return MainPageViewModel.Instance?.LiquidSetting.ToString();
            }
        }

        public string ApplicationMainVersion
        {
            get
            {
                // Example: with main bootloader 3, firmware 12, calibration 4 and BLE 2, the first
                // line ends with BT 2 and the second reads Main: Bootloader 3 Firmware 12
                // Calibration 4, with CRLF between them.
                return $"App Version: {Microsoft.Maui.ApplicationModel.VersionTracking.CurrentVersion} ({Microsoft.Maui.ApplicationModel.VersionTracking.CurrentBuild}) BT {this.bleMajorVersion} " + "\r\n" +
                    $"Main: Bootloader {mainBootloaderVersion} Firmware {mainVersion} Calibration {mainCalVersion}";
            }
        }

        public string ApplicationAuxVersion
        {
            get
            {
                // Returns an empty string when there is no auxiliary module, so the bound label
                // shows nothing.
                if (!HasAux)
                    return "";

                return $"Auxiliary: Bootloader {auxBootloaderVersion} Firmware {auxVersion} Calibration {auxCalVersion}";
            }
        }

        public string DSPICVersion
        {
            get
            {
                if (!HasDSPIC)
                    return "";

                return $"DSPIC 1: Bootloader {dspic1BootloaderVersion} Firmware {dspic1Version}\r\n" +
                       $"DSPIC 2: Bootloader {dspic2BootloaderVersion} Firmware {dspic2Version}";
            }
        }

        public bool HasAux
        {
            get
            {
                // The second entry of the device list is treated as the auxiliary module, so at
                // least two entries are needed.
                return (BaseViewModel.Parallax?.DeviceInfo != null) && (BaseViewModel.Parallax.DeviceInfo.Count > 1);
            }
        }

        public bool HasDSPIC
        {
            get
            {
                // The device's list is empty until the first GetDeviceInformation, and the info
                // view binds this before any device is connected.
                return (BaseViewModel.Parallax?.DeviceInfo != null) && (BaseViewModel.Parallax.DeviceInfo.Count > 0) && ((BaseViewModel.Parallax.DeviceInfo[0].HasDSPIC1 || BaseViewModel.Parallax.DeviceInfo[0].HasDSPIC2));
            }
        }


        public string FirmwareVersion
        {
            get
            {
                // Example: firmware 12, calibration 4 and BLE 2 give Firmware Version: 12.4 / 2.
                // The dot joins two separate bytes and is not a decimal fraction.
                return string.Format("Firmware Version: {0}.{1} / {2}", mainVersion, mainCalVersion, bleMajorVersion);
            }
        }

        public string SupportEmail
        {
            get
            {
                return "Support Email: support@tuner-support.example";
            }
        }


        private void ReadVersionInformation()
        {
            // Module versions are read only when the first device entry exists and its
            // FirmwareVersion holds at least two elements. Otherwise every module byte keeps its
            // previous value, and only the BLE byte below may change.
            if ((BaseViewModel.Parallax != null) && (BaseViewModel.Parallax.DeviceInfo != null) && (BaseViewModel.Parallax.DeviceInfo.Count > 0) && (BaseViewModel.Parallax.DeviceInfo[0].FirmwareVersion != null) && (BaseViewModel.Parallax.DeviceInfo[0].FirmwareVersion.Length >= 2))
            {
                mainBootloaderVersion = (byte)BaseViewModel.Parallax.DeviceInfo[0].BootloaderVersion;
                mainVersion = (byte)BaseViewModel.Parallax.DeviceInfo[0].FirmwareVersion[0];

                // The calibration array needs its own check because a valid firmware array does
                // not imply one; without it, mainCalVersion keeps its old value.
                if ((BaseViewModel.Parallax.DeviceInfo[0].CalibrationVersion != null) && (BaseViewModel.Parallax.DeviceInfo[0].CalibrationVersion.Length >= 2))
                {
                    mainCalVersion = (byte)BaseViewModel.Parallax.DeviceInfo[0].CalibrationVersion[0];
                }

                // HasDSPIC is true if the first entry reports either chip, and the bytes of both
                // chips are then copied, even if only one is present.
                if (HasDSPIC)
                {
                    dspic1BootloaderVersion = (byte)BaseViewModel.Parallax.DeviceInfo[0].dsPIC1BootloaderVersion;
                    dspic1Version = (byte)BaseViewModel.Parallax.DeviceInfo[0].dsPIC1Version;
                    dspic2BootloaderVersion = (byte)BaseViewModel.Parallax.DeviceInfo[0].dsPIC2BootloaderVersion;
                    dspic2Version = (byte)BaseViewModel.Parallax.DeviceInfo[0].dsPIC2Version;
                }

                // HasAux guarantees a second entry exists before DeviceInfo[1] is indexed.
                if (HasAux)
                {
                    auxBootloaderVersion = (byte)BaseViewModel.Parallax.DeviceInfo[1].BootloaderVersion;
                    auxVersion = (byte)BaseViewModel.Parallax.DeviceInfo[1].FirmwareVersion[1];

                    if ((BaseViewModel.Parallax.DeviceInfo[1].CalibrationVersion != null) && (BaseViewModel.Parallax.DeviceInfo[1].CalibrationVersion.Length >= 2))
                    {
                        auxCalVersion = (byte)BaseViewModel.Parallax.DeviceInfo[1].CalibrationVersion[1];
                    }
                }
            }

            // The BLE version comes from BleCentral rather than the device list, so it can update
            // even when no device data is available.
            if (BaseViewModel.BleCentral != null)
                bleMajorVersion = (byte)BaseViewModel.BleCentral.BleVersion;

            // Every derived property is announced after the fields are written, including HasAux
            // and HasDSPIC, so labels and visibility bindings re-evaluate together, even when
            // nothing was read.
            SafePropertyChanged("ApplicationMainVersion");
            SafePropertyChanged("ApplicationAuxVersion");
            SafePropertyChanged("DSPICVersion");
            SafePropertyChanged("FirmwareVersion");
            SafePropertyChanged("HasAux");
            SafePropertyChanged("HasDSPIC");
        }

        /// <summary>
        /// Works as a write-only trigger: setting true refreshes the user and device bindings and
        /// re-reads versions, each time it is set. Setting false does nothing.
        /// </summary>
        public bool Showing
        {
            set
            {
                if(value == true)
                {
                    SafePropertyChanged("UserName");
                    SafePropertyChanged("UserEmailAddress");
                    SafePropertyChanged("DeviceInformation");
                    SafePropertyChanged("IsClearDeviceButtonEnabled");

                    ReadVersionInformation();
                }
            }
        }

        public InfoViewViewModel()
        {
            // The VIN subscription is made only if the main page model exists at construction;
            // otherwise VINConnected changes are not pushed to the view.
            _instance = this;
            if (MainPageViewModel.Instance != null)
            {
                MainPageViewModel.Instance.OnVINConnectedChanged += Instance_OnVINConnectedChanged;
            }
        }

        private void Instance_OnVINConnectedChanged(object sender, EventArgs e)
        {
            SafePropertyChanged("VINConnected");
        }



        public ICommand CheckForUpdates
        {
            get
            {
                // Each read of a command property builds a new Command object.
                return new Microsoft.Maui.Controls.Command(() =>
                {
                    // Closes the side menu first, then opens the update screen through
                    // MainViewViewModel's feature selector with the key IxravoUpdate.
                    MainPageViewModel.Instance.CloseMenu();

                    MainViewViewModel.Instance.SelectFeatureCommand.Execute("IxravoUpdate");
                });
            }
        }

        public ICommand RestoreDefaultSettings
        {
            get
            {
                return new Microsoft.Maui.Controls.Command(() =>
                {
                    MainPageViewModel.Instance.CloseMenu();
                });
            }
        }

        public ICommand WebsiteCommand
        {
            get
            {
                return new Microsoft.Maui.Controls.Command(async () =>
                {
                    // When App.Instance is null the command does nothing. Otherwise each brand
                    // type opens its own site, some brands share one, and any brand not listed
                    // gets the default.
                    if(ParallaxMAUI.App.Instance != null)
                    {
                        //open the correct site for the instance here
                        switch(ParallaxMAUI.App.Instance.BrandType)
                        {
                            case App.BrandTypes.EZX:
                                await Microsoft.Maui.ApplicationModel.Browser.OpenAsync("https://www.brand-one.example");
                                break;
                            case App.BrandTypes.PulsarXT:
                                await Microsoft.Maui.ApplicationModel.Browser.OpenAsync("https://www.brand-two.example");
                                break;
                            case App.BrandTypes.COMP:
                                await Microsoft.Maui.ApplicationModel.Browser.OpenAsync("https://www.brand-two.example");
                                break;
                            case App.BrandTypes.APRPCU:
                                await Microsoft.Maui.ApplicationModel.Browser.OpenAsync("https://www.brand-three.example/qr/pcu");
                                break;
                            case App.BrandTypes.EZ:
                                await Microsoft.Maui.ApplicationModel.Browser.OpenAsync("https://www.brand-one.example");
                                break;
                            case App.BrandTypes.DINANPCU:
                                await Microsoft.Maui.ApplicationModel.Browser.OpenAsync("https://www.brand-four.example/products/software-tuning/engine-tuning/inline-modules/pcu");
                                break;
                            default:
                                await Microsoft.Maui.ApplicationModel.Browser.OpenAsync("https://www.brand-two.example");
                                break;
                        }

                    }
                });
            }
        }

        public ICommand HelpCommand
        {
            get
            {
                return new Microsoft.Maui.Controls.Command(async () =>
                {
                    // Closes the menu, then shows help inside the app by setting WebHelpIsVisible
                    // rather than opening a browser.
                    MainPageViewModel.Instance.CloseMenu();

                    MainViewViewModel.Instance.WebHelpIsVisible = true;
                });
            }
        }

        public ICommand SupportCommand
        {
            get
            {
                return new Microsoft.Maui.Controls.Command(async () =>
                {
                    // The address is read from App.Instance.SupportUrl at the moment of the tap,
                    // and nothing opens when the app instance is null.
                    if (ParallaxMAUI.App.Instance != null)
                    {
                        await Microsoft.Maui.ApplicationModel.Browser.OpenAsync(ParallaxMAUI.App.Instance.SupportUrl);
                    }
                });
            }
        }

        public ICommand AppLogsCommand
        {
            get
            {
                return new Microsoft.Maui.Controls.Command(() =>
                {
                    // Only sets the flag on MainPageViewModel. Unlike the update and help
                    // commands, it leaves the menu open.
                    MainPageViewModel.Instance.ShowAppLogs = true;
                });
            }
        }
    }
}
