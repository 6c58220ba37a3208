/*
 * Drives Analytics against a local HttpListener that records every posted body together with its
 * SecretKey header, and answers with a status the test chooses. While offline, tracked events are
 * appended to an events file. Once online, TrackEvent posts the buffered events and the new ones,
 * and removes them from the file after a 200. When the endpoint keeps failing, the event stays in
 * the file. StandIns.Network switches connectivity between a test's steps.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Maui.Networking;
using Platform;
using SelnoVia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Platform.Tests;

public class AnalyticsTests : IDisposable
{
  readonly string _root = Directory.CreateTempSubdirectory("platform-tests-").FullName;
  readonly string _eventsFile;
  readonly HttpListener _listener = new();
  readonly List<string> _posted = new();
  readonly Analytics _analytics = new();
  HttpStatusCode _answer = HttpStatusCode.OK;

  public AnalyticsTests()
  {
    StandIns.Install(_root, _root);
    _eventsFile = Path.Combine(_root, "AnalyticsEvents.txt");

    // An analytics endpoint on this machine: records each posted body and answers _answer.
    var probe = new TcpListener(IPAddress.Loopback, 0);
    probe.Start();
    // Binding port 0 makes the system pick a free port, which is read and then released so the
    // HttpListener can take it.
    int port = ((IPEndPoint)probe.LocalEndpoint).Port;
    probe.Stop();
    _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    _listener.Start();
    _ = Task.Run(async () =>
    {
      while (_listener.IsListening)
      {
        HttpListenerContext context;
        // GetContextAsync throws once Dispose closes the listener, which ends the loop.
        try { context = await _listener.GetContextAsync(); }
        catch (Exception) { return; }
        using (var reader = new StreamReader(context.Request.InputStream))
        {
          string body = reader.ReadToEnd();
          lock (_posted)
            _posted.Add(context.Request.Headers["SecretKey"] + " " + body);
        }
        context.Response.StatusCode = (int)_answer;
        // Lets the code's own retry settings (they honour Retry-After) retry at once.
        context.Response.Headers["Retry-After"] = "0";
        context.Response.Close();
      }
    });

    _analytics.Initialize("Release", _eventsFile, $"http://127.0.0.1:{port}/api/AnalyticsUpload?code=KEY", "device-1", "Android", "BrandOne", "APP-ID");
  }

  public void Dispose()
  {
    _listener.Close();
    Directory.Delete(_root, true);
  }

  void Track(params string[] eventNames)
  {
    // Callers fire events without awaiting them, so several may be under way at once.
    Task task = Task.WhenAll(eventNames.Select(name => _analytics.TrackEvent(name, new Dictionary<string, string> { { "k", "v" } })));
    // Pumps the UI queue until all the events are done, failing after 30 s.
    Assert.True(StandIns.Ui.RunUntil(() => task.IsCompleted, TimeSpan.FromSeconds(30)));
    task.GetAwaiter().GetResult();
  }

  /// <summary>
  /// Each line of the events file, and each posted body, is one JSON object with an EventName
  /// property.
  /// </summary>
  static string EventName(string json) => JsonDocument.Parse(json).RootElement.GetProperty("EventName").GetString();

  [Fact]
  public void EventsTrackedAtOnceAreAllBuffered()
  {
    // With no network, both events go to the file and none is posted, and they keep the order they
    // were tracked in.
    StandIns.Network = NetworkAccess.None;

    Track("Read DTCs", "Clear DTCs");

    Assert.Equal(new[] { "Read DTCs", "Clear DTCs" }, File.ReadAllLines(_eventsFile).Select(EventName));
  }

  [Fact]
  public void OnlinePostsBufferedAndNewEventsAndDropsThemOn200()
  {
    StandIns.Network = NetworkAccess.None;
    Track("Read DTCs");
    StandIns.Network = NetworkAccess.Internet;

    Track("Clear DTCs");

    // Both the buffered event and the new one were posted, in this order.
    Assert.Equal(new[] { "APP-ID Read DTCs", "APP-ID Clear DTCs" }, _posted.Select(p => p.Split(' ', 2)[0] + " " + EventName(p.Split(' ', 2)[1])));
    // After the 200 the file still exists, but it is empty.
    Assert.Empty(File.ReadAllLines(_eventsFile));
  }

  [Fact]
  public void OnlineKeepsTheEventWhenTheEndpointAnswersAnError()
  {
    _answer = HttpStatusCode.ServiceUnavailable;

    Track("Read DTCs");

    // The first post and its three retries all failed.
    Assert.Equal(4, _posted.Count);
    // After the failed posts, the event is still in the file.
    Assert.Equal(new[] { "Read DTCs" }, File.ReadAllLines(_eventsFile).Select(EventName));
  }
}
