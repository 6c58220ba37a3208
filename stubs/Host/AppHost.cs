// The host example: plays the part of Android and MAUI's platform layer for the app. It installs
// the platform stand-ins (stubs/Platform), puts the stand-in PLX device in range of the stand-in
// radio (stubs/PlxDevice, stubs/Shiny.BluetoothLE), calls SelveZa.MauiProgram.CreateMauiApp(),
// creates the App's window and page as MainApplication/MainActivity would, and runs the UI thread.
// It is also the renderer: the page is read as text (ScreenText) and touched by text (Touch).
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Handlers;
using Platform;
using PlxDevice;
using Shiny.BluetoothLE;

namespace Host;

public sealed class AppHost
{
    /// <summary>The app's package files (Resources/Raw), copied next to the host.</summary>
    public static string PackageFolder => Path.Combine(AppContext.BaseDirectory, "Raw");

    AppHost(Window window, Vehicle vehicle)
    {
        Window = window;
        Vehicle = vehicle;
    }

    public Window Window { get; }

    /// <summary>The vehicle the stand-in PLX device is plugged into (the world's engine, key and speed).</summary>
    public Vehicle Vehicle { get; }

    public Page Page => Window.Page;

    /// <summary>
    /// Starts the app on this thread (which becomes the UI thread), with its app data under
    /// <paramref name="dataFolder"/> and, if <paramref name="deviceInRange"/>, the stand-in PLX
    /// device in range (with an aux station if <paramref name="hasAux"/>); the app runs as
    /// <paramref name="brand"/> (one of App.BrandTypes).
    /// </summary>
    public static AppHost Start(string dataFolder, bool deviceInRange, string brand = "PulsarXT", bool hasAux = false)
    {
        StandIns.Install(dataFolder, PackageFolder);
        // the module-update server runs on this machine; the app's setting points at it
        Preferences.Set("UpdateServerUrl", UpdateServer.Server.Start().LoginUrl);

        // Android gives the app a home of its own: its documents and local data folders live there.
        Environment.SetEnvironmentVariable("HOME", dataFolder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Directory.CreateDirectory(Path.Combine(dataFolder, "Documents"));
        Directory.CreateDirectory(Path.Combine(dataFolder, ".local", "share"));

        BleRadio.Clear();
        var plx = new PlxPeripheral(hasAux: hasAux);
        DeviceTemplate.LoadInto(plx.Module, brand);
        if (deviceInRange)
            BleRadio.PutInRange(plx, -40);
        // The phone rides in the vehicle: its GPS moves at the vehicle's speed (km/h) until told otherwise.
        StandIns.GpsSpeed = () => plx.Vehicle.VehicleSpeed / 3.6;
        // The brand is fixed when the app is built; here the app reads it from the runtime's settings.
        AppContext.SetData("BrandType", brand);

        // What MainApplication and MAUI's activity do on Android: build the app, create its window,
        // give the page a handler (the page's MauiContext reaches the app's services), then report
        // the window created and active, which starts the app.
        var mauiApp = SelveZa.MauiProgram.CreateMauiApp();
        var context = new MauiContext(mauiApp.Services);
        var app = mauiApp.Services.GetRequiredService<IApplication>();
        var window = (Window)app.CreateWindow(new ActivationState(context));
        var handler = new PageHandler();
        handler.SetMauiContext(context);
        window.Page.Handler = handler;
        ((IWindow)window).Created();
        ((IWindow)window).Activated();
        WebEngine.Attach(window.Page);
        return new AppHost(window, plx.Vehicle);
    }

    /// <summary>The visible text of the page, one element a line.</summary>
    public string Screen() => ScreenText.Render(Page);

    /// <summary>Runs the UI thread's work for <paramref name="time"/>.</summary>
    public void Pump(TimeSpan time) => StandIns.Ui.RunUntil(() => false, time);

    public string? Tap(string text) => Touch.Tap(Page, text);

    public string? Type(string entry, string text) => Touch.Type(Page, entry, text);

    // Stands in for the platform's page handler; nothing is drawn, so it maps no properties.
    class PageHandler : ViewHandler<IView, object>
    {
        public PageHandler() : base(new PropertyMapper<IView>())
        {
        }

        protected override object CreatePlatformView() => new object();
    }
}
