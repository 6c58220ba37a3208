namespace Parallax.Geolocation
{
    /// <summary>
    /// Counterpart of LocationPermission.android.cs for targets without Android's runtime
    /// permissions: the location is granted.
    /// </summary>
    public static class LocationPermission
    {
        public static Task<PermissionStatus> CheckStatusAsync()
        {
            return Task.FromResult(PermissionStatus.Granted);
        }

        public static Task<PermissionStatus> RequestAsync()
        {
            return Task.FromResult(PermissionStatus.Granted);
        }
    }
}
