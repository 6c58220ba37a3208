using Microsoft.Maui.Controls;
using Parallax.ViewModels;

namespace Parallax.Views
{
    /// <summary>
    /// The home screen: the feature tiles, the More menu and the feature views, each shown by its
    /// flag in MainViewViewModel, which the XAML creates.
    /// </summary>
    public partial class MainView : ContentView
    {
        public MainView()
        {
            InitializeComponent();

            var viewModel = (MainViewViewModel)BindingContext;

            // The view model keeps only the expanded state; its MenuExpandCommand reads that state
            // to refresh the section's switch from the device when the section opens.
            DrivetrainButton.Command = new Command(() =>
            {
                viewModel.DrivetrainIsExpanded = !viewModel.DrivetrainIsExpanded;
                DrivetrainItems.IsVisible = viewModel.DrivetrainIsExpanded;
                viewModel.MenuExpandCommand.Execute("Drivetrain");
            });
            TireOptionsButton.Command = new Command(() =>
            {
                viewModel.TireOptionsIsExpanded = !viewModel.TireOptionsIsExpanded;
                TireOptionsItems.IsVisible = viewModel.TireOptionsIsExpanded;
                viewModel.MenuExpandCommand.Execute("TireOptions");
            });
            MoreButton.Command = new Command(() => viewModel.ShowMore = true);
        }
    }
}
