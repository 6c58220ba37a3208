namespace Parallax.Views;

public partial class TurboTimerView : ContentView
{
    /// <summary>
    /// The XAML creates the view model, which reads the four turbo timer settings each time
    /// "TurboTimer" is shown.
    /// </summary>
    public TurboTimerView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A time outside the template's range is reported and clamped when the entry is completed.
    /// </summary>
    void OnTimeThresholdCompleted(object sender, EventArgs e)
    {
        ((Parallax.ViewModels.TurboTimerViewModel)BindingContext).ValidateEntry("Time Threshold", (Entry)sender);
    }
}
