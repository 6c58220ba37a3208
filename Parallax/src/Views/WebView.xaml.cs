/*
 * Hosts a hybrid web view that starts on a dark "Loading..." placeholder and listens for JSON
 * messages from the page. Each message is parsed into a function name and payload, and text that
 * fails to parse is dropped. The page-load-complete callback only records that the first load
 * happened.
 */
using HybridWebViewMobile;
using HybridWebView = HybridWebViewMobile.HybridWebView;
using System.Text.Json;

namespace Parallax.Views;

public partial class WebView : ContentView
{
    bool _initialPageLoadCompleted = false;

    public WebView()
    {
		InitializeComponent();

        Jsonfunctions(hybridWebView);
    }

    public void Jsonfunctions(HybridWebView hybridWebView)
    {
        hybridWebView.RegisterAction(data =>
        {
            InvokeJsonFunction result = null;
            try
            {
                result = JsonSerializer.Deserialize<InvokeJsonFunction>(data);
            }
            catch
            {
                result = null;
            }

            if (result != null)
            {
                switch (result.Function)
                {
                }
            }
        });

        // Only the first completion sets the flag; later loads leave it unchanged.
        hybridWebView.RegisterPageLoadCompleteAction(() =>
        {
            // Hack for WebViews that could not localize url before page loaded 
            if (_initialPageLoadCompleted == false)
            {
                _initialPageLoadCompleted = true;
            }

        }, url =>
        {
            // Navigating (not used)
        });

        // Set after both callbacks are registered so the placeholder's load completion is
        // observed.
        hybridWebView.Source = new HtmlWebViewSource() { Html = "<html><body bgcolor='#000000' text='#FFFFFF'><p>Loading...</p></body></html>" };
    }

    public class InvokeJsonFunction
    {
        public string Function { get; set; }
        public string Json { get; set; }
    }
}
