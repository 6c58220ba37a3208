/*
 * Code-behind for a MAUI content view whose constructor only loads its XAML layout.
 */
using Microsoft.Maui.Controls;

namespace Parallax.Views;

public partial class DiagnosticsFeatureView : ContentView
{
    public DiagnosticsFeatureView()
    {
        InitializeComponent();
    }
}
