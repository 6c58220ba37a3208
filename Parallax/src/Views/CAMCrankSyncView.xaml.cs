/*
 * Code-behind for a MAUI view whose controls are declared in XAML.
 */
using Microsoft.Maui.Controls;

namespace Parallax.Views
{
    public partial class CAMCrankSyncView : ContentView
    {
        public CAMCrankSyncView()
        {
            // Builds the XAML-declared controls; they are not usable before this runs.
            InitializeComponent();
        }
    }
}
