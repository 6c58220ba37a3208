using DrasaRio.Interfaces;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Parallax.ViewModels;

namespace ParallaxMAUI;

public partial class App : Application
{
    /// <summary>
    /// The brands this app is built for; the brand picks texts, web addresses and the home layout.
    /// </summary>
    public enum BrandTypes
    {
        EZX,
        PulsarXT,
        COMP,
        APRPCU,
        EZ,
        DINANPCU
    }

    public static App Instance { get; private set; }

    public BrandTypes BrandType { get; } = AppContext.GetData("BrandType") is string brand ? Enum.Parse<BrandTypes>(brand) : BrandTypes.PulsarXT;

    public string SupportUrl { get; } = "https://www.vendor.example/support/tuners/pulsar_xt/";

    /// <summary>
    /// The release type the analytics events are tagged with.
    /// </summary>
    public string BetaReleaseType { get; } = "Release";

    public App(IBleCentral bleCentral)
    {
        Instance = this;
        InitializeComponent();

        // The view models read the central in their constructors, which run inside MainPage's
        // InitializeComponent, before the page has a handler to look it up through.
        BaseViewModel.BleCentral = bleCentral;
        MainPage = new Parallax.MainPage();
    }

    /// <summary>
    /// The first run shows the licence, whose Accept starts the search; later runs search at once.
    /// </summary>
    protected override void OnStart()
    {
        var mainPageViewModel = MainPageViewModel.Instance;
        if (!Preferences.Get("LicenseAccepted", false))
        {
            mainPageViewModel.ShowLicenseAgreement = true;
        }
        else
        {
            mainPageViewModel.AllowSearching = true;
            mainPageViewModel.StartSearching();
        }
    }

    protected override void OnSleep()
    {
        MainPageViewModel.Instance.GoingToSleep = true;
        MainPageViewModel.Instance.ResumeFromSleepOk = false;
    }

    protected override void OnResume()
    {
        MainPageViewModel.Instance.GoingToSleep = false;
        MainPageViewModel.Instance.ResumeFromSleepOk = true;
    }
}
