/*
 * Runs the module update flow end to end under xUnit. The constructor prepares a per-test temp
 * root, process-wide setup and the server URL. OpenUpdate then connects over BLE, builds the PCP
 * device and opens the update view model. Each test plays the page by sending JSON actions through
 * Send or Download, then waits for the scripts the app evaluates. The headless evaluator records
 * every script it receives into _scripts, so assertions check substrings of those scripts rather
 * than page state. Dispose disconnects, clears the radio and deletes the root so the next test
 * starts empty.
 */
using System.Text;
using System.Text.Json;
using CANDeviceLibrary;
using DaldaLix.ViewModels;
using DaldaLix.Views;
using DrasaRio.Models;
using DrasaRio.Services;
using Microsoft.Maui.Storage;
using Platform;
using PlxDevice;
using Shiny.BluetoothLE;
using UpdateServer;
using Xunit;
using HybridWebView = HybridWebViewMobile.HybridWebView;

// the stand-ins (UI thread, preferences, radio, update view) are process-wide
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolviRen.Tests;

// The module-update jobs (41-47) through the real update view model, Pulsar broker, bootloader and
// PCPDevice over BleCentral and the stand-in PLX module. The page's side of the bridge is played
// through the HybridWebView's entry points; the scripts the app runs in the page are recorded.
public class UpdateJobTests : IDisposable
{
    const string ServerUrl = "http://localhost:8080/login";
    /// <summary>
    /// A new GUID per test instance keeps each test's documents and saved preferences apart, and
    /// Dispose deletes the folder recursively.
    /// </summary>
    readonly string _root = Path.Combine(Path.GetTempPath(), "SolviRen.Tests", Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Written by the headless evaluator and read by Ran, both under a lock on this list.
    /// </summary>
    readonly List<string> _scripts = new();
    /// <summary>
    /// Filled by the command callback passed to Initialize, which records each command and reports
    /// success.
    /// </summary>
    readonly List<string> _commands = new();
    readonly BleCentral _central = new() { BleManager = new BleManager() };
    IxravoUpdateViewModel _viewModel;
    HybridWebView _page;
    PcpModule _module;
    /// <summary>
    /// Set only by the back action handed to Initialize; FinishUpdate_ShowsBack checks it.
    /// </summary>
    bool _backed;

    public UpdateJobTests()
    {
        Directory.CreateDirectory(Path.Combine(_root, "Documents"));
        StandIns.Install(_root, _root);
        Environment.SetEnvironmentVariable("HOME", _root);
        // Set before OpenUpdate so the view model loads this URL, which the first test compares
        // against the page source.
        Preferences.Set("UpdateServerUrl", ServerUrl);
    }

    public void Dispose()
    {
        // The radio is cleared after disconnecting so the next OpenUpdate sees only its own
        // peripheral.
        _central.Disconnect(true);
        BleRadio.Clear();
        Directory.Delete(_root, true);
    }

    T Run<T>(Task<T> task)
    {
        // Pumps the UI loop instead of blocking, so work posted to it can finish, and fails after
        // 10 seconds; Result is read only once the task is complete and rethrows a fault as
        // AggregateException.
        Assert.True(StandIns.Ui.RunUntil(() => task.IsCompleted, TimeSpan.FromSeconds(10)));
        return task.Result;
    }

    bool Ran(string script)
    {
        // Matches a substring in any recorded script, not just the latest one.
        lock (_scripts)
            return _scripts.Any(s => s.Contains(script));
    }

    void Expect(string script, int seconds = 20)
    {
        // The failure message names the missing substring; callers raise the 20 second default for
        // slow steps.
        Assert.True(StandIns.Ui.RunUntil(() => Ran(script), TimeSpan.FromSeconds(seconds)), $"no script with {script}");
    }

    // Connects to the stand-in PLX (with an aux station, which spares the wait for an absent one)
    // as MainPageViewModel does, opens the update screen as MainViewViewModel.IxravoUpdate does
    // and loads the update page (each page is reloaded once).
    void OpenUpdate()
    {
        var plx = new PlxPeripheral(hasAux: true);
        _module = plx.Module;
        BleRadio.Clear();
        BleRadio.PutInRange(plx, -50);
        // ContinueWith turns the Task into a Task<bool> so Run can wait on it, and the
        // continuation completes whether or not Initialize faulted.
        Run(_central.Initialize(new ParallaxUUIDValues()).ContinueWith(t => true));
        _central.ProximityScanDistance = -60;
        var until = DateTime.UtcNow.AddSeconds(3);
        // The predicate keeps the search going for up to 3 seconds, and NotNull asserts that a
        // device was returned.
        Assert.NotNull(Run(_central.GetConnectedDevice(null, _ => DateTime.UtcNow < until)));
        var xt = new ParallaxDevice(_central);
        var pcp = new PCPDevice();
        // Requests go out on both the main and aux request IDs, and responses are accepted on both
        // response IDs.
        pcp.AddTxAddress((uint)xt.MainIDs[(int)PCPDevice.AddressIndex.Request]);
        pcp.AddTxAddress((uint)xt.AuxIDs[(int)PCPDevice.AddressIndex.Request]);
        pcp.AddRxAddress((uint)xt.MainIDs[(int)PCPDevice.AddressIndex.Response]);
        pcp.AddRxAddress((uint)xt.AuxIDs[(int)PCPDevice.AddressIndex.Response]);
        Run(pcp.InitializeAsync("", xt, null));
        // DeviceInfo holds the single information record read back from the module.
        pcp.DeviceInfo = new() { Run(pcp.GetDeviceInformation()) };

        // The view is built only for its side effect; the view model is then taken from the static
        // Instance.
        new IxravoUpdateView();
        _viewModel = IxravoUpdateViewModel.Instance;
        _page = _viewModel.HybridWebView;
        _page.HeadlessEvaluator = js =>
        {
            lock (_scripts)
                _scripts.Add(js);
            // Answering "true" only to the setup-complete probe lets the app see the page as
            // ready, and every other script returns null.
            return js.Contains("window.javascriptSetupComplete != null) return") ? "true" : null;
        };
        // The back action sets _backed, feedback is ignored, and _root serves as the app's folder.
        _viewModel.Initialize(pcp, false, () => _backed = true, feedback => { }, _root, command => { _commands.Add(command); return true; }, 3, false, true);
        Assert.True(StandIns.Ui.RunUntil(() => _page.Source is UrlWebViewSource, TimeSpan.FromSeconds(10)));
        // The /login URL is rewritten to /update, so the loads below report the update page.
        string url = ((UrlWebViewSource)_page.Source).Url.Replace("/login", "/update");
        // The first load draws a reload script, and the second load of the same URL draws setup
        // completion for 'update'.
        _page.RaisePageLoaded(url);
        Expect("window.location.reload(true)");
        _page.RaisePageLoaded(url);
        Expect("window.javascriptSetupComplete('update')");
    }

    void Send(string function, object json = null)
    {
        // Json is itself a serialized string inside the envelope, or an empty string when nothing
        // is passed.
        _page.InvokeAction(JsonSerializer.Serialize(new { Function = function, Json = json == null ? "" : JsonSerializer.Serialize(json) }));
    }

    // The page's processDownloadFile(downloadFile) for a file of the stand-in server.
    void Download(string path, byte[] content)
    {
        var metadata = new { Name = path, Filename = path, SetBootloaderMode = true };
        // The path serves as identifier, filename and metadata name, and the content travels as
        // base64.
        Send("ProcessDownloadFile", new { Identifier = path, Filename = path, Filedata = Convert.ToBase64String(content), Item = new { Identifier = path, Metadata = metadata } });
    }

    /// <summary>
    /// Single throws unless exactly one server file has this path.
    /// </summary>
    byte[] ServerFile(string path) => Firmware.Content(Firmware.Files.Single(f => f.Path == path));

    [Fact]
    public void OpenUpdate_LoadsTheSetServerPage_AndReportsTheDeviceState()
    {
        OpenUpdate();
        Assert.Equal(ServerUrl, ((UrlWebViewSource)_page.Source).Url);

        Send("GetDeviceState");

        Expect("window.OnDeviceState(");
        // Last takes the most recent state script if several were recorded.
        string state = _scripts.Last(s => s.Contains("window.OnDeviceState("));
        Assert.Contains("\"/module.XMC\":\"6\"", state);
        Assert.Contains("\"/pulsar3.FPGA\":\"3\"", state);
        Assert.Contains("\"/Aux/module.XMC\":\"4\"", state);
        Assert.Contains("\"/module.PIC2\":\"2\"", state);
    }

    [Theory]
    [InlineData("/Aux/module.XMC")]
    [InlineData("/pulsar3.FPGA")]
    [InlineData("/module.CAL")]
    [InlineData("/module.PIC2")]
    public void ServerFile_Installs_AndTheModuleRunsItsVersion(string path)
    {
        OpenUpdate();

        Download(path, ServerFile(path));

        Expect("window.onDownloadFileFinished('Download complete')");
        // Each path maps to the version field its install writes, and the default arm covers
        // /module.PIC2.
        int version = path switch
        {
            "/Aux/module.XMC" => _module.Aux.Info.FirmwareVersion[1],
            "/pulsar3.FPGA" => _module.Main.Info.FPGAVersion[0],
            "/module.CAL" => _module.Main.Info.CalibrationVersion[0],
            _ => _module.Main.Info.dsPIC2Version,
        };
        Assert.Equal(Firmware.Files.Single(f => f.Path == path).Version, version);
    }

    [Fact]
    public void FileThatIsNoImage_IsRefused()
    {
        OpenUpdate();

        Download("/ReleaseNotes.txt", ServerFile("/ReleaseNotes.txt"));

        Expect("window.onDownloadFileError({message: 'Error downloading /ReleaseNotes.txt to device.");
        // Single also asserts that exactly one error script was evaluated.
        Assert.EndsWith("again.'});", _scripts.Single(s => s.Contains("window.onDownloadFileError(")));
        Assert.False(_viewModel.UpdateSucceeded);
    }

    [Fact]
    public void ImageTheModuleFindsACrcMismatchIn_Fails()
    {
        OpenUpdate();
        // the last segment lies apart from the others: the app's header covers the data as joined,
        // the module checks its flash as laid out
        string text = "X7.0.0\n@08004000\n" + string.Join("\n", Enumerable.Repeat("11 22 33 44 55 66 77 88 99 AA BB CC DD EE FF 01", 32)) +
            "\n@08004200\n00 00 00 00 00 00 00 00 00 00 00 00 07 00 00 00 5A 5A 5A 5A\n@08004400\nA5 A5 A5 A5 A5 A5 A5 A5\nq\n";

        Download("/module.XMC", Encoding.ASCII.GetBytes(text));

        Expect("window.onDownloadFileError({message: 'Error downloading /module.XMC to device.");
        // The main firmware version stays 6, the value OnDeviceState reports before any download.
        Assert.Equal(6, _module.Main.Info.FirmwareVersion[0]);
    }

    [Fact]
    public void ErrorLog_Uploads_ThenIsEmpty()
    {
        OpenUpdate();
        // Captured before the upload, so the base64 comparison uses the log as it was.
        string log = _module.ErrorLog;

        Send("GetUploadFileData", new { FileType = "ErrorLog" });
        Expect("window.sendUploadFile(");
        // A second request after a successful upload yields an error script, since the log is then
        // empty.
        Send("GetUploadFileData", new { FileType = "ErrorLog" });
        Expect("window.onUploadFileError(");

        Assert.Contains($"\"FileData\":\"{Convert.ToBase64String(Encoding.UTF8.GetBytes(log))}\"", _scripts.Single(s => s.Contains("window.sendUploadFile(")));
    }

    [Fact]
    public void PowerOff_WaitsForTheIgnitionOff_PowerOn_ForOn()
    {
        OpenUpdate();

        Send("RequestPowerOff");
        // With a predicate that is never true, RunUntil just pumps the loop for 1.5 seconds, and
        // its result is ignored.
        StandIns.Ui.RunUntil(() => false, TimeSpan.FromSeconds(1.5));
        Assert.False(Ran("window.onPowerOffComplete()"));
        _module.IgnitionOn = false;
        Expect("window.onPowerOffComplete()", 5);
        Send("RequestPowerOn");
        StandIns.Ui.RunUntil(() => false, TimeSpan.FromSeconds(1));
        Assert.False(Ran("window.onPowerOnComplete()"));
        _module.IgnitionOn = true;
        Expect("window.onPowerOnComplete()", 5);
    }

    [Fact]
    public void ClearDTCs_AfterAnAuxInstall_TakesBothStationsOutOfTheBootloader()
    {
        OpenUpdate();
        Download("/Aux/module.XMC", ServerFile("/Aux/module.XMC"));
        Expect("window.onDownloadFileFinished('Download complete')");
        Assert.True(_module.Aux.InBootloader);

        Send("ClearDTCs");

        Expect("window.onClearDTCsComplete()", 25);
        Assert.False(_module.Aux.InBootloader);
        Assert.False(_module.Main.InBootloader);
        // Exactly one command is sent through the app callback, and it is ClearDTCs.
        Assert.Equal(new[] { "ClearDTCs" }, _commands);
    }

    [Fact]
    public void LoginSaved_IsLoadedOnTheNextStart()
    {
        OpenUpdate();
        // Raw JSON with the inner Json double-encoded, in the same shape Send produces.
        _page.InvokeAction("{\"Function\":\"SaveUser\",\"Json\":\"{\\\"email\\\":\\\"dana.driver@example.com\\\",\\\"firstName\\\":\\\"Dana\\\"}\"}");
        // kept in secure storage, not in the plain preferences
        Assert.False(Preferences.ContainsKey("loginUser"));

        // the next start: a new update screen over the saved preferences
        StandIns.Install(_root, _root);
        // Cleared so that Expect cannot match scripts left over from the first session.
        _scripts.Clear();
        OpenUpdate();
        Send("LoadUser");

        Expect("window.onLoadUser(\"{\\\"email\\\":\\\"dana.driver@example.com\\\"");
        // LoggedInUser is static, so the loaded name is visible without the new instance.
        Assert.Equal("Dana", IxravoUpdateViewModel.LoggedInUser.firstName);
    }

    [Fact]
    public void FinishUpdate_ShowsBack_WhichRunsTheAppsBackAction()
    {
        OpenUpdate();

        Send("FinishUpdate");
        // The back button becomes visible only after FinishUpdate is handled, and the test waits
        // up to 2 seconds for it.
        Assert.True(StandIns.Ui.RunUntil(() => _viewModel.IsBackButtonVisible, TimeSpan.FromSeconds(2)));
        // Executing back runs the action given to Initialize and hides the button again.
        _viewModel.BackCommand.Execute(null);

        Assert.True(_backed);
        Assert.False(_viewModel.IsBackButtonVisible);
    }
}
