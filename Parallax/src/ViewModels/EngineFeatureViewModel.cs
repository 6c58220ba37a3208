/*
 * Reads two vehicle settings each time the "Engine" view is shown and publishes them as booleans
 * for toggle controls. The auto start-stop read runs first, and the steering pump read starts only
 * from inside its callback, so the two reads never overlap. Both toggle properties have private
 * setters, so only these reads change them.
 */
using System;
using Microsoft.Maui.Controls;
using Parallax.Models;
using DrasaRio.Models;

namespace Parallax.ViewModels
{
    public class EngineFeatureViewModel : BaseViewModel
    {
        /// <summary>
        /// Created once in the constructor and reused on every show.
        /// </summary>
        private StartStop _startStop;
        private SteeringPump _steeringPump;

        public bool StartStopDisabledIsToggled
        {
            get;
            private set;
        }

        public bool SteeringPumpIsToggled
        {
            get;
            private set;
        }

        public EngineFeatureViewModel()
        {
            Title = "Start Stop";
            BaseViewModel.OnShowEvent += EngineFeatureViewModel_OnShowEvent;
            OnStateChanged += EngineFeatureViewModel_OnStateChanged;
            _startStop = new StartStop();
            _steeringPump = new SteeringPump();
        }

        protected void EngineFeatureViewModel_OnShowEvent(object sender, ShowEventArgs showEventArgs)
        {
            // Matches the literal "Engine", not a class name.
            if (showEventArgs.ContentViewName.Equals("Engine"))
            {
                if (showEventArgs.Showing)
                {
                    // Deferred so that it runs from the start-stop callback.
                    Action steeringPumpAction = () =>
                    {
                        _steeringPump.ReadSteeringPump(result =>
                        {
                            // Only Results.On counts as toggled; every other result shows as off.
                            SteeringPumpIsToggled =
                                result == SteeringPump.Results.On;
                            SafePropertyChanged(nameof(SteeringPumpIsToggled));
                        });
                    };

                    _startStop.ReadAutoStartStop(result =>
                    {
                        // Only Results.Off (start-stop disabled) counts as toggled; every other
                        // result shows as off.
                        StartStopDisabledIsToggled = (result == StartStop.Results.Off);
                        SafePropertyChanged(nameof(StartStopDisabledIsToggled));
                        // Starts the steering pump read only after the start-stop result has been
                        // published.
                        steeringPumpAction();
                    });
                }
            }
        }

        /// <summary>
        /// Subscribed in the constructor, but state changes currently have no effect.
        /// </summary>
        private void EngineFeatureViewModel_OnStateChanged(object sender, BleStatusChangedArgs e)
        {

        }
    }
}
