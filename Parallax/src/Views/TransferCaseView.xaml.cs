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

    /// <summary>
    /// A ratio outside the template's range is reported and clamped when the entry is completed.
    /// </summary>
    void OnCustomEntryCompleted(object sender, EventArgs e)
    {
        ((TransferCaseViewModel)BindingContext).ValidateEntry((Entry)sender);
    }
}
