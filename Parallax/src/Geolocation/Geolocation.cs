using MauiGeolocation = Microsoft.Maui.Devices.Sensors.Geolocation;
using MauiGeolocationAccuracy = Microsoft.Maui.Devices.Sensors.GeolocationAccuracy;
using MauiGeolocationRequest = Microsoft.Maui.Devices.Sensors.GeolocationRequest;

namespace Parallax.Geolocation
{
    /// <summary>
    /// The accuracies a GeolocationRequest asks for; each maps to MAUI's accuracy of the same name.
    /// </summary>
    public enum GeolocationAccuracy
    {
        Default,
        Best
    }

    /// <summary>
    /// Gets a position fix from the phone's location service (MAUI Geolocation).
    /// </summary>
    public static class Geolocation
    {
        public static Task<Location> GetLocationAsync(GeolocationRequest request)
        {
            var accuracy = Enum.Parse<MauiGeolocationAccuracy>(request.DesiredAccuracy.ToString());
            return MauiGeolocation.Default.GetLocationAsync(new MauiGeolocationRequest(accuracy, request.Timeout));
        }
    }
}
