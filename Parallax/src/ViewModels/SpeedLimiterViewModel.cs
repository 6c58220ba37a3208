/*
 * Keeps a speed-limit value for the speed limiter screen and lets the user show it in miles or
 * kilometres. It reads and writes the limit through a SpeedLimiter object. SpeedLimiterSpeed is
 * the mile-based figure; the display value, the slider and text entry convert by 1.60934 when the
 * unit setting is anything but "MIFT". When the screen is shown, bounds come from the feature list
 * and the current limit is read in a background task. UpdateCommand writes SpeedLimiterSpeed and
 * reports the outcome in a message box. Changing the unit, the speed or the slider link raises
 * change notifications for the properties derived from them.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Parallax.Models;
using DrasaRio.Models;
using TelviRen.Services;
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Parallax.ViewModels
{
    public class SpeedLimiterViewModel : BaseViewModel
    {
        /// <summary>
        /// Points at the most recently constructed instance; the constructor assigns it.
        /// </summary>
        public static SpeedLimiterViewModel Instance;

        string _speedLimiterUnitsSetting;
        /// <summary>
        /// The setter also saves the unit under the "SpeedLimiterName" preference and notifies
        /// every unit-dependent property, so colours, labels and the converted speed refresh
        /// together. There is no equality check, so every assignment, even of the same value,
        /// writes the preference and raises all notifications.
        /// </summary>
        public string SpeedLimiterUnitsSetting
        {
            get
            {
                return _speedLimiterUnitsSetting;
            }

            set
            {
                _speedLimiterUnitsSetting = value;
                SafePropertyChanged("SpeedLimiterUnitsSetting");
                SafePropertyChanged("SpeedLimiterUnitsMIFTColor");
                SafePropertyChanged("SpeedLimiterUnitsKMMColor");
                SafePropertyChanged("SpeedLimiterSpeed");
                SafePropertyChanged("SpeedLimiterSpeedSlider");
                SafePropertyChanged("SpeedLimiterSpeedByUnits");
                SafePropertyChanged("SpeedLimiterMIFTTextColor");
                SafePropertyChanged("SpeedLimiterKMMTextColor");
                SafePropertyChanged("SpeedLimiterUnitsText");
                PreferenceManager.Set("SpeedLimiterName", SpeedLimiterUnitsSetting);


            }
        }

        /// <summary>
        /// Any setting other than "MIFT", including "KMM", yields "KPH".
        /// </summary>
        public String SpeedLimiterUnitsText
        {
            get
            {
                if (SpeedLimiterUnitsSetting.Equals("MIFT"))
                    return ("MPH");
                else
                    return ("KPH");
            }
        }

        /// <summary>
        /// The two background colours and the two text colours mirror each other: the selected
        /// unit's button gets a white background with brand-coloured text, and the other button
        /// gets the reverse.
        /// </summary>
        public Color SpeedLimiterUnitsMIFTColor
        {
            get
            {
                if (SpeedLimiterUnitsSetting.Equals("MIFT"))
                    return Colors.White;
                else
                    return (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor");
            }
        }

        public Color SpeedLimiterUnitsKMMColor
        {
            get
            {
                if (SpeedLimiterUnitsSetting.Equals("KMM"))
                    return Colors.White;
                else
                    return (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor");
            }
        }

        public Color SpeedLimiterMIFTTextColor
        {
            get
            {
                if (SpeedLimiterUnitsSetting.Equals("MIFT"))
                    return (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor");
                else
                    return Colors.White;
            }
        }

        public Color SpeedLimiterKMMTextColor
        {
            get
            {
                if (SpeedLimiterUnitsSetting.Equals("KMM"))
                    return (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor");
                else
                    return Colors.White;
            }
        }

        bool _speedLimiterSliderConnected = true;
        /// <summary>
        /// While false, SpeedLimiterSpeedSlider reads as 0 and ignores writes, and
        /// SpeedLimiterSpeed keeps its value. ValidateEntry sets it back to true before applying a
        /// typed value.
        /// </summary>
        public bool SpeedLimiterSliderConnected
        {
            get
            {
                return _speedLimiterSliderConnected;
            }

            set
            {
                _speedLimiterSliderConnected = value;
                SafePropertyChanged("SpeedLimiterSpeed");
                SafePropertyChanged("SpeedLimiterSpeedSlider");
                SafePropertyChanged("SpeedLimiterSpeedByUnits");
            }
        }

        int _speedLimiterSpeed;
        public int SpeedLimiterSpeed
        {
            get
            {
                return _speedLimiterSpeed;
            }

            set
            {
                // The equality check skips notifications when the value is unchanged, for example
                // when the read after showing returns the limit already held.
                if (_speedLimiterSpeed != value)
                {
                    _speedLimiterSpeed = value;
                    SafePropertyChanged("SpeedLimiterSpeed");
                    SafePropertyChanged("SpeedLimiterSpeedSlider");
                    SafePropertyChanged("SpeedLimiterSpeedByUnits");

                }
            }
        }

        /// <summary>
        /// Passes through to SpeedLimiterSpeed only while the slider is connected. A write here
        /// goes through the speed setter and so raises that setter's notifications.
        /// </summary>
        public int SpeedLimiterSpeedSlider
        {
            get
            {
                if (SpeedLimiterSliderConnected)
                {
                    return SpeedLimiterSpeed;
                }

                return 0;
            }

            set
            {
                if (SpeedLimiterSliderConnected)
                {
                    SpeedLimiterSpeed = value;
                }
            }
        }


        int _speedLimiterSpeedByUnits;
        /// <summary>
        /// Reads always recompute through CalculateSpeedLimiter. The setter only changes the
        /// backing field: in kilometre mode the next read overwrites the field whenever it differs
        /// from the converted speed, and in mile mode the field is not consulted.
        /// </summary>
        public int SpeedLimiterSpeedByUnits
        {
            get
            {
                return CalculateSpeedLimiter();
            }

            set { _speedLimiterSpeedByUnits = value; }
        }

        /// <summary>
        /// With "MIFT" the stored speed is returned unchanged. Otherwise it is multiplied by
        /// 1.60934 and rounded to the nearest integer: 65 gives 104.607, which becomes 105.
        /// Math.Round with 0 digits uses banker's rounding on exact halves.
        /// </summary>
        private int CalculateSpeedLimiter()
        {
            int calc = 0;

            var t = (int)Math.Round(SpeedLimiterSpeed * 1.60934, 0);

            if (SpeedLimiterUnitsSetting.Equals("MIFT"))
            {
                calc = SpeedLimiterSpeed;
            }
            else
            {
                // Caches the converted figure, so the backing field tracks the last value shown in
                // kilometres.
                if (t != _speedLimiterSpeedByUnits)
                {
                    _speedLimiterSpeedByUnits = t;
                }
                calc = _speedLimiterSpeedByUnits;
            }

            return calc;
        }

        Feature _speedLimiterFeature;
        /// <summary>
        /// The defaults, 250 here and 0 for the minimum, hold until the feature list supplies
        /// bounds on show. ValidateEntry checks against them in the stored, mile-based unit.
        /// </summary>
        int _speedLimiterMax = 250;
        public int SpeedLimiterMax
        {
            get
            {
                return _speedLimiterMax;
            }

            set
            {
                if (_speedLimiterMax != value)
                {
                    _speedLimiterMax = value;
                    SafePropertyChanged("SpeedLimiterMax");
                    SafePropertyChanged("SpeedLimiterSlider");

                }
            }
        }

        int _speedLimiterMin;
        public int SpeedLimiterMin
        {
            get
            {
                return _speedLimiterMin;
            }

            set
            {
                if (_speedLimiterMin != value)
                {
                    _speedLimiterMin = value;
                    SafePropertyChanged("SpeedLimiterMin");

                }
            }
        }

        SpeedLimiter _speedLimiter;

        /// <summary>
        /// Assigning the unit through its setter writes the loaded setting, or the "MIFT" default,
        /// straight back to preferences before the SpeedLimiter is created.
        /// </summary>
        public SpeedLimiterViewModel()
        {
            SpeedLimiterUnitsSetting = PreferenceManager.Get("SpeedLimiterName", "MIFT");

            _speedLimiter = new SpeedLimiter(Parallax);
            Instance = this;

            OnShowEvent += onShowEvent;
        }

        protected void onShowEvent(object sender, ShowEventArgs showEventArgs)
        {
            // Acts only when the speed limiter view is being shown; hide events and other views
            // are ignored.
            if (showEventArgs.ContentViewName == "SpeedLimiter" && showEventArgs.Showing)
            {
                // Bounds are refreshed on each show when the feature is listed. The int casts drop
                // any fraction, so 155.9 becomes 155.
                if (Feature.FeatureList.ContainsKey("SpeedLimiter"))
                {
                    _speedLimiterFeature = Feature.FeatureList["SpeedLimiter"];
                    SpeedLimiterMax = (int)_speedLimiterFeature.Maximum;
                    SpeedLimiterMin = (int)_speedLimiterFeature.Minimum;
                }

                // The read runs on a background task, so the show handler returns at once. The
                // float result is truncated (64.8 becomes 64) and assigned through the setter so
                // bindings update.
                Task.Run(async () =>
                {
                    float speedLimiter = await _speedLimiter.ReadSpeedLimiter();

                    SpeedLimiterSpeed = (int)speedLimiter;

                });
            }
        }


        public ICommand SpeedLimiterUnitsCommand
        {
            get
            {
                return new Command(units =>
                {
                    SpeedLimiterUnitsSetting = (string)units;
                });
            }
        }

        public ICommand UpdateCommand
        {
            get
            {

                return new Command(async () =>
                {
                    // A true result from ShowFeatureUpdateMessage stops the update before anything
                    // is written.
                    if (await MainPageViewModel.Instance.ShowFeatureUpdateMessage("SpeedLimiter"))
                    {
                        return;
                    }
                    // Writes SpeedLimiterSpeed, the stored mile-based value, not the converted
                    // display figure.
                    if (await _speedLimiter.WriteSpeedLimiter(SpeedLimiterSpeed))
                    {
                        await MainPageViewModel.Instance.MessageBoxAsync("SUCCESS",
                            "Modification Successful", "", "OK", 0, false, Colors.Green, null);

                    }
                    else
                    {
                        await MainPageViewModel.Instance.MessageBoxAsync("ERROR",
                            "Modification Was Not Successful", "", "OK", 0, false, null, null);

                    }
                    // Reads the limit again after either outcome; the returned value is not
                    // assigned to SpeedLimiterSpeed here.
                    await _speedLimiter.ReadSpeedLimiter();

                });
            }
        }

        /// <summary>
        /// Parses the typed text as an integer, converts it into the stored unit when needed and
        /// checks it against SpeedLimiterMin and SpeedLimiterMax. An out-of-range value is clamped
        /// back into the entry with an error; a valid value is pushed through the slider.
        /// </summary>
        public async void ValidateEntry(string name, Entry entry)
        {
            bool bSucceeded = int.TryParse(entry.Text, out int val);
            if (bSucceeded)
            {
                if (!SpeedLimiterUnitsSetting.Equals("MIFT"))
                {
                    // Kilometre input is divided by 1.60934 and rounded, so 100 becomes 62.14 and
                    // then 62, and the bounds check runs in the stored unit.
                    val = (int)Math.Round(val / 1.60934, 0);

                }

                int min = SpeedLimiterMin;
                int max = SpeedLimiterMax;

                if ((val < min) || (val > max))
                {
                    await MainPageViewModel.Instance.MessageBoxAsync("ERROR", $"Max Cruise value must be between {min} and {max}",
                                                "", "OK", 0, false, null, null);

                        // The value is clamped and written back in the unit the user sees. In
                        // kilometre mode, 450 converts to 280, clamps to a maximum of 250, and the
                        // entry shows 402. The clamped value is not stored in SpeedLimiterSpeed.
                        if (val < min)
                        {
                            val = min;
                        }

                        if (val > max)
                        {
                            val = max;
                        }

                        entry.Text = (SpeedLimiterUnitsSetting.Equals("MIFT") ? val : (int)Math.Round(val * 1.60934, 0)).ToString();
                        entry.Focus();
                    }
                else
                {
                    // Reconnecting first matters: while the slider is disconnected, the next
                    // assignment would be ignored.
                    SpeedLimiterSliderConnected = true;
                    SpeedLimiterSpeedSlider = val;
                }
            }
            else
            {
                await MainPageViewModel.Instance.MessageBoxAsync("ERROR", $"Error parsing value {val}",
                    "", "OK", 0, false, null, null);
                entry.Focus();
            }
        }
    }
}
