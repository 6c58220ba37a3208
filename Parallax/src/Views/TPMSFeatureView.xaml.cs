/*
 * Defines a MAUI ContentView whose constructor only builds its XAML-declared content.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace Parallax.Views;

public partial class TPMSFeatureView : ContentView
{
    public TPMSFeatureView()
	{
		InitializeComponent();
	}
}
