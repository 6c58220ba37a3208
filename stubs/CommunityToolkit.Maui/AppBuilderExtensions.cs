// Stands in for CommunityToolkit.Maui's UseMauiCommunityToolkit (CommunityToolkit.Maui package,
// not served here). Calling it from MauiProgram loads this assembly before any page's XAML is
// read, so the toolkit xmlns (StatusBarBehavior in MainPage.xaml) resolves.
namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder)
        {
            return builder;
        }
    }
}
