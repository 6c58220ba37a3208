/*
 * Holds the turbo timer screen state: two on/off flags, an EGT threshold and a time threshold,
 * held in the device as four features. When the "TurboTimer" view is shown, the values are read in
 * the background and cached, and the two flags are folded into one SetpointType. The type
 * selector, the color, opacity and enabled properties, and the threshold entry all hang off
 * SetpointType and the threshold fields. UpdateCommand writes the four values back in a fixed
 * order, and only works after a show event has found all four features. ValidateEntry checks typed
 * thresholds against feature limits, or against fixed ranges when a feature is absent.
 */
namespace Parallax.ViewModels;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.ApplicationModel;
using TelviRen;
using System.Threading.Tasks;
using System.Windows.Input;

/// <summary>
/// A class for the user interface view model state
/// </summary>
public class TurboTimerViewModel : BaseViewModel
{
    /// <summary>
    /// Whole units, copied from the device's float value; the setter neither clamps nor rounds it.
    /// </summary>
    private int _timeThreshold;
    /// <summary>
    /// Starts true, so the slider follows EGTThreshold until something turns it off.
    /// </summary>
    private bool _egtThresholdSliderConnected = true;
    private int _egtThreshold;

    /// <summary>
    /// Left at default(SetpointTypes), which is OFF, until the show-event read or a command sets
    /// it.
    /// </summary>
    private SetpointTypes _setpointType;

    /// <summary>
    /// Cached by the show-event read; UpdateCommand does nothing while any of the four is still
    /// null.
    /// </summary>
    protected Parallax.Models.Feature _featureEGTEnable = null;
    protected Parallax.Models.Feature _featureTimeEnable = null;
    protected Parallax.Models.Feature _featureEGTThreshold = null;
    protected Parallax.Models.Feature _featureTimeThreshold = null;


    /// <summary>
    /// Points at the most recently constructed view model; each constructor call replaces it.
    /// </summary>
    public static TurboTimerViewModel Instance = null;


    /// <summary>
    /// The lowest allowed EGT threshold value
    /// </summary>
    public int EGTMinimum
    {
        get
        {
            // Lower bound that the EGTThreshold setter clamps to.
            return 250;
        }
    }

    /// <summary>
    /// The highest allowed EGT threshold value
    /// </summary>
    public int EGTMaximum
    {
        get
        {
            // Upper bound that the EGTThreshold setter clamps to.
            return 1000;
        }
    }


    public int TimeThreshold
    {
        get { return _timeThreshold; }
        set
        {
            // Notifies only on a real change, so setting the value it already holds raises no
            // event.
            if (_timeThreshold != value)
            {
                _timeThreshold = value;
                SafePropertyChanged();
            }
        }
    }

    /// <summary>
    /// A property indicating the flag status of the EGT slider control
    /// </summary>
    public bool EGTThresholdSliderConnected
    {
        get { return _egtThresholdSliderConnected; }
        set 
        { 
            // Raises no event for itself, only for the two threshold properties, so bound views
            // re-read them and the slider switches between the live value and 0.
            _egtThresholdSliderConnected = value;
            SafePropertyChanged("EGTThreshold");
            SafePropertyChanged("EGTThresholdSlider");
        }
    }

    public int EGTThreshold
    {
        get { return _egtThreshold; }
        set
        {
            // The test runs against the raw value, before clamping. With 1000 stored, setting 1200
            // passes the test, is clamped back to 1000, and still raises both notifications.
            if (_egtThreshold != value)
            {
                _egtThreshold = value;

                if (_egtThreshold < EGTMinimum)
                {
                    _egtThreshold = EGTMinimum;
                }
                else if (_egtThreshold > EGTMaximum)
                {
                    _egtThreshold = EGTMaximum;
                }

                SafePropertyChanged();
                // The slider property is computed from this one, so it has to be re-announced here
                // as well.
                SafePropertyChanged("EGTThresholdSlider");
            }
        }
    }


    public int EGTThresholdSlider
    {
        get {

            // While disconnected the slider reads 0 and ignores writes, so dragging it cannot
            // change the threshold.
            if (EGTThresholdSliderConnected == true)
            {
                return EGTThreshold;
            }
            else
            {
                return 0;
            }
        }
        set
        {
            if (EGTThresholdSliderConnected == true)
            {
                // Goes through the EGTThreshold setter, so slider values outside 250..1000 are
                // clamped too.
                EGTThreshold = value;
            }
        }
    }

