/*
 * View model for the throttle curve page that holds a connection flag and sizes a chart from the
 * display. IsConnected raises change notices for itself and for IsNotConnected, and
 * ChartHeightRequested is computed again from the main display height on every read.
 */
using Microsoft.Maui.Devices;
using Parallax.Helpers;

namespace Parallax.ViewModels
{
    /// <summary>
    /// Throttle Sensitivity View Model
    /// </summary>
    public class ThrottleSensitivityViewModel : BaseViewModel
    {
        bool isConnected;
        public bool IsConnected
        {
            get => isConnected;
            set
            {
                isConnected = value;
                OnPropertyChanged("IsConnected");
                // IsNotConnected has no backing field, so its change notice must be raised here
                // whenever IsConnected changes, or bindings to it go stale.
                OnPropertyChanged("IsNotConnected");
            }
        }

        public bool IsNotConnected
        {
            get => !IsConnected;
            set { }
        }


        bool _busy;

        /// <summary>
        /// Chart height will be 70% of the screen Pixel Height
        /// </summary>
        public float ChartHeightRequested => (float)DeviceDisplay.MainDisplayInfo.Height * 0.7f;
        bool Busy
        {
            get { return _busy; }
            set { _busy = value; OnPropertyChanged("CommandList"); }
        }

        /// <summary>
        /// Class Constructor
        /// </summary>
        public ThrottleSensitivityViewModel()
        {
            Title = "Throttle Curve";
        }
    }
}
