using Microsoft.Maui.Controls;
using Parallax.ViewModels;

namespace Parallax.Views
{
    /// <summary>
    /// The menu panel. MainPageViewModel opens and closes it through Instance: AnimateOut when the
    /// menu is hidden, AnimateIn when it is shown, Close from the menu's own commands. These set
    /// MainViewViewModel.InfoViewIsVisible, whose Grid in MainView shows this view.
    /// </summary>
    public partial class InfoView : ContentView
    {
        public static InfoView Instance { get; private set; }

        public InfoView()
        {
            InitializeComponent();
            Instance = this;
        }

        /// <summary>
        /// Brings the menu out onto the screen; Showing refreshes the user and version text.
        /// </summary>
        public void AnimateOut()
        {
            MainViewViewModel.Instance.InfoViewIsVisible = true;
            ((InfoViewViewModel)BindingContext).Showing = true;
        }

        /// <summary>
        /// Takes the menu back in, off the screen.
        /// </summary>
        public void AnimateIn()
        {
            Close();
        }

        public void Close()
        {
            MainViewViewModel.Instance.InfoViewIsVisible = false;
        }
    }
}
