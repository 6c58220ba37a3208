namespace Parallax.Views;

public partial class EngineFeatureView : ContentView
{
    /// <summary>
    /// The XAML creates the view model, which reads start-stop and the steering pump each time
    /// "Engine" is shown.
    /// </summary>
    public EngineFeatureView()
    {
        InitializeComponent();
    }
}
