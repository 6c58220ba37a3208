// Shared by the stand-in servers (this file is linked into each of their projects): an HttpListener
// on a free loopback port whose requests a background thread hands to answer, one at a time.
using System.Net;
using System.Net.Sockets;

static class Loopback
{
    /// <summary>Starts listening; the base address (http://127.0.0.1:port) is the listener's one prefix.</summary>
    public static HttpListener Listen(string name, Action<HttpListenerContext> answer)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                answer(context);
            }
        }) { IsBackground = true, Name = name }.Start();
        return listener;
    }

    public static string BaseUrl(HttpListener listener) => listener.Prefixes.First().TrimEnd('/');
}