    public SetpointTypes SetpointType
    {
        get { return _setpointType; }
        set
        {
            // Every property below is computed from this field and has no backing field of its
            // own, so each is notified by hand here.
            _setpointType = value;
            SafePropertyChanged();

            // Update the custom checkbox properties for type selection
            SafePropertyChanged("EGTBackgroundColor");
            SafePropertyChanged("TIMEBackgroundColor");
            SafePropertyChanged("BOTHBackgroundColor");
            SafePropertyChanged("OFFBackgroundColor");
            SafePropertyChanged("EGTTextColor");
            SafePropertyChanged("TIMETextColor");
            SafePropertyChanged("BOTHTextColor");
            SafePropertyChanged("OFFTextColor");
            SafePropertyChanged("EGTOpacity");
            SafePropertyChanged("TimeOpacity");
            SafePropertyChanged("EGTEnabled");
            SafePropertyChanged("TimeEnabled");
        }
    }

    public Color EGTBackgroundColor
    {
        get
        {
            // The chosen button gets a white background and the rest get the brand color; the text
            // color getters below invert this, so label and fill always contrast.
            if (SetpointType == SetpointTypes.EGT)
            {
                return Colors.White;
            }
            else
            {
                return (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor");
            }
        }
    }

    public Color TIMEBackgroundColor
    {
        get
        {
            if (SetpointType == SetpointTypes.TIME)
            {
                return Colors.White;
            }
            else
            {
                return (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor");
            }
        }
    }

    public Color BOTHBackgroundColor
    {
        get
        {
            if (SetpointType == SetpointTypes.BOTH)
            {
                return Colors.White;
            }
            else
            {
                return (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor");
            }
        }
    }

    public Color OFFBackgroundColor
    {
        get
        {
            if (SetpointType == SetpointTypes.OFF)
            {
                return Colors.White;
            }
            else
            {
                return (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor");
            }
        }
    }


    /// <summary>
    /// Brand-colored text on the chosen (white) button and white text on the others.
    /// </summary>
    public Color EGTTextColor
    {
        get
        {
            if (SetpointType == SetpointTypes.EGT)
            {
                return (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor");
            }
            else
            {
                return Colors.White;
            }
        }
    }

    public Color TIMETextColor
    {
        get
        {
            if (SetpointType == SetpointTypes.TIME)
            {
                return (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor");
            }
            else
            {
                return Colors.White;
            }
        }
    }
    public Color BOTHTextColor
    {
        get
        {
            if (SetpointType == SetpointTypes.BOTH)
            {
                return (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor");
            }
            else
            {
                return Colors.White;
            }
        }
    }

    public Color OFFTextColor
    {
        get
        {
            if (SetpointType == SetpointTypes.OFF)
            {
                return (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor");
            }
            else
            {
                return Colors.White;
            }
        }
    }

    public float EGTOpacity
    {
        get
        {
            // Dims the EGT controls to 25% unless the mode is EGT or BOTH; TimeOpacity mirrors
            // this for TIME or BOTH.
            float result = 0.25f;

            if ((SetpointType == SetpointTypes.BOTH) || (SetpointType == SetpointTypes.EGT))
            {
                result = 1.0f;
            }

            return result;
        }
    }

    public float TimeOpacity
    {
        get
        {
            float result = 0.25f;

            if ((SetpointType == SetpointTypes.BOTH) || (SetpointType == SetpointTypes.TIME))
            {
                result = 1.0f;
            }

            return result;
        }
    }

    public bool EGTEnabled
    {
        get
        {
            // True only for EGT or BOTH. UpdateCommand writes this as the EGT enable flag, so the
            // mode chosen on screen decides what the device receives.
            bool result = false;

            if ((SetpointType == SetpointTypes.BOTH) || (SetpointType == SetpointTypes.EGT))
            {
                result = true;
            }

            return result;
        }
    }

    public bool TimeEnabled
    {
        get
        {
            // True only for TIME or BOTH, and written by UpdateCommand as the time enable flag.
            bool result = false;

            if ((SetpointType == SetpointTypes.BOTH) || (SetpointType == SetpointTypes.TIME))
            {
                result = true;
            }

            return result;
        }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TurboTimerViewModel"/> class
    /// This is the default constructor.
    /// </summary>
    public TurboTimerViewModel()
    {
        Instance = this;

        // OnShowEvent comes from the base view model; the device read happens only when it fires
        // for this view.
        OnShowEvent += onShowEvent;
    }

    /// <summary>
    /// This function is run when the show content event is complete
    /// </summary>
    /// <param name="sender">The sender object raising the event</param>
    /// <param name="showEventArgs">The parameter arguments passed in with the event</param>
    protected void onShowEvent(object sender, ShowEventArgs showEventArgs)
    {
        if ((showEventArgs.ContentViewName == "TurboTimer") && (showEventArgs.Showing == true))
        {
            // Points the shared info button at this screen's help while the turbo timer view is
            // showing.
            if (MainPageViewModel.Instance != null)
            {
                MainPageViewModel.Instance.InfoCommand = new Command(() => { MainPageViewModel.Instance.ShowInformation(InfoHelpViewModel.Views.TurboTimer); });
            }

            // Runs off the caller's thread, so the show event returns before any device read
            // finishes, and the property setters below run on the worker thread.
            Task.Run(async () =>
            {
                int result = 0;

                // All four features are required; if any is missing nothing is read, the cached
                // fields stay null, and UpdateCommand stays inert.
                if ((global::Parallax.Models.Feature.FeatureList != null) && (
                    global::Parallax.Models.Feature.FeatureList.ContainsKey("TTEGTEnable")) && 
                    (global::Parallax.Models.Feature.FeatureList.ContainsKey("TTTimeEnable")) && 
                    (global::Parallax.Models.Feature.FeatureList.ContainsKey("TTEGTThreshold")) && 
                    (global::Parallax.Models.Feature.FeatureList.ContainsKey("TTTimeThreshold")))
                {
                    _featureEGTEnable = global::Parallax.Models.Feature.FeatureList["TTEGTEnable"];
                    _featureTimeEnable = global::Parallax.Models.Feature.FeatureList["TTTimeEnable"];
                    _featureEGTThreshold = global::Parallax.Models.Feature.FeatureList["TTEGTThreshold"];
                    _featureTimeThreshold = global::Parallax.Models.Feature.FeatureList["TTTimeThreshold"];

                    result = await _featureEGTEnable.ReadInt(true, 0);

                    // Only a stored 1 counts as enabled; 0 and any other value mean disabled.
                    bool egtEnabled = result == 1;

                    result = await _featureTimeEnable.ReadInt(true, 0);

                    bool timeEnabled = result == 1;

                    float egtThreshold = await _featureEGTThreshold.ReadFloat(true);

                    // The cast drops the fraction, so 650.9 becomes 650, which the setter then
                    // clamps to 250..1000.
                    EGTThreshold = (int)egtThreshold;

                    float timeThreshold = await _featureTimeThreshold.ReadFloat(true);

                    // Truncated the same way, with no clamping, so 7.8 becomes 7.
                    TimeThreshold = (int)timeThreshold;

                    // Flag pairs map as (1,1) to BOTH, (1,0) to EGT, (0,1) to TIME and (0,0) to
                    // OFF. This is the inverse of the EGTEnabled and TimeEnabled getters used when
                    // writing.
                    if (egtEnabled && timeEnabled)
                    {
                        SetpointType = SetpointTypes.BOTH;
                    }
                    else if (egtEnabled && (timeEnabled == false))
                    {
                        SetpointType = SetpointTypes.EGT;
                    }
                    else if ((egtEnabled == false) && timeEnabled)
                    {
                        SetpointType = SetpointTypes.TIME;
                    }
                    else
                    {
                        SetpointType = SetpointTypes.OFF;
                    }
                }
            });
        }
    }

    /// <summary>
    /// The command for selecting the setpoint type
    /// </summary>
    public ICommand SetpointTypeCommand
    {
        get
        {
            // A new command object is built on each get. The parameter is expected to be one of
            // the four mode strings; any other string leaves the mode unchanged.
            return new Command<object>(
                (type) =>
                {
                    string typeString = (string)type;

                    switch (typeString)
                    {
                        case "EGT":
                            SetpointType = SetpointTypes.EGT;
                            break;
                        case "TIME":
                            SetpointType = SetpointTypes.TIME;
                            break;
                        case "BOTH":
                            SetpointType = SetpointTypes.BOTH;
                            break;
                        case "OFF":
                            SetpointType = SetpointTypes.OFF;
                            break;
                        default:
                            break;
                    }
                });
        }
    }


    /// <summary>
    /// The command to decrement or increment the EGT threshold value
    /// </summary>
    public ICommand ChangeValueCommand
    {
        get
        {
            return new Command<object>(
                (direction) =>
                {
                    // Only "-" and "+" have an effect. Each steps by one through the clamping
                    // setter, so "+" at 1000 stays at 1000.
                    if (direction is string)
                    {
                        string currentDirection = direction as string;

                        switch (currentDirection)
                        {
                            case "-":
                                EGTThreshold = EGTThreshold - 1;
                                break;
                            case "+":
                                EGTThreshold = EGTThreshold + 1;
                                break;
                        }
                    }

                }
);
        }
    }

    /// <summary>
    /// The command for writing the turbo timer settings to the device
    /// </summary>
    public ICommand UpdateCommand
    {
        get
        {
            return new Command(
                () =>
                {
                    // Requires the features cached by the show-event read; before that read
                    // succeeds the button does nothing.
                    if ((_featureEGTEnable != null) && (_featureEGTThreshold != null) &&
                        (_featureTimeEnable != null) && (_featureTimeThreshold != null) ) 
                    {
                        Task.Run(async () =>
                        {
                            // When this call returns true the method stops at once and writes
                            // nothing.
                            bool result = await MainPageViewModel.Instance.ShowFeatureUpdateMessage("TurboTimer");

                            if (result == true)
                            {
                                return;
                            }

                            // Each enable flag is read just before it is written.
                            await _featureEGTEnable.ReadInt(true, 0);

                            // The writes form a chain: each runs only if the one before returned
                            // true, so a failure partway can leave the device with some values new
                            // and some old. The success box appears only after all four writes
                            // succeed.
                            result = await _featureEGTEnable.WriteInt(EGTEnabled ? 1 : 0, true, 0);

                            if (result == true)
                            {
                                await _featureTimeEnable.ReadInt(true, 0);

                                result = await _featureTimeEnable.WriteInt(TimeEnabled ? 1 : 0, true, 0);

                                if (result == true)
                                {
                                    // Both thresholds are held as ints and go to the device as
                                    // floats, so 650 is written as 650.0.
                                    result = await _featureEGTThreshold.WriteFloat(EGTThreshold, true);

                                    if (result == true)
                                    {
                                        result = await _featureTimeThreshold.WriteFloat(TimeThreshold, true);

                                        if (result == true)
                                        {
                                            await MainPageViewModel.Instance.MessageBoxAsync("SUCCESS", "Values updated successfully", "", "OK", 0, false, Colors.DarkOliveGreen, null);
                                        }
                                    }
                                }
                            }
                        });
                    }
                });
        }
    }


    /// <summary>
    /// Being async void, callers cannot await it, and an error inside does not reach them.
    /// </summary>
    public async void ValidateEntry(string name, Entry entry)
    {
        float value;

        if (float.TryParse(entry.Text, out value) == true)
        {
            // A name matching neither case keeps min and max at 0, so any value other than 0 is
            // rejected and reset to 0.
            float min = 0.0f;
            float max = 0.0f;

            if (name == "Time Threshold")
            {
                // Fallback range, used only when the feature list has no TTTimeThreshold entry to
                // supply limits.
                min = 2.0f;
                max = 14.0f;

                if ((global::Parallax.Models.Feature.FeatureList != null) && (global::Parallax.Models.Feature.FeatureList.ContainsKey("TTTimeThreshold")))
                            {
                    min = global::Parallax.Models.Feature.FeatureList["TTTimeThreshold"].Minimum;
                    max = global::Parallax.Models.Feature.FeatureList["TTTimeThreshold"].Maximum;
                }
            }
            else if (name == "EGT Threshold")
            {
                // Fallback EGT range, replaced by the feature's own limits whenever TTEGTThreshold
                // is present.
                min = 249.0f;
                max = 999.0f;

                if ((global::Parallax.Models.Feature.FeatureList != null) && (global::Parallax.Models.Feature.FeatureList.ContainsKey("TTEGTThreshold")))
                            {
                    min = global::Parallax.Models.Feature.FeatureList["TTEGTThreshold"].Minimum;
                    max = global::Parallax.Models.Feature.FeatureList["TTEGTThreshold"].Maximum;
                }
            }

            // Example with the fallback EGT range: "1200" shows the range message, is clamped to
            // 999, the entry text becomes "999", and focus returns to the entry. An in-range value
            // leaves the entry untouched.
            if ((value < min) || (value > max))
            {
                await MainPageViewModel.Instance.MessageBoxAsync("ERROR", $"{name} value must be between {min} and {max}", "", "OK", 0, false, null, null);

                if (value < min)
                {
                    value = min;
                }
                if (value > max)
                {
                    value = max;
                }

                entry.Text = value.ToString();

                entry.Focus();
            }
        }
        else
        {
            // On a parse failure the bad text stays in place and focus moves back to the entry for
            // the user to fix it.
            await MainPageViewModel.Instance.MessageBoxAsync("ERROR", $"Error parsing value {entry.Text}", "", "OK", 0, false, null, null);

            entry.Focus();
        }
    }

    /// <summary>
    /// Defines the types of valid setpoints
    /// </summary>
    public enum SetpointTypes
    { 
        /// <summary>
        /// OFF comes first, so it is the zero value and the initial mode.
        /// </summary>
        OFF,
        EGT,
        TIME,
        BOTH
    }
}
