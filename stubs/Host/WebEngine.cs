// Stand-in for the phone's web engine behind MAUI's WebView (Android's System WebView): for each
// HybridWebView it loads the page over HTTP whenever the Source changes, runs the page's scripts
// with a served JavaScript engine (Jint) and the few browser objects the pages use (window,
// location with navigation and reload, document.body.innerText, console, btoa, a synchronous
// XMLHttpRequest), runs the body's onload, routes window.invokeCSharpAction to the view as
// HybridWebView.cs's bridge does, reports each page loaded (RaisePageLoaded) and evaluates what the
// app injects (EvaluateJS, through HeadlessEvaluator). Messages and page-loaded reports reach the
// app on the UI thread, as the platform's navigation events do. With no DOM or canvas a chart
// page's Dygraph can't draw; the page's text then tells what it holds to draw (its data's points).
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Jint;
using HybridWebView = HybridWebViewMobile.HybridWebView;

namespace Host;

public sealed class WebEngine
{
    static readonly HttpClient Http = new();
    static readonly ConditionalWeakTable<WebView, WebEngine> Engines = new();

    // The browser objects the page's scripts see.
    const string Browser = """
        var window = globalThis;
        var location = {
            get href() { return __address(); },
            set href(url) { __navigate(url); },
            assign: function (url) { __navigate(url); },
            replace: function (url) { __navigate(url); },
            reload: function () { __navigate(__address()); }
        };
        var document = { body: { innerText: __initialText }, title: '' };
        var console = { log: __console, error: __console, warn: __console, info: __console };
        function XMLHttpRequest() { this.readyState = 0; this.status = 0; this.responseText = ''; }
        XMLHttpRequest.prototype.open = function (method, url) { this._method = method; this._url = url; this.readyState = 1; };
        XMLHttpRequest.prototype.setRequestHeader = function () { };
        XMLHttpRequest.prototype.send = function (body) {
            var reply = __request(this._method, this._url, body == null ? null : String(body));
            var split = reply.indexOf('\n');
            this.status = Number(reply.substring(0, split));
            this.responseText = reply.substring(split + 1);
            this.readyState = 4;
            if (this.onload) this.onload();
        };
        window.invokeCSharpAction = function (data) { __invoke(String(data)); };
        """;

    readonly HybridWebView _view;
    readonly object _lock = new();
    Engine _engine;
    int _generation;
    string _address;
    string _text = "";
    // The page's script errors printed so far: each once (a chart page repeats its Dygraph's on every reading).
    readonly HashSet<string> _errors = new();

    WebEngine(HybridWebView view)
    {
        _view = view;
        view.HeadlessEvaluator = Evaluate;
        view.PropertyChanged += (sender, e) =>
        {
            if (e.PropertyName == WebView.SourceProperty.PropertyName)
                Load(view.Source);
        };
        Load(view.Source);
    }

    /// <summary>Gives every HybridWebView under <paramref name="root"/> a web engine.</summary>
    public static void Attach(Element root)
    {
        foreach (var view in ((IVisualTreeElement)root).GetVisualTreeDescendants().OfType<HybridWebView>())
            Engines.GetValue(view, v => new WebEngine((HybridWebView)v));
    }

    /// <summary>The address of the page the view shows, and its text, one line each.</summary>
    public static (string Address, string[] Text) Page(WebView view)
    {
        if (!Engines.TryGetValue(view, out var engine) || engine._address == null)
            return (null, Array.Empty<string>());
        return (view.Source is HtmlWebViewSource ? "html" : engine._address, engine._text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray());
    }

