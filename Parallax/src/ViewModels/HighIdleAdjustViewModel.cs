/*
 * Holds a high-idle value that steps by a fixed increment and is clamped between a minimum and
 * maximum, with commands a view can bind to; each accepted change notifies both the number and its
 * formatted text.
 */
using System.Windows.Input;

namespace Parallax.ViewModels
{
    public class HighIdleAdjustViewModel : BaseViewModel
    {
        private int _idle;

        public int MinValue { get; set; }
        public int MaxValue { get; set; }
        public int IncrementValue { get; set; }
        public int Idle
        {
            set
            {
                // The equality test runs before clamping, so a step past a limit still goes
                // through. At 300 with an increment of 100, Decrease asks for 200, which is
                // clamped back to 300 and notified again.
                if (_idle != value)
                {
                    if (value < MinValue)
                    {
                        value = MinValue;
                    }
                    else if (value > MaxValue)
                    {
                        value = MaxValue;
                    }
                    _idle = value;
                    SafePropertyChanged("Idle");
                    SafePropertyChanged("IdleFormatted");
                }
            }
            get
            {
                return _idle;
            }
        }
        public string IdleFormatted
        {
            get
            {
                return _idle.ToString("D");
            }
        }

        public HighIdleAdjustViewModel()
        {
            // The limits must be set before Idle is assigned. Otherwise MinValue and MaxValue are
            // both 0, and the initial value would clamp to 0.
            IncrementValue = 100;
            MinValue = 300;
            MaxValue = 10000;

            Idle = MinValue;
        }

        public ICommand DecreaseCommand
        {
            get
            {
                return new Microsoft.Maui.Controls.Command(() =>
                {
                    Idle -= IncrementValue;
                });
            }
        }

        public ICommand IncreaseCommand
        {
            get
            {
                return new Microsoft.Maui.Controls.Command(() =>
                {
                    Idle += IncrementValue;
                });
            }
        }

        public ICommand UpdateCommand
        {
            get
            {
                return new Microsoft.Maui.Controls.Command(() =>
                {
                });
            }
        }
    }
}
