using CommunityToolkit.Maui.Views;
using CommunityToolkit.Maui.Alerts;
using Newtonsoft.Json;
using Parallax.Components;
using DSoft.MAUI.Controls;

namespace Parallax.Views;

public partial class LightingOptionsView : ContentView
{
    public LightingOptionsView()
    {
        // Builds the XAML layout; named child controls are null until this runs.
        InitializeComponent();
    }
}
