using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using Parallax.Models;
using Parallax.ViewModels;
using Microsoft.Maui;
using Microsoft.Maui.Graphics.Text;
using Microsoft.Maui.Controls.Shapes;

namespace Parallax.Views;

// All the XAML files have a Partial class, which handles references between
// our Code (the code-behind), and the XAML.
// This patterns helps with Separation-of-Concerns (SoC), as the XAML
// serves the Presentation-Logic, while the CodeBehind handled the UI-Logic

// Other aspects of SoC & MVVM is handles by the ViewModel.
public partial class TireSizeFeatureView : ContentView
{


	/// <summary>
	/// Construtor for the view. Loads the xaml file, which assigns TireSizeViewModel as
	/// its view model
	/// </summary>
	public TireSizeFeatureView()
    {
       // InitializeComponent builds the XAML tree, which creates its own TireSizeViewModel as
       // BindingContext; every binding and button command on this screen depends on that instance.
       InitializeComponent();
    }
}
