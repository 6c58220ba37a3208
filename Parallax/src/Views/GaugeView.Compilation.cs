using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using static System.Net.Mime.MediaTypeNames;


namespace Parallax.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GaugeView : ContentView
    {

    }
}
