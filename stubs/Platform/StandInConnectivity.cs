// Stands in for MAUI's Connectivity (IConnectivity) on Android: reports StandIns.Network.
using Microsoft.Maui.Networking;

namespace Platform;

/// <summary>
/// Reports a WiFi profile only while StandIns.Network is Internet; OnChanged raises
/// ConnectivityChanged.
/// </summary>
class StandInConnectivity : IConnectivity
{
  public IEnumerable<ConnectionProfile> ConnectionProfiles => NetworkAccess == NetworkAccess.Internet ? new[] { ConnectionProfile.WiFi } : Array.Empty<ConnectionProfile>();
  public NetworkAccess NetworkAccess => StandIns.Network;
  public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

  internal void OnChanged() => ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs(NetworkAccess, ConnectionProfiles));
}
