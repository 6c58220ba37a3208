using DaldaLix.ViewModels;
using DaldaLix.Views;
using HybridWebView = HybridWebViewMobile.HybridWebView;
using Platform;
using Xunit;

namespace SolviRen.Tests;

// The module-update screen as MainPage holds it, opened headless: the page is played through the
// HybridWebView's own entry points (page loaded, page message) and scripts the app runs are recorded.
public class UpdateViewTests : IDisposable
{
    readonly string _root = Path.Combine(Path.GetTempPath(), "SolviRen.Tests", Guid.NewGuid().ToString("N"));
    readonly List<string> _scripts = new();
    readonly IxravoUpdateViewModel _viewModel;
    readonly HybridWebView _page;

    public UpdateViewTests()
    {
        Directory.CreateDirectory(Path.Combine(_root, "Documents"));
        StandIns.Install(_root, _root);
        // the upload log goes to MyDocuments, which is $HOME/Documents here (on the phone: app files)
        Environment.SetEnvironmentVariable("HOME", _root);

        new IxravoUpdateView();
        _viewModel = IxravoUpdateViewModel.Instance;
        _page = _viewModel.HybridWebView;
        _page.HeadlessEvaluator = js =>
        {
            lock (_scripts)
                _scripts.Add(js);
            // the update page defines javascriptSetupComplete
            return js.Contains("window.javascriptSetupComplete != null) return") ? "true" : null;
        };
    }

    bool Ran(string script)
    {
        lock (_scripts)
            return _scripts.Any(s => s.Contains(script));
    }

    void LoadUpdateServerPage(string url)
    {
        // the first load of a page is reloaded once, the second sets up the bridge
        _page.RaisePageLoaded(url);
        Assert.True(StandIns.Ui.RunUntil(() => Ran("window.location.reload(true)"), TimeSpan.FromSeconds(5)));
        _page.RaisePageLoaded(url);
        Assert.True(StandIns.Ui.RunUntil(() => Ran("window.javascriptSetupComplete('login')"), TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public void LoginSavedByThePageIsRemembered()
    {
        _viewModel.Initialize(null, false, () => { }, feedback => { }, _root, command => true, 3, false, true);
        Assert.True(StandIns.Ui.RunUntil(() => _page.Source is UrlWebViewSource, TimeSpan.FromSeconds(5)));
        Assert.Equal("https://updateserver.example/login", ((UrlWebViewSource)_page.Source).Url);
        LoadUpdateServerPage("https://updateserver.example/login");

        _page.InvokeAction("{\"Function\":\"SaveUser\",\"Json\":\"{\\\"email\\\":\\\"driver@example.com\\\",\\\"firstName\\\":\\\"Dana\\\"}\"}");
        Assert.Equal("Dana", IxravoUpdateViewModel.LoggedInUser?.firstName);

        _page.InvokeAction("{\"Function\":\"LoadUser\",\"Json\":\"\"}");
        Assert.True(StandIns.Ui.RunUntil(() => Ran("window.onLoadUser(\"{\\\"email\\\":\\\"driver@example.com\\\""), TimeSpan.FromSeconds(5)));
    }

    public void Dispose()
    {
        Directory.Delete(_root, true);
    }
}