    void Load(WebViewSource source)
    {
        int generation = Interlocked.Increment(ref _generation);
        string address = (source as UrlWebViewSource)?.Url;
        string html = (source as HtmlWebViewSource)?.Html;
        if (address == null && html == null)
            return;
        Task.Run(async () =>
        {
            if (address != null && address != "about:blank")
            {
                try
                {
                    html = await Http.GetStringAsync(address);
                }
                catch (Exception e)
                {
                    html = $"<p>The page can't be loaded: {e.Message}</p>";
                }
            }
            lock (_lock)
            {
                if (generation != _generation)
                    return;
                _address = address ?? "about:blank";
                _engine = new Engine();
                _errors.Clear();
                _engine.SetValue("__initialText", Text(html ?? ""));
                _engine.SetValue("__address", new Func<string>(() => _address));
                _engine.SetValue("__navigate", new Action<string>(url => Load(new UrlWebViewSource { Url = new Uri(new Uri(_address), url).ToString() })));
                _engine.SetValue("__console", new Action<object>(message => Console.Error.WriteLine($"(page console) {message}")));
                _engine.SetValue("__request", new Func<string, string, string, string>(Request));
                _engine.SetValue("__invoke", new Action<string>(data => MainThread.BeginInvokeOnMainThread(() => _view.InvokeAction(data))));
                _engine.SetValue("btoa", new Func<string, string>(text => Convert.ToBase64String(Encoding.Latin1.GetBytes(text))));
                _engine.Execute(Browser);
                foreach (Match script in Regex.Matches(html ?? "", "<script[^>]*>(.*?)</script>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
                    Run(() => _engine.Execute(script.Groups[1].Value));
                if (Regex.Match(html ?? "", "<body[^>]*\\sonload\\s*=\\s*(['\"])(.*?)\\1", RegexOptions.Singleline | RegexOptions.IgnoreCase) is { Success: true } onload)
                    Run(() => _engine.Execute(onload.Groups[2].Value));
                Changed();
            }
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (generation == _generation)
                    _view.RaisePageLoaded(_address);
            });
        });
    }

    /// <summary>Runs js in the page; its value as text (null when it has none or fails).</summary>
    string Evaluate(string js)
    {
        lock (_lock)
        {
            if (_engine == null)
                return null;
            string value = null;
            Run(() =>
            {
                var result = _engine.Evaluate(js);
                value = result.IsNull() || result.IsUndefined() ? null : result.ToString();
            });
            Changed();
            return value;
        }
    }

    void Run(Action script)
    {
        try
        {
            script();
        }
        catch (Exception e)
        {
            if (_errors.Add(e.Message))
                Console.Error.WriteLine($"(page script error) {e.Message}");
        }
    }

    // Reads the page's text after a script ran; a chart page adds a line: "(chart: <n> points, newest [x, y])".
    void Changed()
    {
        _text = _engine.Evaluate("String(document.body.innerText) + (typeof Dygraph == 'function' && Array.isArray(window.data) ? '\\n(chart: ' + data.length + ' points' + " +
            "(data.length ? ', newest [' + data[data.length - 1].join(', ') + ']' : '') + ')' : '')").ToString();
    }

    // A request to the page's server; "status\ntext" (a binary body as one character a byte).
    string Request(string method, string url, string body)
    {
        var message = new HttpRequestMessage(new HttpMethod(method), new Uri(new Uri(_address), url));
        if (body != null)
            message.Content = new StringContent(body, Encoding.UTF8, "application/json");
        try
        {
            using var response = Http.Send(message);
            byte[] data = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            bool binary = response.Content.Headers.ContentType?.MediaType == "application/octet-stream";
            return $"{(int)response.StatusCode}\n" + (binary ? Encoding.Latin1.GetString(data) : Encoding.UTF8.GetString(data));
        }
        catch (Exception e)
        {
            return $"0\n{e.Message}";
        }
    }

    // The text a page shows before its scripts run.
    static string Text(string html)
    {
        html = Regex.Replace(html, "<(script|style|head)[^>]*>.*?</\\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        html = Regex.Replace(html, "<!--.*?-->", "", RegexOptions.Singleline);
        html = Regex.Replace(html, "<(br|/p|/div|/h\\d|/li)[^>]*>", "\n", RegexOptions.IgnoreCase);
        return System.Net.WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", ""));
    }
}
