namespace Parallax.Geolocation
{
    /// <summary>
    /// The location permission while the app is in use, asked of Android through MAUI's Permissions.
    /// </summary>
    public static class LocationPermission
    {
        public static Task<PermissionStatus> CheckStatusAsync()
        {
            return Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
        }

        public static Task<PermissionStatus> RequestAsync()
        {
            return Permissions.RequestAsync<Permissions.LocationWhenInUse>();
        }
    }
}
