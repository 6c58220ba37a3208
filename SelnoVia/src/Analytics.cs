/*
 * Sends analytics events as JSON to a configured endpoint and buffers unsent ones in a file, one
 * event per line. Initialize stores the device details and builds a single HttpClient with a retry
 * pipeline and a secret-key header. TrackEvent returns at once until Initialize has set a file
 * path. Each TrackEvent call reads the buffered events and adds the new one. When the device
 * reports internet access it posts each event, then rewrites the file with only those not
 * accepted.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Http.Resilience;
using Polly;

namespace SelnoVia;

public class Analytics : IAnalytics
{
  #region fields
  bool _initialized;
  HttpClient? _httpClient;
  bool _trackEventBusy;

  string _releaseType = string.Empty;
  #endregion

  #region properties + private properties
  string _temporaryFilePath { get; set; } = string.Empty;
  string _url { get; set; } = string.Empty;
  string _deviceId { get; set; } = string.Empty;
  string _serialNumber { get; set; } = string.Empty;
  string _platform { get; set; } = string.Empty;
  string _brand { get; set; } = string.Empty;
  string _secretKey { get; set; } = string.Empty;
  #endregion

  #region constructor
  public Analytics()
  {
  }
  #endregion

  #region IAnalytics implementation
  public string SerialNumber
  {
    get => _serialNumber;
    set => _serialNumber = value;
  }

  public void Initialize(string releaseType, string temporaryFilePath, string url, string deviceId, string platform, string brand, string secretKey)
  {
    // Later calls are ignored, so the first call's values and client stay for the object's
    // lifetime.
    if (_initialized == true)
      return;

    _releaseType = releaseType;
    _temporaryFilePath = temporaryFilePath;
    _url = url;
    _deviceId = deviceId;
    _platform = platform;
    _brand = brand;
    _secretKey = secretKey;

    // Exponential backoff with up to three retries after the first attempt, for the failures this
    // options type treats as transient.
    ResiliencePipeline<HttpResponseMessage> resiliencePipeline = new ResiliencePipelineBuilder<HttpResponseMessage>()
      .AddRetry(new HttpRetryStrategyOptions
      {
        BackoffType = DelayBackoffType.Exponential,
        MaxRetryAttempts = 3
      })
      .Build();

    // Recycling pooled connections every 15 minutes lets the long-lived client pick up DNS
    // changes.
    SocketsHttpHandler socketsHttpHandler = new SocketsHttpHandler()
    {
      PooledConnectionLifetime = TimeSpan.FromMinutes(15)
    };

    // The retry handler wraps the socket handler, so every retry is sent again through the
    // connection pool.
    ResilienceHandler resilienceHandler = new ResilienceHandler(resiliencePipeline)
    {
      InnerHandler = socketsHttpHandler
    };

    _httpClient = new HttpClient(resilienceHandler);

    // Set once here, so every post from this client carries the key.
    _httpClient.DefaultRequestHeaders.Add("SecretKey", _secretKey);

    _initialized = true;
  }

  public async Task TrackEvent(string eventName, IDictionary<string, string>? properties = null)
  {
    // ensure there is a file path to end the event data at
    if (string.IsNullOrEmpty(_temporaryFilePath))
      return;

    // ensure there is not another event currently processing
    while(_trackEventBusy == true)
      await Task.Delay(10);

    // Waiting callers loop on this flag, so calls run one at a time. Without it, two calls could
    // read and rewrite the file over each other.
    _trackEventBusy = true;

    // EventTime takes the current UTC time when this object is built, not when it is sent.
    EventItem eventItem = new EventItem
    {
      DeviceId = _deviceId,
      SerialNumber = _serialNumber,
      Platform = _platform,
      ReleaseType = _releaseType,
      Brand = _brand,
      EventName = eventName
    };

    // The properties are nested as a JSON string, so EventProperties stays a string. With null
    // properties it stays empty.
    if(properties != null)
      eventItem.EventProperties = JsonSerializer.Serialize<IDictionary<string, string>>(properties);

    string eventJsonString = JsonSerializer.Serialize(eventItem);
    
    // get any previous data from temp file
    List<string> allEvents = new List<string>();
    // A missing or unreadable file throws, and the exception is ignored, leaving an empty list so
    // only the new event is handled.
    try
    {
      string[] eventJsonStrings = await File.ReadAllLinesAsync(_temporaryFilePath);
      if(eventJsonStrings != null && eventJsonStrings.Count() > 0)
        allEvents = eventJsonStrings.ToList();

      Console.WriteLine($"********* read {allEvents.Count} from temp file");
    }
    catch { }

    // if the internet looks to be accessible, send all data, remove what it can, save what it couldn't
    if(_httpClient != null && Microsoft.Maui.Networking.Connectivity.Current.NetworkAccess == Microsoft.Maui.Networking.NetworkAccess.Internet)
    {
      // The new event goes last, so buffered events are sent first in their stored order.
      allEvents.Add(eventJsonString);

      Console.WriteLine("********* adding: " + eventJsonString);

      List<string> remainingEvents = new List<string>();
      // Each event is posted on its own, and only a 200 counts as sent. For example, with three
      // buffered events plus the new one, if the second gets a 500 after retries, only that event
      // is kept.
      foreach(string json in allEvents)
      {
        try
        {
          // send it
          var content = new StringContent(json, Encoding.UTF8, "application/json");
          using (var response = await _httpClient.PostAsync(_url, content))
          {
            // add any failures back to the list
            if(response.StatusCode != System.Net.HttpStatusCode.OK)
            {
              remainingEvents.Add(json);
              Console.WriteLine("********* failure to send. remaining added: " + json);
            }
          }
        }
        catch
        {
          remainingEvents.Add(json);
          Console.WriteLine("********* send exception. remaining added: " + json);
        }
      }

      // From here on the list holds only the failures, so the file is rewritten without the sent
      // events.
      allEvents = remainingEvents;

      Console.WriteLine($"********* remaining events: {allEvents.Count}");
    }
    // if no internet, add the new data to the list
    else
    {
      // With no internet nothing is posted and the new event joins the buffer.
      allEvents.Add(eventJsonString);

      Console.WriteLine("********* no internet. adding: " + eventJsonString);
    }

    // save the current list for next time
    try
    {
      // This overwrites the whole file, so an empty list leaves it empty.
      await File.WriteAllLinesAsync(_temporaryFilePath, allEvents);

      Console.WriteLine($"********* wrote {allEvents.Count} events to temp file");
    }
    catch { }

    _trackEventBusy = false;
  }
  #endregion
}
