namespace Parallax.Views;

public partial class BoostByGearView : ContentView
{
    /// <summary>
    /// The XAML creates the view model, which reads the gear list each time "BoostByGear" is shown.
    /// </summary>
    public BoostByGearView()
    {
        InitializeComponent();
    }
}
