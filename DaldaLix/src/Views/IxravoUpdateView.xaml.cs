/*
 * Gives the shared view model singleton this view's hybrid web view.
 */
namespace DaldaLix.Views;

public partial class IxravoUpdateView : ContentView
{
	public IxravoUpdateView()
	{
		InitializeComponent();

        // Runs after InitializeComponent, which creates hybridWebView from the XAML.
        ViewModels.IxravoUpdateViewModel.Instance.HybridWebView = hybridWebView;
    }
}
