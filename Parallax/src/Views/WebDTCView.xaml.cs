/*
 * Hooks the WebDTCViewModel singleton's load action to this view, so every URL it supplies opens
 * in WebViewContainer.
 */
using Parallax.Helpers;
using Parallax.ViewModels;

namespace Parallax.Views
{
    public partial class WebDTCView : ContentView
    {
        public WebDTCView()
        {
            InitializeComponent();
            WebDTCViewModel.Instance.OnLoadAction = (url) =>
            {
                WebViewContainer.Source = new Uri(url);
            };
        }
    }
}
