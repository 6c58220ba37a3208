/*
 * Backs the boost-by-gear screen, which shows a boost percentage for each of eight gears and an
 * enable switch, and writes them to the vehicle. Showing the "BoostByGear" view reads the enable
 * flag and the per-gear fractions through entries in Feature.FeatureList and turns the fractions
 * into whole percentages. Editing a gear copies its percentage into BoostByGearSetpoint, opens the
 * adjustment panel and swaps the main back command. Saving or pressing back restores that back
 * command. UpdateCommand converts the percentages back to fractions, writes them, and then
 * navigates back.
 */
using Parallax.Models;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace Parallax.ViewModels;

public class BoostByGearViewModel : BaseViewModel
{
    #region Backing Fields
    private bool _boostByGearEnabled;
    private int _boostByGearSetpoint;
    private bool _adjustmentEditIsVisible;
    /// <summary>
    /// Holds the back command that was active before an edit started, so it can be put back when
    /// the edit ends.
    /// </summary>
    private ICommand _previousBackCommand;
    #endregion Backing Fields
    
    public bool BoostByGearEnabled
    {
        get => _boostByGearEnabled;
        set
        {
            if (_boostByGearEnabled != value)
            {
                _boostByGearEnabled = value;
                SafePropertyChanged(nameof(BoostByGearEnabled));
                SafePropertyChanged(nameof(EnableBoostByGearEditing));
            }
        }
    }

    /// <summary>
    /// Editing is only offered while boost by gear is switched off.
    /// </summary>
    public bool EnableBoostByGearEditing => !BoostByGearEnabled;

    public int BoostByGearSetpoint
    {
        get => _boostByGearSetpoint;
        set 
        { 
            if (_boostByGearSetpoint != value) 
            {
                _boostByGearSetpoint = value;
                SafePropertyChanged(nameof(BoostByGearSetpoint));
                SafePropertyChanged(nameof(BoostByGearSetpointString));
            }
        }
    }

    public string BoostByGearSetpointString => $"{BoostByGearSetpoint}%";

    public bool AdjustmentEditIsVisible
    {
        get => _adjustmentEditIsVisible;
        set
        {
            if (_adjustmentEditIsVisible != value)
            {
                _adjustmentEditIsVisible = value;
                SafePropertyChanged(nameof(AdjustmentTitle));
                SafePropertyChanged(nameof(AdjustmentEditIsVisible));
            }
        }
    }

    public string AdjustmentTitle => $"Boost for Gear {CurrentEditingGear}";
    public int CurrentEditingGear { get; set; }

    /// <summary>
    /// Eight gears at 100% by default. List position i holds gear i+1, which the edit and save
    /// commands rely on.
    /// </summary>
    public ObservableCollection<BoostByGearItem> BoostByGearList {get; set;} = new() {
        new BoostByGearItem() { Title = "Gear 1", Gear = 1, Percentage = 100},
        new BoostByGearItem() { Title = "Gear 2", Gear = 2, Percentage = 100 },
        new BoostByGearItem() { Title = "Gear 3", Gear = 3, Percentage = 100 },
        new BoostByGearItem() { Title = "Gear 4", Gear = 4, Percentage = 100 },
        new BoostByGearItem() { Title = "Gear 5", Gear = 5, Percentage = 100 },
        new BoostByGearItem() { Title = "Gear 6", Gear = 6, Percentage = 100 },
        new BoostByGearItem() { Title = "Gear 7", Gear = 7, Percentage = 100 },
        new BoostByGearItem() { Title = "Gear 8", Gear = 8, Percentage = 100 }
    };

    public BoostByGearViewModel() : base()
    {
        OnShowEvent += _onShowEvent;
    }

