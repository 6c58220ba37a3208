/*
 * MAUI view code-behind whose layout comes entirely from its XAML markup.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace Parallax.Views
{
    public partial class MaxCruiseView : ContentView
    {
        public MaxCruiseView()
        {
            // Loads that XAML; named elements exist only after this call.
            InitializeComponent();
        }
    }
}
