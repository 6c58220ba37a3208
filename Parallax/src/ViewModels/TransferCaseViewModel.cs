/*
 * Backs the transfer case ratio screen: it reads the current ratio from the vehicle when the view
 * is shown, lets the user pick a preset or enter a custom ratio, and writes the result back.
 * Ratios travel to and from the TransferCase object as thousandths and are held here as plain
 * floats, e.g. 4100 becomes 4.1. Selection flows through SelectCommand, which both the selector
 * and the custom entry use. A selection of 0 is reserved for opening the custom entry. The button
 * text always reflects the chosen ratio, either as a preset's label or formatted as "x.xx:1".
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Platform;
using Microsoft.Maui.Storage;
using Parallax.Models;
using DrasaRio.Models;

namespace Parallax.ViewModels;

public class TransferCaseViewModel : BaseViewModel
{
    /// <summary>
    /// Points to the most recently constructed instance; the constructor sets it.
    /// </summary>
    public static TransferCaseViewModel Instance;

    private TransferCase _transferCase;

    private double _transferCaseRatio { get; set; }

    /// <summary>
    /// The float is stored as a double and compared as such, and any change also refreshes the
    /// setting binding.
    /// </summary>
    public float TransferCaseRatio
    {
        get { return (float)_transferCaseRatio; }
        set
        {
            if (_transferCaseRatio != value)
            {
                _transferCaseRatio = value;
                SafePropertyChanged("TransferCaseRatio");
                SafePropertyChanged("TransferCaseRatioSetting");
            }
        }
    }

    private string _modRatioButtonText;

    public string ModRatioButtonText
    {
        get => _modRatioButtonText;
        set
        {
            if (_modRatioButtonText != value)
            {
                _modRatioButtonText = value;
                SafePropertyChanged("ModRatioButtonText");
            }
        }
    }

    public ObservableCollection<TransferCaseRatioOption> TransferCaseRatioOptions { get; set; }

    private float _customEntryValue;

    public float CustomEntryValue
    {
        get => _customEntryValue;
        set
        {
            if (_customEntryValue != value)
            {
                _customEntryValue = value;
                SafePropertyChanged("CustomEntryValue");
            }
        }
    }

    /// <summary>
    /// Set by the view so the commands can unfocus it and hide the keyboard.
    /// </summary>
    public Entry CustomEntryControl { get; set; }

    private bool _isSelectorVisible;

    public bool IsSelectorVisible
    {
        get => _isSelectorVisible;
        set
        {
            if (_isSelectorVisible != value)
            {
                _isSelectorVisible = value;
                SafePropertyChanged("IsSelectorVisible");
            }
        }
    }

    private bool _isCustomEntryVisible;

    public bool IsCustomEntryVisible
    {
        get => _isCustomEntryVisible;
        set
        {
            if (_isCustomEntryVisible != value)
            {
                _isCustomEntryVisible = value;
                SafePropertyChanged("IsCustomEntryVisible");
            }
        }
    }

    private float _transferCaseMin;

    /// <summary>
    /// Min and max are only filled from the feature list outside demo mode. Until then they stay 0,
    /// and ValidateEntry clamps to whatever they hold. Their setters raise no change notification.
    /// </summary>
    public float TransferCaseMin
    {
        get => _transferCaseMin;
        set
        {
            if (_transferCaseMin != value)
            {
                _transferCaseMin = value;
            }
        }
    }

    private float _transferCaseMax;

    public float TransferCaseMax
    {
        get => _transferCaseMax;
        set
        {
            if (_transferCaseMax != value)
            {
                _transferCaseMax = value;
            }
        }
    }
    public ICommand ChooseModRatio => new Command<string>((selection) =>
    {
        IsSelectorVisible = true;
    });

    /// <summary>
    /// A selection of 0 is the "Custom" option. It opens the custom entry pre-filled with the
    /// current ratio instead of changing it.
    /// </summary>
    public ICommand SelectCommand => new Command<float>((selection) =>
    {
        if (selection == 0)
        {
            CustomEntryValue = TransferCaseRatio;
            IsCustomEntryVisible = true;
        }
        else
        {
            TransferCaseRatio = selection;

            // Looks for a preset with exactly this value to reuse its label; any other value is
            // formatted, e.g. 3.73 gives "3.73:1".
            var matchingOption = TransferCaseRatioOptions.Where(item => item.Value == selection);
            if (matchingOption.Any())
            {
                ModRatioButtonText = matchingOption.First().DisplayValue;
            }
            else
            {
                ModRatioButtonText = string.Format("{0:0.00}:1", selection);
            }
            
            IsSelectorVisible = false;
        }
    });


    public ICommand CancelCommand => new Command(() =>
    {
        if (CustomEntryControl != null)
        {
            CustomEntryControl.Unfocus();
            CustomEntryControl.HideSoftInputAsync(CancellationToken.None);
        }

        IsCustomEntryVisible = false;
        IsSelectorVisible = false;
    });

    public ICommand CustomEntryCommand => new Command(() =>
    {
        if (CustomEntryControl != null)
        {
            CustomEntryControl.Unfocus();
            CustomEntryControl.HideSoftInputAsync(CancellationToken.None);
        }

        // Routes the typed value through SelectCommand. If the typed value is 0, SelectCommand
        // reopens the entry, the next line then hides it again, and the ratio stays unchanged with
        // the selector still open.
        SelectCommand.Execute(CustomEntryValue);
        IsCustomEntryVisible = false;
    });

    public ICommand UpdateCommand => new Command(async () =>
    {
        // The busy state on entry is saved and restored on every exit path, so an outer busy
        // indicator is not cleared.
        var wasBusy = MainPageViewModel.Instance.BusyIndicator;
        MainPageViewModel.Instance.BusyIndicator = true;

        if(await MainPageViewModel.Instance.ShowFeatureUpdateMessage("TransferCase")) 
        {
            MainPageViewModel.Instance.BusyIndicator = wasBusy;
            return;
        }

        // Only a successful write shows the success dialog and records in preferences that the
        // ratio was modified. A failed write just restores the busy state.
        if (await _transferCase.WriteTransferCase(TransferCaseRatio))
        {
            MainPageViewModel.Instance.BusyIndicator = false;
            await MainPageViewModel.Instance.MessageBoxAsync("SUCCESS",
                "Modification Was Successful", "", "OK", 0, false, Color.FromArgb("#BF8EBA47"));
            Preferences.Set("TransferCaseRatioModified", true);
            Console.WriteLine($"Transfer case ratio changed to {TransferCaseRatio}");
        }

        MainPageViewModel.Instance.BusyIndicator = wasBusy;
    });

    public TransferCaseViewModel()
    {
        Instance = this;

        _transferCase = new TransferCase(Parallax);
        SetTransferCaseOptions();

        Title = "Transfer Case";
        ModRatioButtonText = "Choose Transfer Case Ratio";

        OnShowEvent += TransferCaseViewModel_OnShowEvent;
        OnStateChanged += TransferCaseViewModel_OnStateChanged;
    }

    private Feature _transferCaseFeature;

    /// <summary>
    /// Each time the view is shown, it points the info button at the gear ratio help and reads the
    /// ratio from the vehicle, except in demo mode.
    /// </summary>
    protected async void TransferCaseViewModel_OnShowEvent(object sender, ShowEventArgs showEventArgs)
    {
        if (showEventArgs.ContentViewName.Equals("TransferCase") && showEventArgs.Showing)
        {
            if (MainPageViewModel.Instance != null)
            {
                MainPageViewModel.Instance.InfoCommand = new Command(() =>
                {
                    MainPageViewModel.Instance.ShowInformation(InfoHelpViewModel.Views.TransferCaseGearRatio);
                });
            }
            
            var wasBusy = MainPageViewModel.Instance.BusyIndicator;
            MainPageViewModel.Instance.BusyIndicator = true;
            if (!MainPageViewModel.Instance.IsDemoMode)
            {
                if (Feature.FeatureList.ContainsKey("TransferCase"))
                {
                    _transferCaseFeature = Feature.FeatureList["TransferCase"];
                    // Feature limits are stored in thousandths and scaled to ratio units, e.g.
                    // 2500 becomes 2.5.
                    TransferCaseMin = _transferCaseFeature.Minimum * .001f;
                    TransferCaseMax = _transferCaseFeature.Maximum * .001f;
                }

                var transferCaseRatioResult = await _transferCase.ReadTransferCase();
                var value = transferCaseRatioResult * .001f;
                // Exact float equality decides whether the read value maps to a preset label or is
                // formatted as "x.xx:1"; the ratio is set either way.
                var matchingOption = TransferCaseRatioOptions.Where(item => item.Value == value);
                if (matchingOption.Any())
                {
                    TransferCaseRatio = value;

                    ModRatioButtonText = matchingOption.First().DisplayValue.ToString();
                }
                else
                {
                    TransferCaseRatio = value;
                    ModRatioButtonText = string.Format("{0:0.00}:1", value);
                }
            }

            MainPageViewModel.Instance.BusyIndicator = wasBusy;
        }
    }

    void TransferCaseViewModel_OnStateChanged(object sender, BleStatusChangedArgs e)
    {
    }


    protected void SetTransferCaseOptions()
    {
        // Presets pair a ratio with its value in thousandths. The last entry, with value 0, is the
        // "Custom" choice.
        TransferCaseRatioOptions = new ObservableCollection<TransferCaseRatioOption>
        {
            new() { Index = "0", CompareValue = 2720, Value = 2.72f },
            new() { Index = "1", CompareValue = 3000, Value = 3.0f },
            new() { Index = "2", CompareValue = 3800, Value = 3.8f },
            new() { Index = "3", CompareValue = 4000, Value = 4.0f },
            new() { Index = "4", CompareValue = 4100, Value = 4.1f },
            new() { Index = "5", CompareValue = 4300, Value = 4.3f },
            new() { Index = "6", CompareValue = 5000, Value = 5.0f },
            new() { Index = "7", CompareValue = 0, Value = 0.0f },

        };

        SafePropertyChanged("TransferCaseRatioOptions");
    }

    /// <summary>
    /// Accepts text that parses as a float. Out-of-range values are clamped and the entry is
    /// refocused, e.g. with bounds 2.0 and 5.0, "7" shows an error and becomes "5".
    /// </summary>
    public async void ValidateEntry(Entry entry)
    {
        float tempValue;
        if (float.TryParse(entry.Text, out tempValue))
        {
            float zeroValue = TransferCaseMin;
            float thirtyValue = TransferCaseMax;
            
            if (tempValue < zeroValue || tempValue > thirtyValue)
            {
                await MainPageViewModel.Instance.MessageBoxAsync("ERROR",
                    $"Transfer Case Ratio value must be between {zeroValue} and {thirtyValue}");
                if (tempValue < zeroValue)
                    tempValue = zeroValue;
                if (tempValue > thirtyValue)
                    tempValue = thirtyValue;
                entry.Text = $"{tempValue}";
                entry.Focus();
            }
        }
        else
        {
            await MainPageViewModel.Instance.MessageBoxAsync("ERROR",
                $"Error parsing value {tempValue}");
            entry.Focus();
        }
    }

    /// <summary>
    /// One selector row; DisplayValue renders the ratio as "x.xx:1", or "Custom" when the value is
    /// 0.
    /// </summary>
    public class TransferCaseRatioOption
    {
        public string Index { get; set; }
        public int CompareValue { get; set; }

        private float _value;

        public string DisplayValue
        {
            get
            {
                if (Value != 0.0)
                {
                    return string.Format("{0:0.00}:1", Value);
                }

                return "Custom";
            }
        }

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
    };
}
