namespace Parallax.ViewModels;

using Microsoft.Maui.Controls;
using System.Windows.Input;


/// <summary>
/// A class for the Web DTC view model state
/// </summary>
public class WebDTCViewModel : BaseViewModel
{
    /// <summary>
    /// Must be assigned by the page before DTCCode is set, since it is invoked without a null
    /// check.
    /// </summary>
    public Action<string> OnLoadAction;

    /// <summary>
    /// The single instance of this class
    /// </summary>
    private static WebDTCViewModel _instance = null;

    /// <summary>
    /// The singleton reference to the WebDTCViewModel
    /// </summary>
    public static WebDTCViewModel Instance
    {
        get { return _instance; }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="WebDTCViewModel"/> class.
    /// This is the default constructor.
    /// </summary>
    public WebDTCViewModel() 
    {
        // The most recently constructed instance becomes the static reference.
        _instance = this;
    }

    /// <summary>
    /// The back button command for this screen
    /// </summary>
    public ICommand BackCommand
    {
        get
        {
            return new Command(() => { MainViewViewModel.Instance.WebDTCIsVisible = false; });
        }
    }

    /// <summary>
    /// The DTC code string for which to retrieve help
    /// </summary>
    public string DTCCode
    {
        // A write-only trigger: setting a code loads a web search for that code, and no value is
        // stored.
        set
        {
            // The code is appended without URL encoding.
            string webPage = "https://www.google.com/search?q=automotive+diagnostic+trouble+code+" + value;

            OnLoadAction(webPage);
        }
    }
}
