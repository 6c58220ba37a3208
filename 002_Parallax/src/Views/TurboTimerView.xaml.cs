namespace Parallax.Views;

public partial class TurboTimerView : ContentView
{
    /// <summary>
    /// The XAML creates the view model, which reads the four turbo timer settings each time
    /// "TurboTimer" is shown.
    /// </summary>
    public TurboTimerView()
    {
        InitializeComponent();
    }
}
