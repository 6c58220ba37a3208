namespace SelnoVia;

/// <summary>
/// Counterpart of DeviceDetails.android.cs for targets without Android's secure settings.
/// </summary>
public class DeviceDetails
{
  public static string GetDeviceId()
  {
    // No platform device id here: an empty string, as the Android version gives when it has none.
    return string.Empty;
  }
}
