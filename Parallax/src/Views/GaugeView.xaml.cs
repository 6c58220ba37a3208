using Parallax.ViewModels;

namespace Parallax.Views
{
    public partial class GaugeView : ContentView
    {
        public GaugeView()
        {
            // Must run before wiring the action, since GaugeListView is only created by
            // InitializeComponent.
            InitializeComponent();

            // Provide the scroll action to the view model;
            // a negative index skips scrolling
            GaugeViewModel.Instance.ScrollToBottomAction = index =>
            {
                // ScrollTo with a negative index would throw or misbehave, so negative values are
                // treated as "leave the list where it is".
                if (index >= 0)
                    GaugeListView.ScrollTo(index, position: ScrollToPosition.MakeVisible, animate: true);
            };
        }
    }
}
