using DrasaRio.Interfaces;
using Microsoft.Maui.Controls;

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

    public BrandTypes BrandType { get; } = BrandTypes.PulsarXT;

    public string SupportUrl { get; } = "https://www.vendor.example/support/tuners/pulsar_xt/";

    /// <summary>
    /// The release type the analytics events are tagged with.
    /// </summary>
    public string BetaReleaseType { get; } = "Release";

    public App(IBleCentral bleCentral)
    {
        Instance = this;
        InitializeComponent();

        MainPage = new Parallax.MainPage();
    }
}
