/*
 * One analytics event, serialized to JSON and posted or buffered. EventTime is stamped in UTC at
 * creation, with trailing zeros of the fraction dropped.
 */
namespace SelnoVia;

public class EventItem
{
  public string EventTime { get; set; } = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.FFFZ");
  public string DeviceId { get; set; } = string.Empty;
  public string SerialNumber { get; set; } = string.Empty;
  public string Platform { get; set; } = string.Empty;
  public string ReleaseType { get; set; } = string.Empty;
  public string Brand { get; set; } = string.Empty;
  public string EventName { get; set; } = string.Empty;
  public string EventProperties { get; set; } = string.Empty;
}
