/*
 * Code-behind for a MAUI content view whose constructor loads its layout from XAML.
 */
using Microsoft.Maui.Controls;
using Parallax.ViewModels;

namespace Parallax.Views
{
    public partial class InfoHelpView : ContentView
    {
        public InfoHelpView()
        {
            InitializeComponent();
        }
    }
}
