/*
 * Code-behind that builds this content view from its XAML markup when constructed.
 */
namespace Parallax.Views;

public partial class AutoTireAdjustView : ContentView
{
    public AutoTireAdjustView()
	{
        InitializeComponent();
    }
}
