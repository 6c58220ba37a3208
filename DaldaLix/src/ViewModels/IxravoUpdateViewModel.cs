using CANDeviceLibrary.Interfaces;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Newtonsoft.Json;
using PhaserBootloaderLibrary;
using DaldaLix.Models;
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using static CANDeviceLibrary.Phaser_Types;
using Microsoft.Maui.Devices;

namespace DaldaLix.ViewModels
{
    public class IxravoUpdateViewModel : INotifyPropertyChanged
    {
        static private IxravoUpdateViewModel _instance;
        static public IxravoUpdateViewModel Instance
        {
            get
            {
                return _instance;
            }
        }
        private bool _firmwareVersionInvalid = false;
        private bool _isBackButtonVisible = false;
        public bool IsBackButtonVisible
        {
            get { return _isBackButtonVisible; }
            set
            {
                if (_isBackButtonVisible != value)
                {
                    _isBackButtonVisible = value;
                    SafePropertyChanged(nameof(IsBackButtonVisible));
                    SafePropertyChanged(nameof(RowSpan));
                    SafePropertyChanged(nameof(GridRowIndex));
                }
            }
        }
        public int RowSpan
        {
            get
            {
                if (_isBackButtonVisible)
                    return 1;
                return 2;
            }
        }
        public int GridRowIndex
        {
            get
            {
                if (_isBackButtonVisible)
                    return 1;
                return 0;
            }
        }
        public bool UpdateSucceeded = false;
        public int LastReadFirmwareVersion { get; set; } = -1;
        private bool _initialized = false;
        private PulsarBroker _pulsarBroker = null;
        private PhaserBootloader _phaserBootloader = null;
        private IPCPDevice _pcpDevice = null;
        private bool _isDemoMode = false;
        public HybridWebViewMobile.HybridWebView HybridWebView;
        private Action _backAction;
        private Action<string> _userFeedbackAction;
        private string _tempFileLocation;
        private Func<string,bool> _updateFunctions = null;
        private int _bleVersion = 0;
        private bool _processingClearDTCs = false;
        private bool _initialPageLoadCompleted = false;
        private bool _loginPageReloaded = false;
        private bool _updatePageReloaded = false;
        private bool _pageJustLoaded = false;
        private bool _updateServerPageLoaded = false;
        private static string UpdateServerLoginUrl => Microsoft.Maui.Storage.Preferences.Get("UpdateServerUrl", "https://updateserver.example/login");

