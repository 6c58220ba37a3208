/*
 * Adds a settable command property to the partial LightingOptionsView class.
 */
using Parallax.ViewModels;

namespace Parallax.Views
{
    public partial class LightingOptionsView : ContentView
    {
        /// <summary>
        /// Plain auto-property, so assigning a new command raises no change notification.
        /// </summary>
        public Command ButtonTappedCommand { get; set; }

    }
}
