namespace Parallax.Views;

public partial class ManualRegenView : ContentView
{
    /// <summary>
    /// The XAML creates the view model, which reads the regen state each time "ManualRegen" is shown.
    /// </summary>
    public ManualRegenView()
    {
        InitializeComponent();
    }
}