        private static bool IsUpdateServerUrl(string url)
        {
            Uri expected = new Uri(UpdateServerLoginUrl);
            return Uri.TryCreate(url, UriKind.Absolute, out Uri actual)
                && Uri.Compare(actual, expected, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }


        public IxravoUpdateViewModel()
        {
            _instance = this;
        }
        public static string UploadLogDirectory
        {
            get
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            }
        }
        public static string UploadLogFile
        {
            get
            {
                return Path.Combine(UploadLogDirectory, UploadLogFileNameOnly);
            }
        }
        public static string UploadLogFileNameOnly
        {
            get
            {
                return "UploadLog.txt";
            }
        }
        private static string _lockUploadLogFile = "";
        public static string LogToUploadLogFile
        {
            set
            {
                lock (_lockUploadLogFile)
                {
                    File.AppendAllText(UploadLogFile, value);
                }
            }
        }
        protected void LoadURL()
        {
            if (HybridWebView == null)
                return;
            HybridWebView.Source = new UrlWebViewSource { Url = UpdateServerLoginUrl };
        }
        public async void Initialize(IPCPDevice pcpDevice, bool isDemoMode, Action backAction, Action<string> userFeedbackAction, string tempFileLocation, Func<string, bool> updateFunctions, int bleVersion, bool afterBLEReboot = false, bool isMobileApp = false, int lastFirmwareVersion = -1)
        {
            LastReadFirmwareVersion = lastFirmwareVersion;
            if (afterBLEReboot && !UpdateSucceeded)
            {
                userFeedbackAction?.Invoke("BLE Update Failed...");
                IsBackButtonVisible = true;
                return;
            }
            UpdateSucceeded = true;
            _pcpDevice = pcpDevice;
            _isDemoMode = isDemoMode;
            _backAction = backAction;
            _userFeedbackAction = (message) =>
            {
                userFeedbackAction?.Invoke(message);
            };
            _tempFileLocation = tempFileLocation;
            _updateFunctions = updateFunctions;
            _bleVersion = bleVersion;
            _firmwareVersionInvalid = false;
            string vin = string.Empty;

            if (LastReadFirmwareVersion > 0)
            {
                byte[] data = await _pcpDevice.UploadLargeBlocks(CANDeviceLibrary.Phaser_Types.ext.EXT_VIN_FIRST_EDITION, 0, 17);
                if (data != null && data.Length == 17)
                {
                    vin = DaldaLix.Models.VINChecker.Validate(Encoding.UTF8.GetString(data));
                }
            }

            if (!_initialized)
            {
                Alert = async (string title, string message, string okText, string cancelText) =>
                {
                    return await Application.Current.MainPage.DisplayAlert(title, message, okText, cancelText);
                };
                SaveUser = (user) =>
                {
                    Microsoft.Maui.Storage.SecureStorage.Default.SetAsync("loginUser", user).GetAwaiter().GetResult();
                };
                LoadUser = () =>
                {
                    return Microsoft.Maui.Storage.SecureStorage.Default.GetAsync("loginUser").GetAwaiter().GetResult() ?? "";
                };
                Jsonfunctions(HybridWebView);
                await RegisterDeviceFunctions(vin, isMobileApp);
                LoadURL();
                _initialized = true;
            }
            else
            {
                if (HybridWebView != null)
                {
                    if (afterBLEReboot)
                    {
                        await HybridWebView.EvaluateJS($"window.onDownloadFileFinished('Download complete');",
                            (message) =>
                            {
                                LogToUploadLogFile = message;
                            });
                    }
                    else
                    {
                        LoadInitialPage(HybridWebView);
                        _pulsarBroker.VIN = vin;
                        await RefreshDeviceInfo(true);
                        HybridWebView.Source = new UrlWebViewSource { Url = "about:blank" };
                        LoadURL();
                    }
                }
            }
            IsBackButtonVisible = false;
        }
        public static IxravoUser LoggedInUser
        {
            get
            {
                IxravoUser ret = null;
                string data = Microsoft.Maui.Storage.SecureStorage.Default.GetAsync("loginUser").GetAwaiter().GetResult();
                if (!string.IsNullOrEmpty(data))
                {
                    ret = JsonConvert.DeserializeObject<IxravoUser>(data);
                    if (ret != null)
                    {
                        if (string.IsNullOrEmpty(ret.email))
                            ret = null;
                    }
                }
                return ret;
            }
        }

