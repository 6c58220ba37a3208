/*
 * A MAUI content view with no logic of its own beyond construction.
 */
using Microsoft.Maui.Controls;

namespace Parallax.Views;

public partial class TPMSEnabledFeatureView : ContentView
{
    public TPMSEnabledFeatureView()
    {
        // Builds the controls declared in the view's paired XAML markup.
        InitializeComponent();
    }
}
