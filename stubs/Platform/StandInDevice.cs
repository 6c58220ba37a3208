// Stands in for MAUI's DeviceInfo (IDeviceInfo) and DeviceDisplay (IDeviceDisplay) on Android: a physical
// Android 14 phone with a 1080 x 2340 portrait screen.
using Microsoft.Maui.Devices;

namespace Platform;

class StandInDeviceInfo : IDeviceInfo
{
  public string Model => "Phone";
  public string Manufacturer => "Example";
  public string Name => "Phone";
  public string VersionString => "14";
  public Version Version => new Version(14, 0);
  public DevicePlatform Platform => DevicePlatform.Android;
  public DeviceIdiom Idiom => DeviceIdiom.Phone;
  public DeviceType DeviceType => DeviceType.Physical;
}

class StandInDeviceDisplay : IDeviceDisplay
{
  public bool KeepScreenOn { get; set; }
  public DisplayInfo MainDisplayInfo => new DisplayInfo(1080, 2340, 2.625, DisplayOrientation.Portrait, DisplayRotation.Rotation0, 60);
  public event EventHandler<DisplayInfoChangedEventArgs> MainDisplayInfoChanged;
}
