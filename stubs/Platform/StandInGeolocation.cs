// Stands in for MAUI's Geolocation (IGeolocation) on Android: answers StandIns.Location when set; else,
// while StandIns.GpsSpeed is set, fixes of a phone driving north at that speed, a few metres accurate.
using Microsoft.Maui.Devices.Sensors;

namespace Platform;

class StandInGeolocation : IGeolocation
{
  Location _last;

  public bool IsListeningForeground => false;
  public bool IsEnabled => true;
  public event EventHandler<GeolocationLocationChangedEventArgs> LocationChanged;
  public event EventHandler<GeolocationListeningFailedEventArgs> ListeningFailed;

  public Task<Location> GetLastKnownLocationAsync() => Task.FromResult(StandIns.Location ?? _last);

  public Task<Location> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken) => Task.FromResult(StandIns.Location ?? NextFix());

  public Task<bool> StartListeningForegroundAsync(GeolocationListeningRequest request) => Task.FromResult(false);

  public void StopListeningForeground()
  {
  }

  Location NextFix()
  {
    if (StandIns.GpsSpeed == null)
      return _last = null;
    double speed = StandIns.GpsSpeed();
    var now = DateTimeOffset.UtcNow;
    // One degree of latitude is about 111,195 m.
    double latitude = _last == null ? 45.0 : _last.Latitude + speed * (now - _last.Timestamp).TotalSeconds / 111195.0;
    return _last = new Location(latitude, -93.0) { Timestamp = now, Speed = speed, Accuracy = 3, Course = 0 };
  }
}
