/*
 * Base for the app's view models: it raises property-change notifications and shares one Bluetooth
 * central, and with it connection-status events, across every instance through static fields. The
 * constructor resolves that central once, subscribes to its status changes and initializes it.
 * Each instance then passes status changes on to its own listeners, dropping repeats. Static
 * ShowView keeps track of the last view shown, so that showing a new one first announces that the
 * old one is hidden. The saved-device members read the stored device name and can clear it along
 * with the template file.
 */
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Extensions.DependencyInjection;
using DrasaRio.Models;
using DrasaRio.Interfaces;
using CANDeviceLibrary.Interfaces;
using TelviRen.Services;

namespace Parallax.ViewModels
{
    public class BaseViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// File name of the template in the app data directory; the clear command deletes this
        /// file.
        /// </summary>
        public static readonly string XmlFileName = "parallax_template.xml";
        /// <summary>
        /// Static, so all view models share the central resolved by the first constructor that
        /// finds one.
        /// </summary>
        public static IBleCentral BleCentral;
        public static IPCPDevice Parallax;

        public static EventHandler<ShowEventArgs> OnShowEvent;

        public ICommand BackCommand
        {
            get
            {
                return backCommand ?? (backCommand = new Command(Back));
            }
        }

        public static Action<Action> CanExit;

        Command backCommand;

        void Back()
        {
            MainPageViewModel.Instance.ExecuteBackCommand(null);
        }

        /// <summary>
        /// Example: with "Home" last shown, ShowView(s, "Settings", true) raises Home/false, then
        /// Settings/true, and records Settings. Hiding calls only raise their own event and leave
        /// the record alone. When a view is recorded, viewName must not be null, since CompareTo is
        /// called on it.
        /// </summary>
        public static void ShowView(object sender, string viewName, bool showing)
        {
            if (!string.IsNullOrEmpty(_lastViewShown) &&
                viewName.CompareTo(_lastViewShown) != 0 &&
                showing)
            {
                OnShowEvent?.Invoke(sender, new ShowEventArgs()
                {
                    ContentViewName = _lastViewShown,
                    Showing = false
                });
            }

            if (showing)
            {
                // Only showing calls update the record, so the next show can announce this view as
                // hidden.
                _lastShowSender = sender;
                _lastViewShown = viewName;
                _lastViewShowing = showing;
            }

            OnShowEvent?.Invoke(sender, new ShowEventArgs()
            {
                ContentViewName = viewName,
                Showing = showing
            });
        }

        public static string LastViewShown
        {
            get { return _lastViewShown; }
            set { _lastViewShown = value; }
        }

        static object _lastShowSender = null;
        static string _lastViewShown = null;
        static bool _lastViewShowing = false;
        static bool _alreadySubscribed = false;

        private bool isBusy = false;
        /// <summary>
        /// The setter also announces IsNotBusy, which is derived from IsBusy and has no setter of
        /// its own.
        /// </summary>
        public bool IsBusy
        {
            get { return isBusy; }
            set
            {
                SetProperty(ref isBusy, value);
                OnPropertyChanged("IsNotBusy");
            }
        }

        public bool IsNotBusy
        {
            get { return !IsBusy; }
        }

        private string title = string.Empty;
        public string Title
        {
            get { return title; }
            set { SetProperty(ref title, value); }
        }


        /// <summary>
        /// Set's the value of the variable if it has changed and 
        /// notifies any registered Observers that the property has changed.
        /// </summary>
        /// <typeparam name="T">This is the type of the variable that we are watching.</typeparam>
        /// <param name="backingStore">This is the environment's variable: the value in the environment.</param>
        /// <param name="value">This is the new value that we want for the environment's variable.</param>
        /// <param name="propertyName">This is the name of the properrty that this variable is mapped to.</param>
        /// <param name="onChanged">Action that is called if a variable is changed.</param>
        protected bool SetProperty<T>(ref T backingStore, T value,
            [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "",
            Action onChanged = null)
        {
            // An equal value gives false with no callback and no notification; onChanged runs
            // before listeners are told.
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            onChanged?.Invoke();
            OnPropertyChanged(propertyName);
            return true;
        }

        #region INotifyPropertyChanged Implementation
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged == null)
                return;

            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

