/*
 * Code-behind for a MAUI content view that only loads its XAML-declared layout.
 */
using Microsoft.Maui.Controls;
using Parallax.ViewModels;

namespace Parallax.Views
{
    public partial class SplashScreenView : ContentView
    {
        public SplashScreenView()
        {
            // Creates the elements declared in the paired XAML, so they exist before use.
            InitializeComponent();
        }
    }
}
