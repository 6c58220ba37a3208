namespace Parallax.Views;

public partial class EnableDisableView : ContentView
{
    /// <summary>
    /// The XAML creates the view model, which becomes EnableDisableViewModel.Instance.
    /// </summary>
    public EnableDisableView()
    {
        InitializeComponent();
    }
}
