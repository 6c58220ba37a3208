// Stands in for MAUI's Geolocation (IGeolocation) on Android: answers StandIns.Location; no listening.
using Microsoft.Maui.Devices.Sensors;

namespace Platform;

class StandInGeolocation : IGeolocation
{
  public bool IsListeningForeground => false;
  public bool IsEnabled => true;
  public event EventHandler<GeolocationLocationChangedEventArgs> LocationChanged;
  public event EventHandler<GeolocationListeningFailedEventArgs> ListeningFailed;

  public Task<Location> GetLastKnownLocationAsync() => Task.FromResult(StandIns.Location);

  public Task<Location> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken) => Task.FromResult(StandIns.Location);

  public Task<bool> StartListeningForegroundAsync(GeolocationListeningRequest request) => Task.FromResult(false);

  public void StopListeningForeground()
  {
  }
}
