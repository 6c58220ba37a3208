/*
 * A MAUI content view whose constructor only builds its XAML-declared layout.
 */
namespace Parallax.Views;

using Microsoft.Maui.Controls;

using Microsoft.Extensions.Logging;
using System.Reflection.PortableExecutable;
using Parallax.ViewModels;

public partial class SpeedLimiterView : ContentView
{
    public SpeedLimiterView()
    {
        // Must run first so named XAML elements exist before any use.
        InitializeComponent();
    }
}
