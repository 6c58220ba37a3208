// Stands in for MAUI's Browser (IBrowser) on Android: records each URI in StandIns.OpenedUris
// and prints it as "(browser: <uri>)", as the phone would show the page.
using Microsoft.Maui.ApplicationModel;

namespace Platform;

class StandInBrowser : IBrowser
{
  public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options)
  {
    StandIns.OpenedUris.Add(uri.OriginalString);
    Console.WriteLine($"(browser: {uri.OriginalString})");
    return Task.FromResult(true);
  }
}
