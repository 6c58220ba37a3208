// Stand-in for the module-update web server (the maker's web app, which can't be had): an HTTP
// server on a free loopback port serving the update page at /login and /update, the signed-in
// account, the list of firmware files and the files themselves (Firmware.cs), and taking the
// module's error log the page uploads. Its page (UpdatePage.html) is written from the app's side
// of the bridge (IxravoUpdateViewModel). It holds the account and the uploads.
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UpdateServer;

public sealed class Server : IDisposable
{
    readonly HttpListener _listener;

    Server()
    {
        _listener = Loopback.Listen("UpdateServer", Serve);
        BaseUrl = Loopback.BaseUrl(_listener);
    }

    public string BaseUrl { get; }

    /// <summary>The page where the update starts (the app's "UpdateServerUrl" setting).</summary>
    public string LoginUrl => BaseUrl + "/login";

    /// <summary>The account the page signs in.</summary>
    public Dictionary<string, string> Account { get; } = new()
    {
        ["email"] = "dana.driver@example.com",
        ["firstName"] = "Dana",
        ["lastName"] = "Driver",
        ["guid"] = "5f0c2a9e-7d1b-4c8e-9a3f-2b6d8e1c4a70",
        ["userID"] = "1042",
    };

    /// <summary>The error logs uploaded, as text.</summary>
    public List<string> Uploads { get; } = new();

    public static Server Start() => new();

    void Serve(HttpListenerContext context)
    {
        try
        {
            Answer(context.Request, context.Response);
        }
        catch (Exception e)
        {
            context.Response.StatusCode = 500;
            Write(context.Response, "text/plain", Encoding.UTF8.GetBytes(e.Message));
        }
    }

    void Answer(HttpListenerRequest request, HttpListenerResponse response)
    {
        string path = request.Url.AbsolutePath;
        string body = new StreamReader(request.InputStream).ReadToEnd();
        if (request.HttpMethod == "GET" && (path == "/login" || path == "/update"))
        {
            using var page = Assembly.GetExecutingAssembly().GetManifestResourceStream("UpdatePage.html");
            using var copy = new MemoryStream();
            page.CopyTo(copy);
            Write(response, "text/html; charset=utf-8", copy.ToArray());
        }
        else if (request.HttpMethod == "POST" && path == "/login")
        {
            Write(response, "application/json", JsonSerializer.SerializeToUtf8Bytes(Account));
        }
        else if (request.HttpMethod == "GET" && path == "/files")
        {
            var files = Firmware.Files.Select(f => new { path = f.Path, kind = f.Kind.ToString(), version = f.Version });
            Write(response, "application/json", JsonSerializer.SerializeToUtf8Bytes(files));
        }
        else if (request.HttpMethod == "GET" && path.StartsWith("/firmware/") && Firmware.Files.Any(f => f.Path == path["/firmware".Length..]))
        {
            Write(response, "application/octet-stream", Firmware.Content(Firmware.Files.First(f => f.Path == path["/firmware".Length..])));
        }
        else if (request.HttpMethod == "POST" && path == "/upload")
        {
            string fileData = JsonDocument.Parse(body).RootElement.GetProperty("FileData").GetString();
            string log = Encoding.UTF8.GetString(Convert.FromBase64String(fileData));
            lock (Uploads)
                Uploads.Add(log);
            Write(response, "text/plain", Encoding.UTF8.GetBytes($"error log received ({log.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length} lines)"));
        }
        else
        {
            response.StatusCode = 404;
            Write(response, "text/plain", Encoding.UTF8.GetBytes("not found"));
        }
    }

    static void Write(HttpListenerResponse response, string type, byte[] data)
    {
        response.ContentType = type;
        response.ContentLength64 = data.Length;
        response.OutputStream.Write(data);
        response.OutputStream.Close();
    }

    public void Dispose()
    {
        _listener.Close();
    }
}
