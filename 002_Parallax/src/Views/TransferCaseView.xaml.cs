using Parallax.ViewModels;

namespace Parallax.Views;

public partial class TransferCaseView : ContentView
{
    /// <summary>
    /// The view model hides the keyboard of the custom ratio entry, so it is given the entry.
    /// </summary>
    public TransferCaseView()
    {
        InitializeComponent();
        ((TransferCaseViewModel)BindingContext).CustomEntryControl = CustomEntry;
    }
}