        public class IxravoUser
        {
            public string email;
            public string password;
            public string firstName;
            public string lastName;
            public string guid;
            public string userID;
        }
        protected async Task RefreshDeviceInfo(bool forceUpdate = false)
        {
            try
            {
                _pulsarBroker.BleVersion = _bleVersion;
                var deviceInfo = await _pulsarBroker.GetCombinedDeviceInfo(forceUpdate);
                DeviceState = deviceInfo.Item1;
                LastReadFirmwareVersion = deviceInfo.Item2;
            }
            catch (Exception e)
            {
                if (UserFeedbackAction != null)
                {
                    UserFeedbackAction($"Error while refreshing device information: {e.Message}");
                }
            }
        }
        protected async Task RegisterDeviceFunctions(string vin, bool isMobileApp)
        {
            if (_pcpDevice != null)
            {
                _phaserBootloader = new PhaserBootloader(_pcpDevice, false);
                _pulsarBroker = new PulsarBroker(_phaserBootloader);
                _pulsarBroker.IsMobileApp = isMobileApp;
                _pulsarBroker.VIN = vin;
                _pulsarBroker.ClearCombinedDeviceInfo();
                _pcpDevice.Timeout = 10000;
                await Task.Run(async () =>
                {
                    _processingClearDTCs = false;
                    await RefreshDeviceInfo();
                    RestartUpdate = async () =>
                    {
                        await RefreshDeviceInfo(true);
                        LoadURL();
                    };
                    UploadFileData = async (UploadFile uploadFile, Action<bool> afterAction, Action<int> progressAction) =>
                    {
                        bool success = false;
                        string fileData = await _phaserBootloader.ReadandClearErrorLog(progressAction);
                        if (!string.IsNullOrEmpty(fileData))
                        {
                            uploadFile.FileData = Convert.ToBase64String(Encoding.UTF8.GetBytes(fileData));
                            success = true;
                        }
                        if (afterAction != null)
                        {
                            afterAction(success);
                        }
                        return;
                    };
                    DownloadFileData = async (DownloadFile downloadFile, Action<DownloadSuccessTypes> afterAction, Action<int> progressAction, Action<string> progressMessageAction) =>
                    {
                        DownloadSuccessTypes success = DownloadSuccessTypes.ERROR;
                        try
                        {
                            byte[] filedata = Convert.FromBase64String(downloadFile.Filedata);
                            if (filedata != null)
                            {
                                if (await _pulsarBroker.InstallFile(filedata, downloadFile, progressAction, (string message) =>
                                {
                                    if (message == "EXT_ERROR_FW_VERSION_FAILURE")
                                        success = DownloadSuccessTypes.FW_VERSION_ERROR;
                                    else
                                    {
                                        if (progressMessageAction != null)
                                            progressMessageAction(message);
                                    }
                                }, _tempFileLocation))
                                {
                                    success = DownloadSuccessTypes.OK;
                                }
                            }
                        }
                        catch (Exception exception)
                        {
                            if (_userFeedbackAction != null)
                            {
                                _userFeedbackAction(exception.Message);
                            }
                        }
                        UpdateSucceeded = (success == DownloadSuccessTypes.OK);
                        if (afterAction != null)
                        {
                            afterAction(success);
                        }
                        return;
                    };
                    RequestPowerOff = async (Action<bool> afterAction) =>
                    {
                        bool success = false;
                        await _phaserBootloader.WaitForShutdown();
                        if (afterAction != null)
                        {
                            afterAction(success);
                        }
                        return;
                    };
                    RequestPowerOn = async (Action<bool> afterAction) =>
                    {
                        bool success = false;
                        await _phaserBootloader.WaitForStartup();
                        if (afterAction != null)
                        {
                            afterAction(success);
                        }
                        return;
                    };
                    ClearDTCs = async (Action<bool> afterAction) =>
                    {
                        bool success = false;
                        if (!_processingClearDTCs)
                        {
                            _processingClearDTCs = true;
                            
                            if (_phaserBootloader.ProgramResetNeeded)
                            {
                                if (UserFeedbackAction != null)
                                    UserFeedbackAction("Program Reset Needed");
                                int deviceIndex = (int)_pcpDevice.DeviceIndex;
                                _pcpDevice.SwitchDevice(0);   // the dsPICs sit on the main module
                                if (_pcpDevice.DeviceInfo[0].HasDSPIC1)
                                {
                                    await _phaserBootloader.ResetExtension(UserFeedbackAction, ext.EXT_IXRAVO_DEVICE1);
                                }
                                if (_pcpDevice.DeviceInfo[0].HasDSPIC2)
                                {
                                    await _phaserBootloader.ResetExtension(UserFeedbackAction, ext.EXT_IXRAVO_DEVICE2);
                                }
                                _pcpDevice.SwitchDevice(deviceIndex);
                                success = await _phaserBootloader.ProgramReset(true);
                                if (UserFeedbackAction != null)
                                    UserFeedbackAction($"Program Reset Succeeded: {success}");
                            }
                            if (_pcpDevice.DeviceIndex != 0)
                            {
                                _pcpDevice.SwitchDevice(0);
                                success = await _phaserBootloader.ProgramReset(true);
                            }

                            // give client app time to "release" the device
                            await Task.Delay(300);

                            if (_updateFunctions != null)
                            {
                                success = _updateFunctions("ClearDTCs");    // calling back to the client app to clear the DTCs
                            }
                            if (afterAction != null)
                            {
                                afterAction(success);
                            }
                            _processingClearDTCs = false;
                        }
                        return;
                    };
                });
                if (UserFeedbackAction != null)
                {
                    UserFeedbackAction("Connected");
                }
            }
        }

