/*
 * Content view whose controls are all built from its paired XAML markup by its constructor.
 */
using Parallax.ViewModels;

namespace Parallax.Views;

public partial class ThrottleSensitivityContainerView : ContentView
{
    public ThrottleSensitivityContainerView()
    {
        InitializeComponent();
    }
}
