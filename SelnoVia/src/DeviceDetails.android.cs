/*
 * Returns this Android device's secure ID, or empty when it is unavailable.
 */
using Android.App;
using Android.Provider;

namespace SelnoVia;
public class DeviceDetails
{
  public static string GetDeviceId()
  {
    return Settings.Secure.GetString(Application.Context.ContentResolver, Settings.Secure.AndroidId) ?? string.Empty;

  }
}
