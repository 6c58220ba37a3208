/*
 * Code-behind whose constructor only builds the page from its XAML markup.
 */
namespace Parallax;

public partial class MainPage : ContentPage
{
    public MainPage() 
    {                
        InitializeComponent();
    }
}
