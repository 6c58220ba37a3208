namespace Parallax.Views;

public partial class PowerLevelsView : ContentView
{
    /// <summary>
    /// The XAML creates the view model, which reads the power level each time "PowerLevels" is
    /// shown.
    /// </summary>
    public PowerLevelsView()
    {
        InitializeComponent();
    }
}
