namespace Parallax.ViewModels;

/// <summary>
/// A class for the generic web view model state
/// </summary>
public class WebViewModel : BaseViewModel
{
    /// <summary>
    /// Initializes a new instance of the <see cref="WebViewModel"/> class.
    /// </summary>
    public WebViewModel()
    {
    }
}