        public string DeviceState { get; set; }
        public Action<UploadFile, Action<bool>, Action<int>> UploadFileData { get; set; }
        public Action<DownloadFile, Action<DownloadSuccessTypes>, Action<int>, Action<string>> DownloadFileData { get; set; }
        public Action<Action<bool>> RequestPowerOff { get; set; }
        public Action<Action<bool>> RequestPowerOn { get; set; }
        public Action<Action<bool>> ClearDTCs { get; set; }
        public Func<string, string, string, string, Task<bool>> Alert { get; set; }
        public Action<string> UserFeedbackAction { get; set; }
        public Action<string> SaveUser { get; set; }
        public Func<string> LoadUser { get; set; }
        public Action RestartUpdate { get; set; }
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        protected void SafePropertyChanged(string name)
        {
            MainThread.InvokeOnMainThreadAsync(() => OnPropertyChanged(name));
        }
        public ICommand BackCommand
        {
            get
            {
                return new Command(() =>
                {
                    IsBackButtonVisible = false;
                    if (_backAction != null)
                    {
                        _backAction();
                    }
                    _backAction = null;
                });
            }
        }
        public enum DownloadSuccessTypes
        {
            ERROR = -1,
            OK = 0,
            FW_VERSION_ERROR = 1
        }
        public virtual Task RegisterDetectors(HybridWebViewMobile.HybridWebView hybridWebView)
        {
            return Task.Run(() =>
            {
            });
        }
        protected void LoadInitialPage(HybridWebViewMobile.HybridWebView hybridWebView)
        {
            var source = new HtmlWebViewSource();
            string tag = DeviceInfo.Platform == DevicePlatform.Android ? "40" : "80";
            source.Html = "<html><body style=\"background-color:Black; \"><p style=\"color:White;font-size:" + tag + "px;text-align: center;\">Connecting to Update Server...</p></body></html>";
            hybridWebView.Source = source;

            if (!Directory.Exists(UploadLogDirectory))
            {
                Directory.CreateDirectory(UploadLogDirectory);
            }
            File.AppendAllText(UploadLogFile, "\n\n***************\nStarting New Update\n\n");
        }
        public void Jsonfunctions(HybridWebViewMobile.HybridWebView hybridWebView)
        {
            if (hybridWebView != null)
            {
                hybridWebView.RegisterAction(async (data) =>
                {
                    if (!_updateServerPageLoaded)
                        return;
                    InvokeJsonFunction invokeFunction;
                    try
                    {
                        invokeFunction = JsonConvert.DeserializeObject<InvokeJsonFunction>(data);
                    }
                    catch
                    {
                        invokeFunction = null;
                    }
                    if (invokeFunction != null)
                    {
                        if (invokeFunction.Function != null)
                        {
                            switch(invokeFunction.Function)
                            {
                                 case "RestartUpdate":
                                    {
                                        RestartUpdate?.Invoke();
                                        break;
                                    }
                                case "GetDeviceState":
                                    {
                                        await hybridWebView.EvaluateJS($"window.OnDeviceState({DeviceState});",
                                            (message) =>
                                            {
                                                LogToUploadLogFile = message;
                                            });
                                        break;
                                    }
                                case "GetUploadFileData":
                                    {
                                        IsBackButtonVisible = false;
                                        UploadFile uploadFile = JsonConvert.DeserializeObject<UploadFile>(invokeFunction.Json);
                                        if (uploadFile != null && UploadFileData != null)
                                        {
                                            UploadFileData(uploadFile, async (success) =>
                                            {
                                                if (success)
                                                {
                                                    string json = JsonConvert.SerializeObject(uploadFile);
                                                    await hybridWebView.EvaluateJS($"window.sendUploadFile(" + json + ");",
                                                    (message) =>
                                                    {
                                                        LogToUploadLogFile = message;
                                                    });
                                                }
                                                else
                                                {
                                                    await hybridWebView.EvaluateJS($"window.onUploadFileError({{message: 'Error uploading data from device. Please do NOT power cycle the vehicle. Completely close and restart this app and update again.'}});",
                                                    (message) =>
                                                    {
                                                        LogToUploadLogFile = message;
                                                    });
                                                }
                                            }, async (progress) =>
                                            {
                                                await hybridWebView.EvaluateJS($"window.onUploadFileProgress(" + progress.ToString() + ");",
                                                (message) =>
                                                {
                                                    LogToUploadLogFile = message;
                                                });
                                            });

                                        }
                                        break;
                                    }
                                case "ProcessDownloadFile":
                                    {
                                        IsBackButtonVisible = false;
                                        DownloadFile downloadFile = JsonConvert.DeserializeObject<DownloadFile>(invokeFunction.Json);
                                        if (downloadFile != null && DownloadFileData != null)
                                        {
                                            DownloadFileData(downloadFile, async (success) =>
                                            {
                                                switch(success)
                                                {
                                                    case DownloadSuccessTypes.ERROR:
                                                        await hybridWebView.EvaluateJS($"window.onDownloadFileError({{message: 'Error downloading " + downloadFile.Item.Metadata.Filename + $" to device. Please do NOT power cycle the vehicle. Completely close this app and then restart this app and update again.'}});",
                                                      (message) =>
                                                      {
                                                          LogToUploadLogFile = message;
                                                      });
                                                        break;
                                                    case DownloadSuccessTypes.OK:
                                                        await hybridWebView.EvaluateJS($"window.onDownloadFileFinished('Download complete');",
                                                     (message) =>
                                                     {
                                                         LogToUploadLogFile = message;
                                                     });
                                                        break;
                                                    case DownloadSuccessTypes.FW_VERSION_ERROR:
                                                        _firmwareVersionInvalid = true;
                                                        await hybridWebView.EvaluateJS($"window.onDownloadFileError({{message: 'Your module has a newer bluetooth firmware. Please contact technical support.'}});",
                                                      (message) =>
                                                      {
                                                          LogToUploadLogFile = message;
                                                      });
                                                        break;

                                                }

                                            }, async (progress) =>
                                            {
                                                await hybridWebView.EvaluateJS($"window.onDownloadFileProgress(" + progress.ToString() + ");",
                                                (message) =>
                                                {
                                                    LogToUploadLogFile = message;
                                                }); 
                                            }, async (progressMessage) =>
                                            {
                                                await hybridWebView.EvaluateJS($"window.onDownloadFileProgressMessage(" + JsonConvert.SerializeObject(progressMessage) + ");",
                                                (message) =>
                                                {
                                                    LogToUploadLogFile = message;
                                                });
                                            }
                                                );

                                        }
                                        break;
                                    }
                                case "RequestPowerOff":
                                    {
                                        IsBackButtonVisible = false;
                                        if (RequestPowerOff != null)
                                        {
                                            RequestPowerOff(async (success) =>
                                            {
                                                await hybridWebView.EvaluateJS($"window.onPowerOffComplete();",
                                                (message) =>
                                                {
                                                    LogToUploadLogFile = message;
                                                });
                                            });
                                        }
                                        break;
                                    }
                                case "RequestPowerOn":
                                    {
                                        IsBackButtonVisible = false;
                                        if (RequestPowerOn != null)
                                        {
                                            RequestPowerOn(async (success) =>
                                            {
                                                await hybridWebView.EvaluateJS($"window.onPowerOnComplete();",
                                            (message) =>
                                            {
                                                LogToUploadLogFile = message;
                                            });
                                            });
                                        }
                                        break;
                                    }
                                case "ClearDTCs":
                                    {
                                        IsBackButtonVisible = false;
                                        if (ClearDTCs != null)
                                        {
                                            ClearDTCs(async (success) =>
                                            {
                                                await hybridWebView.EvaluateJS($"window.onClearDTCsComplete();",
                                                 (message) =>
                                                 {
                                                     LogToUploadLogFile = message;
                                                 });
                                                IsBackButtonVisible = true;
                                            });
                                        }
                                        break;
                                    }
                                case "SaveUser":
                                    {
                                        if (SaveUser != null)
                                        {
                                            SaveUser(invokeFunction.Json);
                                        }
                                        break;
                                    }
                                case "LoadUser":
                                    {
                                        if (LoadUser != null)
                                        {
                                            string user = LoadUser();
                                            await hybridWebView.EvaluateJS($"window.onLoadUser(" + JsonConvert.SerializeObject(user) + ");",
                                             (message) =>
                                             {
                                                 LogToUploadLogFile = message;
                                             });
                                        }
                                        break;
                                    }
                                case "LoginComplete":
                                    {
                                        await HybridWebView.EvaluateJS("window.checkGetDeviceState();",
                                            (message) =>
                                            {
                                                LogToUploadLogFile = message;
                                            });
                                        break;
                                    }
                                case "MobileAppLogger":
                                    {
                                        Console.WriteLine(invokeFunction.Json);
                                        if (UserFeedbackAction != null)
                                        {
                                            UserFeedbackAction(invokeFunction.Json);
                                        }
                                        break;
                                    }
                                case "FinishUpdate":
                                    {
                                        IsBackButtonVisible = true;
                                        break;
                                    }
                                case "Cleanup":
                                    {
                                        break;
                                    }

                            }
                        }
                    }
                });
                hybridWebView.RegisterPageLoadCompleteAction(() =>
                {
                    if (!_initialPageLoadCompleted)
                    {
                        _initialPageLoadCompleted = true;
                    }
                },
                 async (url) =>
                 {
                     _updateServerPageLoaded = IsUpdateServerUrl(url);
                     if ((url.EndsWith("/login") || url.EndsWith("/update")) && _updateServerPageLoaded)
                     {
                         Console.WriteLine($"*********** entering page load with url {url}");
                         _pageJustLoaded = true;
                         await Task.Delay(300);
                         if (!_loginPageReloaded && url.EndsWith("/login"))
                         {
                             Console.WriteLine($"*********** reloading login page");
                             await hybridWebView.EvaluateJS($"window.location.reload(true)",
                             (message) =>
                             {
                                 LogToUploadLogFile = message;
                             });
                             _loginPageReloaded = true;
                             return;
                         }
                         if (!_updatePageReloaded && url.EndsWith("/update"))
                         {
                             Console.WriteLine($"*********** reloading update page");
                             await hybridWebView.EvaluateJS($"window.location.reload(true)",
                             (message) =>
                             {
                                 LogToUploadLogFile = message;
                             });
                             _updatePageReloaded = true;
                             return;
                         }
                         string page = "update";
                         if (url.EndsWith("/login"))
                         {
                             page = "login";
                         }
                         Console.WriteLine($"Setting up javascript functions");

                         await hybridWebView.EvaluateJS($"window.loginComplete = () => {{ window.invokeCSharpAction(JSON.stringify({{'Function':'LoginComplete','Json':''}})); }}",
                         (message) =>
                         {
                             LogToUploadLogFile = message;
                         });
                         await hybridWebView.EvaluateJS($"window.getDeviceState = () => {{ window.invokeCSharpAction(JSON.stringify({{'Function':'GetDeviceState','Json':''}})); }}",
                         (message) =>
                         {
                             LogToUploadLogFile = message;
                         });
                         await hybridWebView.EvaluateJS($"window.getUploadFileData = (uploadFile) => {{ var json = JSON.stringify(uploadFile); window.invokeCSharpAction(JSON.stringify({{'Function':'GetUploadFileData','Json':json}})); }}",
                         (message) =>
                         {
                             LogToUploadLogFile = message;
                         });
                         await hybridWebView.EvaluateJS($"window.processDownloadFile = (downloadFile) => {{ var json = JSON.stringify(downloadFile); window.invokeCSharpAction(JSON.stringify({{'Function':'ProcessDownloadFile','Json':json}})); }}",
                         (message) =>
                         {
                             LogToUploadLogFile = message;
                         });
                         await hybridWebView.EvaluateJS($"window.requestPowerOff = () => {{ window.invokeCSharpAction(JSON.stringify({{'Function':'RequestPowerOff','Json':''}})); }}",
                         (message) =>
                         {
                             LogToUploadLogFile = message;
                         });
                         await hybridWebView.EvaluateJS($"window.requestPowerOn = () => {{ window.invokeCSharpAction(JSON.stringify({{'Function':'RequestPowerOn','Json':''}})); }}",
                         (message) =>
                         {
                             LogToUploadLogFile = message;
                         });
                         await hybridWebView.EvaluateJS($"window.clearDTCs = () => {{ window.invokeCSharpAction(JSON.stringify({{'Function':'ClearDTCs','Json':''}})); }}",
                         (message) =>
                         {
                             LogToUploadLogFile = message;
                         });
                         await hybridWebView.EvaluateJS($"window.saveUser = (user) => {{ window.invokeCSharpAction(JSON.stringify({{'Function':'SaveUser','Json':user}})); }}",
                         (message) =>
                         {
                             LogToUploadLogFile = message;
                         });
                         await hybridWebView.EvaluateJS($"window.loadUser = () => {{ window.invokeCSharpAction(JSON.stringify({{'Function':'LoadUser','Json':''}})); }}",
                         (message) =>
                         {
                             LogToUploadLogFile = message;
                         });
                         await hybridWebView.EvaluateJS($"window.restartUpdate = () => {{ window.invokeCSharpAction(JSON.stringify({{'Function':'RestartUpdate','Json':''}})); }}",
                         (message) =>
                         {
                             LogToUploadLogFile = message;
                         });
                         await hybridWebView.EvaluateJS($"window.mobileAppLogger = (message) => {{ window.invokeCSharpAction(JSON.stringify({{'Function':'MobileAppLogger','Json':message}})); }}",
                         (message) =>
                         {
                             LogToUploadLogFile = message;
                         });
                         await hybridWebView.EvaluateJS($"window.finishUpdate = (message) => {{ window.invokeCSharpAction(JSON.stringify({{'Function':'FinishUpdate','Json':''}})); }}",
                         (message) =>
                         {
                             LogToUploadLogFile = message;
                         });
                         await hybridWebView.EvaluateJS($"window.cleanup = (message) => {{ window.invokeCSharpAction(JSON.stringify({{'Function':'Cleanup','Json':''}})); }}",
                         (message) =>
                         {
                             LogToUploadLogFile = message;
                         });
                         UserFeedbackAction = (feedback) =>
                         {
                             MainThread.BeginInvokeOnMainThread(async () =>
                             {
                                 await hybridWebView.EvaluateJS($"if (window.userFeedback != null) window.userFeedback(" + JsonConvert.SerializeObject(feedback) + "); else console.log('window.userFeedback is null');",
                                 (message) =>
                                 {
                                     LogToUploadLogFile = message;
                                 });
                             });
                         };
                         Console.WriteLine($"*********** waiting for javascriptSetupComplete");
                         _pageJustLoaded = false;
                         bool javascriptSetupCompleteExists = false;
                         while (!javascriptSetupCompleteExists && !_pageJustLoaded)
                         {
                             bool checkedForJavascriptSetupCompleteExists = false;
                             await hybridWebView.EvaluateJS("(function() { if (window.javascriptSetupComplete != null) return 'true'; else return 'false'; })();",
                                 (message) =>
                                 {
                                     LogToUploadLogFile = message;
                                 }, (result) =>
                                 {
                                     javascriptSetupCompleteExists = result == "true";
                                     checkedForJavascriptSetupCompleteExists = true;
                                     });
                             while (!checkedForJavascriptSetupCompleteExists && !_pageJustLoaded)
                             {
                                 await Task.Delay(100);
                             }
                         }
                         Console.WriteLine($"*********** checking _pageJustLoaded {_pageJustLoaded}");
                         if (!_pageJustLoaded)
                         {
                             Console.WriteLine($"*********** executing javascriptSetupComplete");
                             await hybridWebView.EvaluateJS($"if (window.javascriptSetupComplete != null) window.javascriptSetupComplete('{page}'); else console.log('window.javascriptSetupComplete is null');",
                             (message) =>
                             {
                                 LogToUploadLogFile = message;
                             });
                         }
                     }
                     else
                     {
                         if (url.Equals("file:///android_asset/"))
                         {
                             if (UserFeedbackAction != null)
                             {
                                 UserFeedbackAction("Android URL error: file:///android_asset/");
                             }
                         }
                         else
                         {
                             UserFeedbackAction = (feedback) =>
                             {
                                 if (_userFeedbackAction != null)
                                 {
                                     MainThread.BeginInvokeOnMainThread(() =>
                                     {
                                         _userFeedbackAction(feedback);
                                     });
                                 }
                             };
                         }
                     }
                 });
                LoadInitialPage(hybridWebView);
            }
        }
    }
}
