using Newtonsoft.Json;

namespace Parallax.Views;

public partial class LightingOptionsView : ContentView
{
    public LightingOptionsView()
    {
        // Builds the XAML layout; named child controls are null until this runs.
        InitializeComponent();

        // The XAML holds only the view model; the rows are built by the other parts of this class.
        Content = new ScrollView { Content = new VerticalStackLayout { BuildOptionsGrid(), CreateLightingOptionsContent() } };
    }
}
