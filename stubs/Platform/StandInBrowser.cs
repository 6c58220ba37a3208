// Stands in for MAUI's Browser (IBrowser) on Android: records each URI in StandIns.OpenedUris.
using Microsoft.Maui.ApplicationModel;

namespace Platform;

class StandInBrowser : IBrowser
{
  public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options)
  {
    StandIns.OpenedUris.Add(uri.OriginalString);
    return Task.FromResult(true);
  }
}
