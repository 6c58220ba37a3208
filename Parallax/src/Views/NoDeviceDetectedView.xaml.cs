/*
 * MAUI content view whose constructor only loads its XAML layout.
 */
using Microsoft.Maui.Controls;

namespace Parallax.Views;

public partial class NoDeviceDetectedView : ContentView
{
    public NoDeviceDetectedView()
    {
        // Builds the XAML-declared controls; named elements stay null until this runs.
        InitializeComponent();

    }
}
