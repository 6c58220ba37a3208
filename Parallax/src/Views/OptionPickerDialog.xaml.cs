/*
 * Code-behind for a ContentView whose constructor builds its content from the paired XAML markup.
 */
namespace Parallax.Views;

public partial class OptionPickerDialogView : ContentView
{
    public OptionPickerDialogView()
    {
        InitializeComponent();
    }
}
