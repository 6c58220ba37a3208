// Stand-in for the analytics endpoint (a web function of the maker's, which can't be had): an HTTP
// server on a free loopback port taking what SelnoVia's Analytics posts, one event's JSON per POST
// with the header SecretKey. It keeps the events it took, prints each one's name and answers Status:
// 200 drops the event from the app's buffer, any other status keeps it there.
using System.Net;
using System.Text.Json;

namespace AnalyticsServer;

public sealed class AnalyticsEndpoint : IDisposable
{
    readonly HttpListener _listener;
    readonly Action<string> _print;

    AnalyticsEndpoint(Action<string> print)
    {
        _print = print;
        _listener = Loopback.Listen("AnalyticsServer", Serve);
        Url = Loopback.BaseUrl(_listener) + "/api/AnalyticsUpload";
    }

    /// <summary>Where the events are posted (the app's "AnalyticsUrl" setting).</summary>
    public string Url { get; }

    /// <summary>What each post is answered (200 unless told otherwise).</summary>
    public HttpStatusCode Status { get; set; } = HttpStatusCode.OK;

    /// <summary>The events taken (answered 200), as posted.</summary>
    public List<string> Events { get; } = new();

    /// <summary>Starts the server; <paramref name="print"/> gets a line per event posted.</summary>
    public static AnalyticsEndpoint Start(Action<string> print) => new(print);

    void Serve(HttpListenerContext context)
    {
        string json = new StreamReader(context.Request.InputStream).ReadToEnd();
        string name = JsonDocument.Parse(json).RootElement.GetProperty("EventName").GetString();
        var status = Status;
        if (status == HttpStatusCode.OK)
        {
            lock (Events)
                Events.Add(json);
            _print($"(analytics: {name})");
        }
        else
        {
            _print($"(analytics: {name} answered {(int)status})");
            // The client's retries honour Retry-After: they come at once.
            context.Response.Headers["Retry-After"] = "0";
        }
        context.Response.StatusCode = (int)status;
        context.Response.Close();
    }

    public void Dispose() => _listener.Close();
}
