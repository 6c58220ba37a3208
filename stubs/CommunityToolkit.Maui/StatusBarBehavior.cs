// Stands in for CommunityToolkit.Maui's StatusBarBehavior (CommunityToolkit.Maui package, not
// served here), with the members MainPage.xaml sets. It keeps the page's status bar colour and
// style; there is no phone status bar to paint on this host.
using CommunityToolkit.Maui.Core;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Behaviors")]
[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Core")]

namespace CommunityToolkit.Maui.Core
{
    /// <summary>
    /// Colour of the status bar's text and icons.
    /// </summary>
    public enum StatusBarStyle
    {
        Default,
        LightContent
    }
}

namespace CommunityToolkit.Maui.Behaviors
{
    /// <summary>
    /// Sets the status bar colour and style while the page it is attached to is shown.
    /// </summary>
    public class StatusBarBehavior : Behavior<Page>
    {
        public static readonly BindableProperty StatusBarColorProperty =
            BindableProperty.Create(nameof(StatusBarColor), typeof(Color), typeof(StatusBarBehavior), Colors.Transparent);

        public static readonly BindableProperty StatusBarStyleProperty =
            BindableProperty.Create(nameof(StatusBarStyle), typeof(StatusBarStyle), typeof(StatusBarBehavior), StatusBarStyle.Default);

        public Color StatusBarColor
        {
            get => (Color)GetValue(StatusBarColorProperty);
            set => SetValue(StatusBarColorProperty, value);
        }

        public StatusBarStyle StatusBarStyle
        {
            get => (StatusBarStyle)GetValue(StatusBarStyleProperty);
            set => SetValue(StatusBarStyleProperty, value);
        }
    }
}
