namespace Parallax.ViewModels;

using Microsoft.Maui.Controls;
using ParallaxMAUI;
using System.Windows.Input;

/// <summary>
/// A class for the Web view model state
/// </summary>
public class WebHelpViewModel : BaseViewModel
{
    /// <summary>
    /// An action to load a URL into the WebHelpPage
    /// </summary>
    public Action<string> OnLoadAction;

    /// <summary>
    /// The single instance of this class
    /// </summary>
    private static WebHelpViewModel _instance = null;

    /// <summary>
    /// The singleton reference to the WebHelpViewModel
    /// </summary>
    public static WebHelpViewModel Instance
    {
        get { return _instance; }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="WebHelpViewModel"/> class.
    /// This is the default constructor.
    /// </summary>
    public WebHelpViewModel()
    {
        _instance = this;

        OnShowEvent += onShowEvent;
    }

    /// <summary>
    /// This function is run when the another class is calling the OnShowEvent
    /// </summary>
    /// <param name="sender">The sender object raising the event</param>
    /// <param name="e">The parameter arguments passed in with the event</param>
    private void onShowEvent(object sender, ShowEventArgs e)
    {
        if ((e.ContentViewName == "WebHelpView") && (e.Showing == true))
        {
            // Loads App.SupportUrl, not this class's SupportURL, and skips the load if the page
            // has not yet attached its loader.
            if ((OnLoadAction != null) && (ParallaxMAUI.App.Instance != null)) 
            {
                OnLoadAction(ParallaxMAUI.App.Instance.SupportUrl);
            }
        }
    }

    /// <summary>
    /// The support web address for the current brand
    /// </summary>
    public string SupportURL
    {
        get
        {
            // Stays empty when there is no App instance.
            string result = string.Empty;

            if (ParallaxMAUI.App.Instance != null)
            {
                switch (ParallaxMAUI.App.Instance.BrandType)
                {
                    case ParallaxMAUI.App.BrandTypes.EZX:
                        // The query text comes from VehicleType.Instance converted to a string.
                        result = "https://www.brand-one.example/support/ezx_app_support/?brand=" + global::Parallax.Models.VehicleType.Instance;
                        break;
                    case ParallaxMAUI.App.BrandTypes.PulsarXT:
                        result = "https://www.vendor.example/support/tuners/pulsar_xt/";
                        break;
                    case ParallaxMAUI.App.BrandTypes.COMP:
                        result = "https://www.brand-one.example/support/comp_app_support/?brand=" + global::Parallax.Models.VehicleType.Instance;
                        break;
                    case ParallaxMAUI.App.BrandTypes.APRPCU:
                        result = "https://www.brand-two.example/support/";
                        break;
                    case ParallaxMAUI.App.BrandTypes.EZ:
                        result = "https://www.brand-one.example/products/in-line_chips_and_modules/ez_tuner/";
                        break;
                    case ParallaxMAUI.App.BrandTypes.DINANPCU:
                        result = "https://www.brand-three.example/submit-ticket/";
                        break;
                    // Brands not listed here fall back to the vendor home page.
                    default:
                        result = "https://www.vendor.example";
                        break;
                }
            }

            return result;
        }
    }

    /// <summary>
    /// The back button command for this screen
    /// </summary>
     public ICommand BackCommand
    {
        get
        {
            return new Command(() => { MainViewViewModel.Instance.WebHelpIsVisible = false; } );
        }
    }
}
