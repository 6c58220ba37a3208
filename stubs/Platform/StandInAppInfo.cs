// Stands in for MAUI's AppInfo (IAppInfo) on Android: the installed app's name, package and version.
using Microsoft.Maui.ApplicationModel;

namespace Platform;

class StandInAppInfo : IAppInfo
{
  public string PackageName => "com.example.parallax";
  public string Name => "Parallax";
  public string VersionString => "1.0.0";
  public Version Version => new Version(VersionString);
  public string BuildString => "1";
  public AppTheme RequestedTheme => AppTheme.Light;
  public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
  public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;

  public void ShowSettingsUI()
  {
  }
}
