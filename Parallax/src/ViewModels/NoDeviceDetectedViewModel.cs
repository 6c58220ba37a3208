/*
 * Runs the screen shown when no device is found, switching between three panels: the initial
 * choices, a retry prompt and a no-device prompt. Each command sets all three flags so that
 * exactly one panel is visible, and the constructor starts on the choices panel. From here the
 * user can restart the device search on the main page, open a brand-specific product page in the
 * browser, or enter demo mode. Demo mode hides this view, rebuilds the feature list and shows the
 * main menu.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using ParallaxMAUI;
using System.Windows.Input;

namespace Parallax.ViewModels
{
    public class NoDeviceDetectedViewModel : BaseViewModel
    {
        private static NoDeviceDetectedViewModel _instance;
        /// <summary>
        /// Holds the most recently constructed instance.
        /// </summary>
        public static NoDeviceDetectedViewModel Instance
        {
            get => _instance;
        }

        private bool _showChoices;
        /// <summary>
        /// Like the other two panel flags, equal assignments raise no change notification.
        /// </summary>
        public bool ShowChoices
        {
            get => _showChoices;
            set
            {
                if (_showChoices != value)
                {
                    _showChoices = value;
                    SafePropertyChanged(nameof(ShowChoices));
                }
            }
        }

        private bool _showRetry;
        public bool ShowRetry
        {
            get => _showRetry;
            set
            {
                if (_showRetry != value)
                {
                    _showRetry = value;
                    SafePropertyChanged(nameof(ShowRetry));
                }
            }
        }

        private bool _showNoDevice;
        public bool ShowNoDevice
        {
            get => _showNoDevice;
            set
            {
                if (_showNoDevice != value)
                {
                    _showNoDevice = value;
                    SafePropertyChanged(nameof(ShowNoDevice));
                }
            }
        }

        /// <summary>
        /// Built from App.Instance.BrandType on each read. Three brand types map to a product name,
        /// and any other brand inserts an empty string, leaving two spaces in the sentence.
        /// </summary>
        public string DeviceText
        {
            get => "Full functionality for this app requires an "
                + (ParallaxMAUI.App.Instance.BrandType.Equals(App.BrandTypes.EZX) ? "Edge EZX" :
                   ParallaxMAUI.App.Instance.BrandType.Equals(App.BrandTypes.PulsarXT) ? "Pulsar XT" :
                   ParallaxMAUI.App.Instance.BrandType.Equals(App.BrandTypes.EZ) ? "Edge EZ" : string.Empty) + " device to be installed on your vehicle.";
        }

        /// <summary>
        /// Switches to the retry panel without starting a search; ContinueCommand does that.
        /// </summary>
        public ICommand HaveADeviceCommand =>
            new Command(() =>
            {
                ShowChoices = false;
                ShowRetry = true;
                ShowNoDevice = false;
            });

        public ICommand DontHaveADeviceCommand =>
            new Command(() =>
            {
                // The analytics event is recorded before the panel switch.
                MainPageViewModel.Instance.AnalyticsTrackEvent("Don't have a device");

                ShowChoices = false;
                ShowRetry = false;
                ShowNoDevice = true;
            });

        public ICommand ContinueCommand =>
            new Command(() =>
            {
                // If the main page view model does not exist yet, the command does nothing and the
                // panels stay as they are.
                if (MainPageViewModel.Instance != null)
                {
                    // Searching is re-enabled before StartSearching is called, and the panels
                    // reset to the choices.
                    MainPageViewModel.Instance.AllowSearching = true;
                    ShowChoices = true;
                    ShowRetry = false;
                    ShowNoDevice = false;

                    MainPageViewModel.Instance.StartSearching();
                }
            });

        public ICommand PurchaseDeviceNowCommand =>
            new Command(async () =>
            {
                // Panels reset before the browser opens, so the choices panel is showing
                // afterwards.
                ShowChoices = true;
                ShowRetry = false;
                ShowNoDevice = false;

                if (ParallaxMAUI.App.Instance != null)
                {
                    // Each brand type opens its own product page in the system-preferred browser;
                    // brand types without a case fall back to the default page.
                    switch (ParallaxMAUI.App.Instance.BrandType)
                    {
                        case App.BrandTypes.EZX:
                            await Browser.OpenAsync("https://www.brand-one.example/products/in-line_chips_and_modules/ezx", BrowserLaunchMode.SystemPreferred);
                            break;
                        case App.BrandTypes.PulsarXT:
                            await Browser.OpenAsync("https://www.maker.example/brands/pulsar/", BrowserLaunchMode.SystemPreferred);
                            break;
                        case App.BrandTypes.COMP:
                            await Browser.OpenAsync("https://www.maker.example", BrowserLaunchMode.SystemPreferred);
                            break;
                        case App.BrandTypes.APRPCU:
                            await Browser.OpenAsync("https://www.partner-one.example/qr/pcu/", BrowserLaunchMode.SystemPreferred);
                            break;
                        case App.BrandTypes.EZ:
                            await Browser.OpenAsync("https://www.brand-one.example/products/in-line_chips_and_modules/ez_tuner/", BrowserLaunchMode.SystemPreferred);
                            break;
                        case App.BrandTypes.DINANPCU:
                            await Browser.OpenAsync("https://www.partner-two.example/products/software-tuning/engine-tuning/inline-modules/pcu/", BrowserLaunchMode.SystemPreferred);
                            break;
                        default:
                            await Browser.OpenAsync("https://www.maker.example", BrowserLaunchMode.SystemPreferred);
                            break;
                    }
                }
            });

        public ICommand ContinueWithoutDeviceCommand =>
            new Command(async () =>
            {
                // IsDemoMode, set below, is the flag ManualRegenViewModel checks to simulate
                // regeneration instead of writing to a device.
                MainPageViewModel.Instance.AnalyticsTrackEvent("Continue without a device");

                ShowChoices = true;
                ShowRetry = false;
                ShowNoDevice = false;

                if (MainPageViewModel.Instance != null)
                {
                    // Order within this block: hide this view, set demo mode, rebuild and refresh
                    // the main feature list, show the main menu, and only then show the attention
                    // message, which is awaited last.
                    MainPageViewModel.Instance.NoDeviceDetectedView = false;
                    MainPageViewModel.Instance.IsDemoMode = true;
                    MainViewViewModel.Instance.InitializeFeatureList();
                    MainViewViewModel.Instance.Refresh();
                    MainPageViewModel.Instance.ShowMainMenu = true;
                    await MainPageViewModel.Instance.MessageBoxAsync("ATTENTION", "Demo Mode displays all available features; not all features will be available for your vehicle.", "", "OK", 0, false, Microsoft.Maui.Graphics.Colors.DarkOliveGreen);
                }
            });

        /// <summary>
        /// Starts on the choices panel; the other two flags default to false.
        /// </summary>
        public NoDeviceDetectedViewModel() : base()
        {
            _instance = this;
            ShowChoices = true;
        }
    }
}
