// Stands in for the Android host's platform layer: installs the MAUI Essentials stand-ins of this folder
// into MAUI's own seams (DispatcherProvider.SetCurrent, and by reflection the internal setters
// MainThread.SetCustomImplementation, Preferences.SetDefault, SecureStorage.SetDefault, FileSystem.SetCurrent, Connectivity.SetCurrent,
// AppInfo.SetCurrent, VersionTracking.SetDefault, Browser.SetDefault, Email.SetDefault, Geolocation.SetDefault,
// DeviceInfo.SetCurrent, DeviceDisplay.SetCurrent).
using System.Reflection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace Platform;

public static class StandIns
{
  static NetworkAccess _network = NetworkAccess.Internet;
  static StandInConnectivity _connectivity;

  /// <summary>
  /// Installs every stand-in and makes the calling thread the one UI thread. App data and cache folders
  /// live under rootFolder; Preferences persist to a file in app data; package files are read from
  /// packageFolder. Calling again starts over on the given folders (preferences reload from the file).
  /// </summary>
  public static void Install(string rootFolder, string packageFolder)
  {
    Ui = new UiDispatcher(Thread.CurrentThread);
    SynchronizationContext.SetSynchronizationContext(new UiSynchronizationContext(Ui));
    DispatcherProvider.SetCurrent(new UiDispatcherProvider());
    CallInternal(typeof(MainThread), "SetCustomImplementation", new Func<bool>(() => !Ui.IsDispatchRequired), new Action<Action>(a => Ui.Dispatch(a)));

    _network = NetworkAccess.Internet;
    OpenedUris = new List<string>();
    SentEmails = new List<EmailMessage>();
    Location = null;
    GpsSpeed = null;

    var fileSystem = new StandInFileSystem(rootFolder, packageFolder);
    var preferences = new FilePreferences(Path.Combine(fileSystem.AppDataDirectory, "Preferences.json"));
    var appInfo = new StandInAppInfo();
    _connectivity = new StandInConnectivity();
    CallInternal(typeof(FileSystem), "SetCurrent", fileSystem);
    CallInternal(typeof(Preferences), "SetDefault", preferences);
    CallInternal(typeof(SecureStorage), "SetDefault", new StandInSecureStorage(Path.Combine(fileSystem.AppDataDirectory, "SecureStorage.json")));
    CallInternal(typeof(Connectivity), "SetCurrent", _connectivity);
    CallInternal(typeof(AppInfo), "SetCurrent", appInfo);
    // MAUI's own version tracking, kept in the stand-in preferences.
    Type versionTracking = typeof(VersionTracking).Assembly.GetType("Microsoft.Maui.ApplicationModel.VersionTrackingImplementation", true);
    CallInternal(typeof(VersionTracking), "SetDefault", Activator.CreateInstance(versionTracking, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { preferences, appInfo }, null));
    CallInternal(typeof(Browser), "SetDefault", new StandInBrowser());
    CallInternal(typeof(Email), "SetDefault", new StandInEmail());
    CallInternal(typeof(Geolocation), "SetDefault", new StandInGeolocation());
    CallInternal(typeof(DeviceInfo), "SetCurrent", new StandInDeviceInfo());
    CallInternal(typeof(DeviceDisplay), "SetCurrent", new StandInDeviceDisplay());
  }

  public static UiDispatcher Ui { get; private set; }

  /// <summary>What Connectivity reports (Internet after Install).</summary>
  public static NetworkAccess Network
  {
    get => _network;
    set
    {
      if (_network == value)
        return;
      _network = value;
      _connectivity?.OnChanged();
    }
  }

  /// <summary>Every URI Browser.OpenAsync was asked to open, as given.</summary>
  public static List<string> OpenedUris { get; private set; } = new();

  /// <summary>Every message Email.ComposeAsync was asked to compose.</summary>
  public static List<EmailMessage> SentEmails { get; private set; } = new();

  /// <summary>What Geolocation returns when set; else a fix moving at GpsSpeed, or none.</summary>
  public static Location Location { get; set; }

  /// <summary>The phone's speed over ground in metres per second (null: no GPS fix).</summary>
  public static Func<double> GpsSpeed { get; set; }

  static void CallInternal(Type type, string name, params object[] arguments)
  {
    MethodInfo method = type.GetMethod(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
      ?? throw new MissingMethodException(type.FullName, name);
    method.Invoke(null, arguments);
  }
}
