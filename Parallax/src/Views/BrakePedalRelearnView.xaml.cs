/*
 * Code-behind for a XAML content view whose constructor only builds its markup-defined layout.
 */
using Parallax.ViewModels;

namespace Parallax.Views;

public partial class BrakePedalRelearnView : ContentView
{
    public BrakePedalRelearnView()
    {
        InitializeComponent();
    }
}
