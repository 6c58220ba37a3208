/*
 * Edits the maximum cruise speed. The value is held in the MIFT unit and shown either as is or
 * converted with the factor 1.60934 when the unit setting is "KMM". It is clamped between bounds
 * derived from the "MaxCruise" feature. Showing the screen named "MaxCruise" loads those bounds
 * and then reads the current speed on a background task. The +/- command, the slider and typed
 * entries all pass through the clamping MaxCruiseSpeed setter. UpdateCommand writes the speed
 * through the MaxCruise model and reports the outcome in a message box, and the chosen unit is
 * persisted in preferences and restored by the constructor.
 */
using CANDeviceLibrary;
using Microsoft.Maui.ApplicationModel;
using Parallax.Models;
using TelviRen.Services;
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Parallax.ViewModels
{
    public class MaxCruiseViewModel : BaseViewModel
    {
        /// <summary>
        /// Points to the most recently constructed instance; set in the constructor.
        /// </summary>
        public static MaxCruiseViewModel Instance;
        private string _maxCruiseUnitsSetting;
        /// <summary>
        /// There is no equality check, so every assignment re-raises all unit-dependent properties
        /// and writes the value to the "MaxCruiseName" preference.
        /// </summary>
        public string MaxCruiseUnitsSetting
        {
            get => _maxCruiseUnitsSetting;
            set
            {
                _maxCruiseUnitsSetting = value;
                SafePropertyChanged(nameof(MaxCruiseUnitsSetting));
                SafePropertyChanged(nameof(MaxCruiseUnitsMIFTColor));
                SafePropertyChanged(nameof(MaxCruiseUnitsKMMColor));
                SafePropertyChanged(nameof(MaxCruiseSpeed));
                SafePropertyChanged(nameof(MaxCruiseSpeedSlider));
                SafePropertyChanged(nameof(MaxCruiseSpeedByUnits));
                SafePropertyChanged(nameof(MaxCruiseMIFTTextColor));
                SafePropertyChanged(nameof(MaxCruiseKMMTextColor));
                SafePropertyChanged(nameof(MaxCruiseUnitsText));
                PreferenceManager.Set("MaxCruiseName", MaxCruiseUnitsSetting);
            }
        }

        public string MaxCruiseUnitsText
        {
            // Any value other than "MIFT" shows "KPH".
            get => MaxCruiseUnitsSetting.Equals("MIFT") ? "MPH" : "KPH";
        }

        /// <summary>
        /// The selected unit's button gets a white background and the other button the brand
        /// colour. The text colours below are the inverse, so label and background contrast. A
        /// setting other than "MIFT" or "KMM" paints both buttons in the brand colour.
        /// </summary>
        public Microsoft.Maui.Graphics.Color MaxCruiseUnitsMIFTColor
        {
            get => !MaxCruiseUnitsSetting.Equals("MIFT") ? (Microsoft.Maui.Graphics.Color)ResourceHelper.GetResource("BrandButtonBackgroundColor") : Microsoft.Maui.Graphics.Colors.White;
        }

        public Microsoft.Maui.Graphics.Color MaxCruiseUnitsKMMColor
        {
            get => !MaxCruiseUnitsSetting.Equals("KMM") ? (Microsoft.Maui.Graphics.Color)ResourceHelper.GetResource("BrandButtonBackgroundColor") : Microsoft.Maui.Graphics.Colors.White;
        }

        public Microsoft.Maui.Graphics.Color MaxCruiseMIFTTextColor
        {
            get => MaxCruiseUnitsSetting.Equals("MIFT") ? (Microsoft.Maui.Graphics.Color)ResourceHelper.GetResource("BrandButtonBackgroundColor") : Microsoft.Maui.Graphics.Colors.White;
        }

        public Microsoft.Maui.Graphics.Color MaxCruiseKMMTextColor
        {
            get => MaxCruiseUnitsSetting.Equals("KMM") ? (Microsoft.Maui.Graphics.Color)ResourceHelper.GetResource("BrandButtonBackgroundColor") : Microsoft.Maui.Graphics.Colors.White;
        }

        private bool _maxCruiseSliderConnected = true;
        /// <summary>
        /// When false, the slider reads 0 and ignores writes while MaxCruiseSpeed keeps its value;
        /// ValidateEntry sets it back to true.
        /// </summary>
        public bool MaxCruiseSliderConnected
        {
            get => _maxCruiseSliderConnected;
            set
            {
                _maxCruiseSliderConnected = value;
                SafePropertyChanged(nameof(MaxCruiseSpeed));
                SafePropertyChanged(nameof(MaxCruiseSpeedSlider));
                SafePropertyChanged(nameof(MaxCruiseSpeedByUnits));
            }
        }

        private int _maxCruiseSpeed;
        /// <summary>
        /// Clamped to [MaxCruiseMin, MaxCruiseMax]. The equality check runs before clamping, so
        /// with a maximum of 99 and a stored 99, assigning 100 clamps back to 99 but still raises
        /// notifications. Changing the bounds later does not reclamp a stored value.
        /// </summary>
        public int MaxCruiseSpeed
        {
            get => _maxCruiseSpeed;
            set
            {
                if (_maxCruiseSpeed != value)
                {
                    _maxCruiseSpeed = value;
                    if (_maxCruiseSpeed < MaxCruiseMin)
                    {
                        _maxCruiseSpeed = MaxCruiseMin;
                    }
                    else if (_maxCruiseSpeed > MaxCruiseMax)
                    {
                        _maxCruiseSpeed = MaxCruiseMax;
                    }
                    SafePropertyChanged(nameof(MaxCruiseSpeed));
                    SafePropertyChanged(nameof(MaxCruiseSpeedSlider));
                    SafePropertyChanged(nameof(MaxCruiseSpeedByUnits));
                }
            }
        }

        public int MaxCruiseSpeedSlider
        {
            get
            {
                if (MaxCruiseSliderConnected)
                {
                    return MaxCruiseSpeed;
                }
                return 0;
            }
            set
            {
                if (MaxCruiseSliderConnected)
                {
                    MaxCruiseSpeed = value;
                }
            }
        }
            
        private int _maxCruiseSpeedByUnits;
        /// <summary>
        /// The getter always recomputes from MaxCruiseSpeed; the setter only seeds the cache that
        /// CalculateMaxCruise compares against.
        /// </summary>
        public int MaxCruiseSpeedByUnits
        {
            get
            {
                return CalculateMaxCruise();
            }
            set
            {
                _maxCruiseSpeedByUnits = value;
            }
        }

        /// <summary>
        /// In "MIFT" mode this returns MaxCruiseSpeed unchanged. Otherwise it converts and rounds:
        /// 65 * 1.60934 = 104.6 gives 105, which is cached in _maxCruiseSpeedByUnits. Math.Round
        /// here uses banker's rounding, so an exact .5 goes to the even integer.
        /// </summary>
        private int CalculateMaxCruise()
        {
            int newMax = _maxCruiseSpeedByUnits;
            int calc = (int)Math.Round(MaxCruiseSpeed * 1.60934, 0);
            if (MaxCruiseUnitsSetting.Equals("MIFT"))
            {
                newMax = MaxCruiseSpeed;
            }
            else if (calc != _maxCruiseSpeedByUnits)
            {
                _maxCruiseSpeedByUnits = calc;
                newMax = _maxCruiseSpeedByUnits;
            }
            return newMax;
        }

        /// <summary>
        /// Default bound of 99 until the feature's limits are loaded; the minimum defaults to 0.
        /// </summary>
        private int _maxCruiseMax = 99;
        public int MaxCruiseMax
        {
            get => _maxCruiseMax;
            set
            {
                if (_maxCruiseMax != value)
                {
                    _maxCruiseMax = value;
                    SafePropertyChanged(nameof(MaxCruiseMax));
                    SafePropertyChanged("MaxCruiseSlider");
                }
            }
        }

        private int _maxCruiseMin;
        public int MaxCruiseMin
        {
            get => _maxCruiseMin;
            set
            {
                if (_maxCruiseMin != value)
                {
                    _maxCruiseMin = value;
                    SafePropertyChanged(nameof(MaxCruiseMin));
                }
            }
        }

        private Feature _maxCruiseFeature;
        private MaxCruise _maxCruise;

        public MaxCruiseViewModel() : base()
        {
            MaxCruiseUnitsSetting = PreferenceManager.Get("MaxCruiseName", "MIFT");
            _maxCruise = new MaxCruise(Parallax);
            Instance = this;
            BaseViewModel.OnShowEvent += onShowEvent;
        }

        protected void onShowEvent(object sender, ShowEventArgs showEventArgs)
        {
            if (showEventArgs.ContentViewName == "MaxCruise" && showEventArgs.Showing)
            {
                if (Feature.FeatureList.ContainsKey("MaxCruise"))
                {
                    _maxCruiseFeature = Feature.FeatureList["MaxCruise"];
                    // Feature limits are divided by 64, scaled by 0.62, and rounded half up by
                    // adding 0.5 before truncation. For example, a Maximum of 10240 gives 160 *
                    // 0.62 = 99.2, plus 0.5 is 99.7, truncated to 99.
                    MaxCruiseMax = (int)(_maxCruiseFeature.Maximum / 64f * 0.62f + 0.5f);
                    MaxCruiseMin = (int)(_maxCruiseFeature.Minimum / 64f * 0.62f + 0.5f);
                }
                // The speed read runs even when the feature entry is absent, in which case the
                // previous or default bounds clamp it.
                _ = Task.Run(async () =>
                {
                    MaxCruiseSpeed = await _maxCruise.ReadMaxCruise();
                });
            }
        }

        public ICommand MaxCruiseUnitsCommand
        {
            get => new Microsoft.Maui.Controls.Command(units =>
            {
                // The parameter is cast directly to string and becomes the new unit key, which the
                // colour and text properties compare against "MIFT" and "KMM".
                MaxCruiseUnitsSetting = (string)units;
            });
        }

        public ICommand ChangeValueCommand
        {
            get => new Microsoft.Maui.Controls.Command(direction =>
            {
                // Steps the MIFT value by one in either unit mode, and the setter clamps the
                // result. Parameters other than "+" or "-" are ignored.
                if (direction is string dir)
                {
                    switch (dir)
                    {
                        case "+":
                            MaxCruiseSpeed++;
                            break;
                        case "-":
                            MaxCruiseSpeed--;
                            break;
                    }
                }
            });
        }

        public ICommand UpdateCommand
        {
            get => new Microsoft.Maui.Controls.Command(async () =>
            {
                // If the main page shows a feature update message, the write is skipped entirely.
                bool shown = await MainPageViewModel.Instance.ShowFeatureUpdateMessage("MaxCruise");
                if (shown)
                {
                    return;
                }
                // Writes the stored MIFT value, not the converted value shown in kilometre mode.
                bool success  = await _maxCruise.WriteMaxCruise(MaxCruiseSpeed);
                if (success)
                {
                    await MainPageViewModel.Instance.MessageBoxAsync("SUCCESS", "Modification Successful", "", "OK", 0, false, Microsoft.Maui.Graphics.Colors.Green);
                }
                else
                {
                    await MainPageViewModel.Instance.MessageBoxAsync("ERROR", "Modification Was Not Successful", "", "OK");
                }
                // Reads the value back from the device after the user dismisses the result box.
                await _maxCruise.ReadMaxCruise();
            });
        }

        /// <summary>
        /// Declared async void, so callers cannot await the validation or its message boxes.
        /// </summary>
        public async void ValidateEntry(string name, Microsoft.Maui.Controls.Entry entry)
        {
            if (float.TryParse(entry.Text, out float value))
            {
                if (!MaxCruiseUnitsSetting.Equals("MIFT"))
                {
                    // Entries in kilometre mode are converted to the MIFT unit and rounded before
                    // the range check: 120 / 1.60934 = 74.57 becomes 75.
                    value = (int)Math.Round(value / 1.60934, 0);
                }
                float min = MaxCruiseMin;
                float max = MaxCruiseMax;
                if (value < min || value > max)
                {
                    // Out-of-range input is clamped and written back to the entry in the display
                    // unit; for example, a maximum of 99 shows as 159 in kilometre mode.
                    // MaxCruiseSpeed itself is not changed on this path.
                    await MainPageViewModel.Instance.MessageBoxAsync("ERROR", $"Max Cruise value must be between {min} and {max}", "", "OK");
                    if (value < min)
                    {
                        value = min;
                    }
                    if (value > max)
                    {
                        value = max;
                    }
                    entry.Text = (MaxCruiseUnitsSetting.Equals("MIFT") ? value : (int)Math.Round(value * 1.60934, 0)).ToString();
                    entry.Focus();
                }
                else
                {
                    // Valid input reconnects the slider first, because the slider setter ignores
                    // writes while disconnected. The cast truncates, so 65.7 in MIFT mode becomes
                    // 65.
                    MaxCruiseSliderConnected = true;
                    MaxCruiseSpeedSlider = (int)value;
                }
            }
            else
            {
                // Text that does not parse as a float leaves the speed unchanged and refocuses the
                // entry.
                await MainPageViewModel.Instance.MessageBoxAsync("ERROR", $"Error parsing value {entry.Text}", "", "OK");
                entry.Focus();
            }
        }
    }
}
