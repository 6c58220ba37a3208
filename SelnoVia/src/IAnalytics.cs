/*
 * Event tracking contract: call Initialize before TrackEvent, and set SerialNumber so later events
 * include it.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SelnoVia;

public interface IAnalytics
{
  void Initialize(string releaseType, string temporaryFilePath, string url, string deviceId, string platform, string brand, string secretKey);
  public string SerialNumber { get; set; }
  Task TrackEvent(string eventName, IDictionary<string, string>? properties = null);
}
