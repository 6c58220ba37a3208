using Parallax.ViewModels;

namespace Parallax.Views;

public partial class AxleRatioView : ContentView
{
    /// <summary>
    /// The view model hides the keyboard of the custom ratio entry, so it is given the entry.
    /// </summary>
    public AxleRatioView()
    {
        InitializeComponent();
        ((AxleRatioViewModel)BindingContext).CustomEntryControl = CustomEntry;
    }
}
