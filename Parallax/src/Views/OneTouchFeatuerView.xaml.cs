/*
 * A MAUI content view whose layout comes from its XAML markup.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Parallax.ViewModels;

namespace Parallax.Views;

public partial class OneTouchFeatuerView : ContentView
{
	public OneTouchFeatuerView()
	{
		// Named XAML elements stay null until this call builds them.
		InitializeComponent();
	}
}