         /// <summary>
         /// Marshals the notification onto the UI thread without awaiting it, so it can be raised
         /// from background threads.
         /// </summary>
         protected void SafePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = "")
        {
            MainThread.InvokeOnMainThreadAsync(() => { OnPropertyChanged(name); });
        }
        #endregion

        /// <summary>
        /// Each get builds a new collection copied from StatusMessageList, so changes to that list
        /// show only after a fresh read.
        /// </summary>
        public ObservableCollection<string> ObservableStatusMessageList
        {
            get
            {
                if ((StatusMessageList != null) &&
                    (StatusMessageList.Count > 0))
                {
                    return new ObservableCollection<string>(StatusMessageList);
                }
                return new ObservableCollection<string>();
            }
        }
  
        public bool DisableStatusMessage { get; set; }

        public List<string> StatusMessageList { get; set; }

        public string StatusMessage
        {
            get
            {
                if ((StatusMessageList != null) &&
                    (StatusMessageList.Count > 0))
                {
                    // The newest message is the last list item; a null or empty list gives "".
                    return StatusMessageList[StatusMessageList.Count - 1];
                }
                return "";
            }
            set
            {
                if (DisableStatusMessage) return;

                MainThread.BeginInvokeOnMainThread(() =>
                {
                    if (StatusMessageList == null)
                    {
                        StatusMessageList = new List<string>();
                    }

                    BleCentral.StatusMessage = value;
                });
            }
        }

        public event EventHandler<BleStatusChangedArgs> OnStateChanged;

        private string _previousState;

        /// <summary>
        /// The central is looked up only while the static field is null, so later view models reuse
        /// it. Initialize runs on each construction.
        /// </summary>
        public BaseViewModel()
        {
            title = string.Empty;

            if (BleCentral == null)
            {
                BleCentral = Application.Current?.MainPage?.Handler?.MauiContext?.Services?.GetService<IBleCentral>();
                // While the page has no handler yet (so always while MainPage's XAML builds its
                // view models) the services can't be reached; the app's central is this one
                // shared instance either way.
                BleCentral ??= DrasaRio.Services.BleCentral.Instance;
            }
            // With no central, the instance never subscribes and never raises OnStateChanged.
            if (BleCentral == null) return;

            // _alreadySubscribed only becomes true once the first status event arrives, so each
            // instance built before then adds its own handler.
            if (!_alreadySubscribed)
            {
                BleCentral.OnConnectionStatusChanged += BleCentral_OnConnectionStatusChanged;
            }

            BleCentral.Initialize(new ParallaxUUIDValues());
        }

        ~BaseViewModel()
        {
            if (BleCentral != null)
            {
                BleCentral.OnConnectionStatusChanged -= BleCentral_OnConnectionStatusChanged;
            }
        }

        /// <summary>
        /// _previousState belongs to each instance, so repeats are filtered per view model.
        /// Example: "Connected", "Connected", "Disconnected" raises OnStateChanged twice.
        /// </summary>
        private void BleCentral_OnConnectionStatusChanged(object sender, BleStatusChangedArgs e)
        {
            _alreadySubscribed = true;

            MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (_previousState == null || !_previousState.Equals(e.Status))
                {
                    OnStateChanged?.Invoke(sender, e);
                    _previousState = e.Status;
                }
            });
        }

        public string DeviceInformation
        {
            get
            {
                string savedDevice = PreferenceManager.Get("SavedDeviceName", null);
                return string.IsNullOrEmpty(savedDevice) ? "No device saved" : savedDevice;
            }
        }

        public bool IsClearDeviceButtonEnabled
        {
            // Works only while this literal matches the placeholder DeviceInformation returns when
            // nothing is saved.
            get { return !DeviceInformation.Equals("No device saved"); }
        }

        public ICommand ClearSavedDeviceCommand
        {
            get
            {
                // A new Command is built on each get, with its lambda reading preferences at run
                // time.
                return new Command(async () =>
                {
                    // This expects a saved name. Each "PLX" is stripped for display, so "PLX1234"
                    // shows as "1234".
                    string sn = PreferenceManager.Get("SavedDeviceName", null).Replace("PLX", "");
                    var clrMsg = string.Format("Are you sure you wish to clear the device you have saved?\r\n\r\n Serial Number: {0}", sn);

                    bool result = await MainPageViewModel.Instance.MessageBoxAsync("WARNING", clrMsg,
                        "Yes", "No");
                    if (!result)
                    {
                        TelviRen.Services.PreferenceManager.Set("SavedDeviceName", null);
                        // After we deleting the device, set the prefrence to no longer require update.
                        TelviRen.Services.PreferenceManager.Set("UpdateRequired", false);
                        // File.Delete does not throw when the file is missing, so clearing still
                        // works if no template was written.
                        string xmlFilePath = Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, XmlFileName);
                        File.Delete(xmlFilePath);
                        // Sends fresh notifications so the bindings read the placeholder text and
                        // the button's new state.
                        RefreshVisiblButtons();
                    }
                    // Runs in both branches, so the dialog is hidden whichever answer is given.
                    MainPageViewModel.Instance.ShowMessageBox = false;
                });
            }
        }

        /// <summary>
        /// Both properties are computed from preferences and have no setters, so this is the only
        /// place they are announced.
        /// </summary>
        public void RefreshVisiblButtons()
        {
            SafePropertyChanged("DeviceInformation");
            SafePropertyChanged("IsClearDeviceButtonEnabled");
        }
    }
}
