/*
 * Code-behind for a XAML content view; construction loads its declared markup.
 */
using Parallax.ViewModels;

namespace Parallax.Views;

public partial class ABSInitializationView : ContentView
{
    public ABSInitializationView()
	{
		// Creates the controls declared in the paired XAML file.
		InitializeComponent();
	}

}
