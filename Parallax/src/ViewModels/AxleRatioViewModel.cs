/*
 * Drives the axle gear ratio screen, which reads the stock and modified ratios from the vehicle,
 * lets the user pick new ones from a list or type a custom value, and writes both back. Showing
 * the "AxleRatio" view triggers a read through the AxleRatio model, and the number of values
 * returned decides whether the stock ratio is shown at all. The picker is shared by both ratios:
 * SelectorTypeIsStock records which ratio is being chosen and rebuilds the option list. The
 * layout, texts and update button are derived from StockValue, ModifiedValue and ShowStock, so
 * their setters raise change notifications for every dependent property.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Parallax.Models;

namespace Parallax.ViewModels;

public class AxleRatioViewModel : BaseViewModel
{
    #region Backing Fields
    private bool _isSelectorVisible;
    private bool _isCustomEntryVisible;
    private bool _selectorTypeIsStock;
    /// <summary>
    /// Zero means "not chosen yet"; the IsSet properties and button texts rely on that.
    /// </summary>
    private float _stockValue;
    private float _modifiedValue;
    private Parallax.Models.AxleRatio _axleRatio;
    #endregion Backing Fields
    #region UIProperties

    public Entry CustomEntryControl { get; set; }

    public bool IsSelectorVisible
    {
        get => _isSelectorVisible;
        set 
        {
            if (_isSelectorVisible != value)
            {
                _isSelectorVisible = value;
                SafePropertyChanged(nameof(IsSelectorVisible));
            }
        } 
    }

    public bool IsCustomEntryVisible
    {
        get => _isCustomEntryVisible;
        set
        {
            if (_isCustomEntryVisible != value)
            {
                _isCustomEntryVisible = value;
                SafePropertyChanged(nameof(IsCustomEntryVisible));
            }
        }
    }

    public bool SelectorTypeIsStock
    {
        get => _selectorTypeIsStock; 
        set
        {
            if (_selectorTypeIsStock != value)
            {
                _selectorTypeIsStock = value;
                SetAxleRatioOptions();
            }
        }
    }

    public bool SelectorTypeIsNotStock
    {
        get => !SelectorTypeIsStock;
    }

    /// <summary>
    /// Replaced with a new instance by SetAxleRatioOptions rather than edited in place, so a
    /// notification is raised on replacement.
    /// </summary>
    public ObservableCollection<AxleRatioOption> AxleRatioOptions { get; set; }

    public float CustomEntryValue { get; set; }

    public string StockButtonText
    {
        // F2 formatting gives, for example, 3.55 → "Stock 3.55".
        get => StockValueIsSet ? $"Stock {StockValue:F2}" : "CHOOSE STOCK AXLE GEAR RATIO";
    }

    public string ModifiedButtonText
    {
        get 
        {
            if (ModifiedValueIsSet)
            {
                // The "Modified" prefix is only needed to tell the two values apart when the stock
                // value is also on screen.
                return ShowStock ? $"Modified {ModifiedValue:F2}" : $"{ModifiedValue:F2}";
            }
            else
            {
                return "CHOOSE MODIFIED AXLE GEAR RATIO";
            }
        }
    }

    public string InstructionText
    {
        // Picks one of three messages by progress: both ratios chosen, only stock chosen, or
        // nothing chosen yet.
        get => StockAndModifiedValuesAreSet ? "You must physically install the indicated gears for this to work properly." 
                                            : StockValueIsSet ? "Enter the modified gear ratio." 
                                                              : "Enter the stock gear ratio first then the modified gear ratio.";
    }

    public float StockValue
    {
        get => _stockValue;
        set
        {
            if (_stockValue != value)
            {
                _stockValue = value;
                SafePropertyChanged(nameof(StockValue));
                SafePropertyChanged(nameof(StockValueIsSet));
                SafePropertyChanged(nameof(StockButtonText));
                // The combined and layout-dependent properties are raised here as well, since
                // their getters read this value.
                SafePropertyChanged(nameof(StockAndModifiedValuesAreSet));
                SafePropertyChanged(nameof(UpdateButtonColumnWidth));
                SafePropertyChanged(nameof(InstructionText));
            }
        }
    }

    public bool StockValueIsSet
    {
        // When the stock ratio is hidden it counts as set, so only the modified ratio has to be
        // chosen before the update is allowed.
        get => StockValue != 0 || !ShowStock;
    }

    public float ModifiedValue
    {
        get => _modifiedValue;
        set
        {
            if (_modifiedValue != value)
            {
                _modifiedValue = value;
                SafePropertyChanged(nameof(ModifiedValue));
                SafePropertyChanged(nameof(ModifiedValueIsSet));
                SafePropertyChanged(nameof(ModifiedButtonText));
                SafePropertyChanged(nameof(StockAndModifiedValuesAreSet));
                SafePropertyChanged(nameof(UpdateButtonColumnWidth));
                SafePropertyChanged(nameof(InstructionText));
            }
        }
    }

    public bool ModifiedValueIsSet
    {
        get => ModifiedValue != 0;
    }

    public bool StockAndModifiedValuesAreSet
    {
        get => StockValueIsSet && ModifiedValueIsSet;
    }

    public int UpdateButtonColumnWidth
    {
        get
        {
            // A width of 0 collapses the update button's column until both ratios are known.
            return StockAndModifiedValuesAreSet ? 200 : 0;
        }
    }

    #endregion

    public AxleRatioViewModel() : base()
    {
        _axleRatio = new Parallax.Models.AxleRatio(Parallax);
        // SelectorTypeIsStock starts false here, so the initial list is the full modified list.
        SetAxleRatioOptions();
        Title = "Axle Ratio";
        OnShowEvent += AxleRatioViewModel_OnShowEvent;
    }

    public bool ShowStock { get; set; }

    public bool ShowUpdateButton
    {
        // Without the stock row the update button is always available; with it, both ratios must
        // be chosen first.
        get => ShowStock ? StockAndModifiedValuesAreSet : true;
    }

    public int ModRowIndex
    {
        // Grid rows move down by two when the stock row is present, e.g. the modified row goes
        // from 0 to 2.
        get => ShowStock ? 2 : 0;
    }

    public int UpdateRowIndex
    {
        get => ShowStock ? 3 : 1;
    }

    public Color ModifiedBackgroundColor { get; set; }

    /// <summary>
    /// Runs for every show event but only acts when the "AxleRatio" view is being shown. It is
    /// async void because it is an event handler.
    /// </summary>
    protected async void AxleRatioViewModel_OnShowEvent(object sender, ShowEventArgs showEventArgs)
    {
        if (showEventArgs.ContentViewName.Equals("AxleRatio") && showEventArgs.Showing)
        {
            if (MainPageViewModel.Instance != null)
            {
                MainPageViewModel.Instance.InfoCommand = new Command(() => MainPageViewModel.Instance.ShowInformation(InfoHelpViewModel.Views.AxleGearRatio));
            }

            if (!MainPageViewModel.Instance.IsDemoMode)
            {
                MainPageViewModel.Instance.BusyIndicator = true;
                List<float> gearRatios = await _axleRatio.ReadAxleRatio();
                // The read returns either two values (stock, modified) or one (modified only);
                // anything else leaves both values unchanged.
                if (gearRatios.Count > 1)
                {
                    // we know if there are 2 elements, the stock and modified values are defined
                    // if it's only one, we don't report the stock value to the user but the modified gratio is in the ECU
                    ShowStock = true;
                    StockValue = gearRatios[0];
                    ModifiedValue = gearRatios[1];
                    // ShowStock is a plain auto-property, so its dependents are raised by hand.
                    SafePropertyChanged(nameof(ShowStock));
                    SafePropertyChanged("ModRows");
                    SafePropertyChanged(nameof(ModRowIndex));
                    SafePropertyChanged(nameof(UpdateRowIndex));
                }
                else if (gearRatios.Count == 1)
                {
                    ModifiedValue = gearRatios[0];
                }
                MainPageViewModel.Instance.BusyIndicator = false;
            }
        }
        return;
    }

    /// <summary>
    /// One entry in the ratio picker. A Value of 0 marks the custom-entry item.
    /// </summary>
    public class AxleRatioOption
    {
        private float _value;

        public AxleRatioOption() { }
        public string Index { get; set; }
        public int CompareValue { get; set; }
        public float Value 
        { 
            get { return _value; }
            set 
            {
                if (_value != value)
                {
                    _value = value;
                } 
            }
        }

        public string DisplayValue
        {
            // For example, 3.55 → "3.55:1", and 0 → "Custom".
            get => _value != 0 ? $"{_value:0.00}:1" : "Custom";
        }
    }

    #region Commands
    public ICommand ChooseAxleGearRatioCommand
    {
        // A new command is created on each get. Any parameter other than "MODIFIED" selects stock
        // mode.
        get => new Command<string>((string selection) =>
        {
            SelectorTypeIsStock = selection != "MODIFIED"; // default is stock, if you click modified switch it off
            IsSelectorVisible = true;
        });
    }

    public ICommand SelectCommand
    {
        get => new Command<float>((float selection) =>
        {
            // 0 is the custom item's value: the custom entry box opens and the picker stays
            // visible.
            if (selection == 0) //"CustomEntry"
            {
                IsCustomEntryVisible = true;
                return;
            }
            else if (SelectorTypeIsStock)
            {
                StockValue = selection;
            }
            else
            {
                ModifiedValue = selection;
            }
            IsSelectorVisible = false;
        });
    }
    public ICommand CancelCommand
    {
        get => new Command(() =>
        {
            if (CustomEntryControl != null)
            {
                CustomEntryControl.Unfocus();
                // The returned task is not awaited, so the overlays are hidden straight away.
                CustomEntryControl.HideSoftInputAsync(new CancellationToken());
            }
            IsCustomEntryVisible = false;
            IsSelectorVisible = false;
        });
    }

    public ICommand CustomEntryCommand
    {
        get => new Command(() =>
        {
            // Routes the typed value through SelectCommand so it lands in the stock or modified
            // ratio by the current mode. A typed 0 reopens the custom entry, which the line below
            // then hides again, so the picker stays open.
            SelectCommand.Execute(CustomEntryValue);
            if (CustomEntryControl != null)
            {
                CustomEntryControl.Unfocus();
                CustomEntryControl.HideSoftInputAsync(new CancellationToken());
            }
            IsCustomEntryVisible = false;
        });
    }

    public ICommand UpdateCommand
    {
        get => new Command(async () => {
            MainPageViewModel.Instance.BusyIndicator = true;
            if (MainPageViewModel.Instance.IsDemoMode)
            {
                // Demo mode only pauses; nothing is written.
                await Task.Delay(1000);
            }
            else
            {
                // A true result aborts the write, and the busy indicator is cleared before
                // returning.
                if (await MainPageViewModel.Instance.ShowFeatureUpdateMessage("AxleRatio"))
                {
                    MainPageViewModel.Instance.BusyIndicator = false;
                    return;
                }
                if (await _axleRatio.WriteAxleRatio(StockValue, ModifiedValue))
                {
                    MainPageViewModel.Instance.BusyIndicator = false;
                    await MainPageViewModel.Instance.MessageBoxAsync("SUCCESS", "Modification Was Successful", "", "OK", 0, false, Color.FromArgb("#BF8EBA47"));
                    ModifiedBackgroundColor = Color.FromArgb("#BF8EBA47");
                    SafePropertyChanged(nameof(ModifiedBackgroundColor));
                    // The stored flag makes SetAxleRatioOptions pick the modified background
                    // colour on later visits.
                    Preferences.Set("AxleRatioModified", true);
                }
                else
                {
                    MainPageViewModel.Instance.BusyIndicator = false;
                    await MainPageViewModel.Instance.MessageBoxAsync("ERROR", "Axle Ratio Modification Was Not Successful");
                }
            }
            // Reached in every path except the early return, so the indicator is cleared even
            // after the demo delay.
            MainPageViewModel.Instance.BusyIndicator = false;
        });
    }
    #endregion Commands

    /// <summary>
    /// Stock mode leaves out 3.07, 3.73, 4.56 and 5.13, which gives four stock ratios plus the
    /// custom item, against eight ratios plus custom in modified mode. The background colour is
    /// also refreshed here from the stored preference.
    /// </summary>
    protected void SetAxleRatioOptions()
    {
        AxleRatioOptions = new ObservableCollection<AxleRatioOption>();

        if (!SelectorTypeIsStock) AxleRatioOptions.Add(new AxleRatioOption() { Index = "0", CompareValue = 0, Value = 3.07f });
        AxleRatioOptions.Add(new AxleRatioOption() { Index = "1", CompareValue = 0, Value = 3.31f });
        AxleRatioOptions.Add(new AxleRatioOption() { Index = "2", CompareValue = 0, Value = 3.55f });
        if (!SelectorTypeIsStock) AxleRatioOptions.Add(new AxleRatioOption() { Index = "3", CompareValue = 0, Value = 3.73f });
        AxleRatioOptions.Add(new AxleRatioOption() { Index = "4", CompareValue = 0, Value = 4.1f });
        AxleRatioOptions.Add(new AxleRatioOption() { Index = "5", CompareValue = 0, Value = 4.3f });
        if (!SelectorTypeIsStock) AxleRatioOptions.Add(new AxleRatioOption() { Index = "6", CompareValue = 0, Value = 4.56f });
        if (!SelectorTypeIsStock) AxleRatioOptions.Add(new AxleRatioOption() { Index = "7", CompareValue = 0, Value = 5.13f });
        AxleRatioOptions.Add(new AxleRatioOption() { Index = "8", CompareValue = 0, Value = 0 });  // For custom
        ModifiedBackgroundColor = Preferences.Get("AxleRatioModified", false) ? Color.FromArgb("#BF8EBA47") : Color.FromArgb("#BF414C4E");
        SafePropertyChanged(nameof(AxleRatioOptions));
        SafePropertyChanged(nameof(ModifiedBackgroundColor));
    }
}

/// <summary>
/// Carries the view name and showing flag that each view model's show handler filters on.
/// </summary>
public class ShowEventArgs : EventArgs
{
    public string ContentViewName { get; set; }
    public bool Showing { get; set; }
}
