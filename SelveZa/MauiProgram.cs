using CommunityToolkit.Maui;
using DrasaRio.Interfaces;
using DrasaRio.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;
using SelnoVia;
using Shiny.BluetoothLE;

namespace SelveZa;

public static class MauiProgram
{
    /// <summary>
    /// Builds the MAUI app: the App class and the services the pages look up (the BLE central the
    /// view models use, the BLE manager under it, and analytics).
    /// </summary>
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<ParallaxMAUI.App>();
        builder.UseMauiCommunityToolkit();

        // The central scans with Shiny's BLE manager; both are single objects for the whole app.
        var bleManager = new BleManager();
        BleCentral.Instance.BleManager = bleManager;
        builder.Services.AddSingleton<IBleManager>(bleManager);
        builder.Services.AddSingleton<IBleCentral>(BleCentral.Instance);
        builder.Services.AddSingleton<IAnalytics, Analytics>();

        return builder.Build();
    }
}
