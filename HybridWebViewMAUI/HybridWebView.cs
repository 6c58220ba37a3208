namespace HybridWebViewMobile;

// The maker's web view control (assembly HybridWebViewMAUI): MAUI's WebView plus a two-way bridge.
// The page sends strings with window.invokeCSharpAction(str); the app runs scripts with EvaluateJS
// and hears when a page has loaded. On a platform the WebView's own navigation events carry the
// bridge; a host without a platform renderer drives the same entry points itself (InvokeAction,
// RaisePageLoaded, HeadlessEvaluator).
public class HybridWebView : WebView
{
    // The page's messages reach the app by navigating to this scheme, which is cancelled.
    const string InvokeScheme = "invokecsharpaction:";
    const string BridgeScript = "window.invokeCSharpAction = function (data) { window.location.href = '" + InvokeScheme + "' + encodeURIComponent(data); };";

    Action<string> _action;
    Action _pageLoaded;
    Action<string> _urlLoaded;

    public HybridWebView()
    {
        Navigating += (sender, e) =>
        {
            if (e.Url != null && e.Url.StartsWith(InvokeScheme, StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
                InvokeAction(Uri.UnescapeDataString(e.Url.Substring(InvokeScheme.Length)));
            }
        };
        Navigated += async (sender, e) =>
        {
            if (e.Result != WebNavigationResult.Success)
                return;
            await EvaluateJavaScriptAsync(BridgeScript);
            RaisePageLoaded(e.Url);
        };
    }

    // Stands where the page would run a script when there is no platform handler: returns the
    // script's result (null = the page gives none).
    public Func<string, string> HeadlessEvaluator { get; set; }

    public void RegisterAction(Action<string> callback)
    {
        _action = callback;
    }

    public void RegisterPageLoadCompleteAction(Action loaded, Action<string> urlLoaded)
    {
        _pageLoaded = loaded;
        _urlLoaded = urlLoaded;
    }

    // A message from the page, as window.invokeCSharpAction(data) delivers it.
    public void InvokeAction(string data)
    {
        _action?.Invoke(data);
    }

    // The page at url has finished loading.
    public void RaisePageLoaded(string url)
    {
        _pageLoaded?.Invoke();
        _urlLoaded?.Invoke(url);
    }

    // Runs js in the page; log hears what was run and any error, result the script's value.
    public async Task EvaluateJS(string js, Action<string> log, Action<string> result = null)
    {
        string value;
        log?.Invoke($"EvaluateJS: {js}\n");
        try
        {
            if (Handler != null)
            {
                value = await EvaluateJavaScriptAsync(js);
            }
            else
            {
                // a page answers asynchronously; without one the result is null
                await Task.Yield();
                value = HeadlessEvaluator?.Invoke(js);
            }
        }
        catch (Exception e)
        {
            log?.Invoke($"EvaluateJS error: {e.Message}\n");
            return;
        }
        result?.Invoke(value);
    }
}
