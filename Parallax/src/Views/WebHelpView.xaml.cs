/*
 * Hooks the WebHelpViewModel singleton's load action to this view, so URLs it supplies open in
 * WebViewContainer.
 */
using Parallax.ViewModels;

namespace Parallax.Views
{
    public partial class WebHelpView : ContentView
    {
        public WebHelpView()
        {
            InitializeComponent();
            WebHelpViewModel.Instance.OnLoadAction = (url) =>
            {
                WebViewContainer.Source = new Uri(url);
            };
        }
    }
}