    protected async void _onShowEvent(object sender, ShowEventArgs showEventArgs)
    {
        if (showEventArgs.ContentViewName.Equals("BoostByGear") && showEventArgs.Showing)
        {
            MainPageViewModel.Instance.AnalyticsTrackEvent("Showing Boost by Gear Screen");

            if (Feature.FeatureList.TryGetValue("BoostByGearEnable", out Feature feature))
            {
                MainPageViewModel.Instance.BusyIndicator = true;

                // The flag is read as an integer, and only 1 counts as enabled.
                var boostByGearEnable = await feature.ReadInt(true, 0);
                BoostByGearEnabled = boostByGearEnable == 1;
                if (Feature.FeatureList.TryGetValue("BoostByGear", out Feature feature2))
                {
                    var gearValues = await feature2.ReadGearBackdownValues();
                    // Bounded by both counts, so a short or long read never indexes past either
                    // list.
                    for (int i = 0; i < BoostByGearList.Count && i < gearValues.Count; i++)
                    {
                        // Fractions become rounded percentages, e.g. 0.854 → 85.
                        BoostByGearList.ElementAt(i).Percentage = (int)Math.Round(gearValues[i] * 100, 0);
                    }
                }

                MainPageViewModel.Instance.BusyIndicator = false;
            }
        }
    }

    public ICommand EditBoostByGearCommand => new Command<int>((int gear) =>
    {
        // Gear numbers are 1-based, so gear 3 maps to list index 2. Out-of-range numbers do
        // nothing.
        if (gear > 0 && gear <= BoostByGearList.Count)
        {
            BoostByGearSetpoint = BoostByGearList[gear-1].Percentage;
            // The value SetBack returns is kept, and the new back action puts it back and closes
            // the panel.
            _previousBackCommand = MainPageViewModel.Instance.SetBack(new Command(() => {
                MainPageViewModel.Instance.SetBack(_previousBackCommand);
                AdjustmentEditIsVisible = false;
            }));
            // Set before the panel becomes visible, because that setter raises AdjustmentTitle,
            // which reads this gear.
            CurrentEditingGear = gear;
            AdjustmentEditIsVisible = true;
        }
    });

    public ICommand SaveBoostByGearCommand => new Command(() =>
    {
        if (CurrentEditingGear > 0 && CurrentEditingGear <= BoostByGearList.Count)
        {
            BoostByGearList[CurrentEditingGear-1].Percentage = BoostByGearSetpoint;
            MainPageViewModel.Instance.SetBack(_previousBackCommand);
            _previousBackCommand = null;
        }
        // The panel closes even when no valid gear is being edited.
        AdjustmentEditIsVisible = false;
    });

    public ICommand UpdateCommand => new Command(async () =>
    {
        if (!MainPageViewModel.Instance.IsDemoMode && Feature.FeatureList.TryGetValue("BoostByGearEnable", out Feature feature))
        {
            MainPageViewModel.Instance.BusyIndicator = true;
            // The enable flag is written before the gear values.
            await feature.WriteInt(BoostByGearEnabled ? 1 : 0, true, 0);
            if (Feature.FeatureList.TryGetValue("BoostByGear", out Feature feature2))
            {
                var gearValues = new List<float>();
                for (int i = 0; i < BoostByGearList.Count; i++)
                {
                    // Percentages go back to fractions, e.g. 85 → 0.85.
                    gearValues.Add(BoostByGearList.ElementAt(i).Percentage / 100f);
                }
                await feature2.WriteGearBackdownValues(gearValues, null);
            }
            MainPageViewModel.Instance.BusyIndicator = false;
        }
        // Navigates back in all cases, including demo mode and when the feature is absent.
        MainViewViewModel.Instance.BackCommand.Execute(this);
    });

    /// <summary>
    /// Raises its own change notifications so a percentage edited in place updates its row in the
    /// list.
    /// </summary>
    public class BoostByGearItem : INotifyPropertyChanged
    {
        private int _percentage;

        public string Title { get; set; }
        public int Gear { get; set; }
        public int Percentage
        {
            get => _percentage;
            set
            {
                if (_percentage != value)
                {
                    _percentage = value;
                    SafePropertyChanged(nameof(Percentage));
                }
            }
        }
        public bool IsEditVisible { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // Copying the handler first keeps an unsubscribe between the null check and the call
            // from causing a null invoke.
            PropertyChangedEventHandler changed = PropertyChanged;
            if (changed == null)
                return;

            changed(this, new PropertyChangedEventArgs(propertyName));
        }
        protected void SafePropertyChanged(string name)
        {
            // Raises the change on the main thread without awaiting it, so the notification can
            // arrive after the setter returns.
            MainThread.InvokeOnMainThreadAsync(() => OnPropertyChanged(name));
        }
    }
}
