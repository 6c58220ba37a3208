/*
 * Lets the user view and edit a stock and a modified tire size, switch the display units, and
 * write both sizes to the connected unit through the TireSize model object built in the
 * constructor. The unit choice is stored in Preferences under "TireSizeUnits" and reapplied on
 * construction and each time the "TireSize" view is shown. On show, the handler derives size
 * limits from the feature list once, reads the current sizes from the unit (or uses fixed limits
 * in demo mode), and picks which entry fields to show. The step commands move sizes by
 * TIRE_SIZE_STEP, the size setters clamp to the limits, and UpdateCommand writes the sizes unless
 * in demo mode.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Devices;
using Parallax.Helpers;
using Parallax.Models;
using TelviRen.Models;
using System;
using System.Collections.Generic;
using System.Windows.Input;
using static Parallax.Models.Feature;

namespace Parallax.ViewModels
{
    public class TireSizeViewModel : BaseViewModel
    {
        /// <summary>
        /// Created in the constructor; every unit-dependent getter and command dereferences it, so
        /// it must exist before TireUnitsSetting is first read or set.
        /// </summary>
        Parallax.Models.TireSize? _tireSizeCommunicator = null;

        /// <summary>
        /// The getter maps the model's units to a string, and any type other than KMM reads as
        /// "MIFT". The setter parses the string, updates the model, refreshes the size strings,
        /// title and all four colour properties, then persists the choice.
        /// </summary>
        public string TireUnitsSetting
        {
            get
            {
                if (_tireSizeCommunicator.TireUnits == Distance.Types.KMM)
                    return "KMM";
                else
                    return "MIFT";
            }
            set
            {
                Distance.Types newTireUnits = Distance.FromString(value);
                // If we are converting from KMM to MIFT, we need to round off to the nearest 0.25
                if (_tireSizeCommunicator.TireUnits == Distance.Types.KMM && newTireUnits == Distance.Types.MIFT)
                {
                    // These write the fields directly, bypassing clamping and the setters' own
                    // notices; the size string notices below refresh the display.
                    _stockTireSize = RoundingHelper.RoundToPoint25(_stockTireSize);
                    _modifiedTireSize = RoundingHelper.RoundToPoint25(_modifiedTireSize);
                }

                _tireSizeCommunicator.TireUnits = newTireUnits;

                SafePropertyChanged("TireUnitsSetting");
                SafePropertyChanged("StockTireSizeString");
                SafePropertyChanged("ModifiedTireSizeString");
                SafePropertyChanged("TitleString");

                SafePropertyChanged("TireSizeUnitsMIFTColor");
                SafePropertyChanged("TireSizeUnitsKMMColor");
                SafePropertyChanged("TireSizeMIFTTextColor");
                SafePropertyChanged("TireSizeKMMTextColor");

                // Reading back through the getter means only "KMM" or "MIFT" is ever stored.
                Preferences.Set("TireSizeUnits", TireUnitsSetting);
            }
        }

        /// <summary>
        /// The selected unit's button gets a white background with brand-colour text, and the other
        /// gets a brand background with white text, so the four colour properties swap whenever the
        /// units change.
        /// </summary>
        public Color TireSizeUnitsMIFTColor
        {
            get
            {
                if (!TireUnitsSetting.Equals("MIFT"))
                    return (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor");
                else
                    return Colors.White;
            }
        }

        public Color TireSizeUnitsKMMColor
        {
            get
            {
                if (!TireUnitsSetting.Equals("KMM"))
                    return (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor");
                else
                    return Colors.White;
            }
        }

        public Color TireSizeMIFTTextColor
        {
            get
            {
                if (!TireUnitsSetting.Equals("MIFT"))
                    return Colors.White;
                else
                    return (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor");
            }
        }

        public Color TireSizeKMMTextColor
        {
            get
            {
                if (!TireUnitsSetting.Equals("KMM"))
                    return Colors.White;
                else
                    return (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor");
            }
        }

        /// <summary>
        /// These are plain auto-properties with no notification; the show handler raises their
        /// change notices after it sets them.
        /// </summary>
        public bool ShowStock { get; set; } = false;
        public bool ShowMod { get; set; } = false;
        public string TireSizeEntryText { get; set; }

        private double _stockTireSize = 30;
        public double StockTireSize
        {
            get => _stockTireSize;
            set
            {
                // The equality check uses the incoming value, and clamping happens afterwards.
                // With limits 28–50, setting 52 stores 50. Both limits start at 0, so until they
                // are set, any positive value clamps to 0.
                if (_stockTireSize != value)
                {
                    _stockTireSize = value;

                    if (_stockTireSize < TireSizeMinimum)
                        _stockTireSize = TireSizeMinimum;
                    if (_stockTireSize > TireSizeMaximum)
                        _stockTireSize = TireSizeMaximum;

                    SafePropertyChanged("StockTireSize");
                    SafePropertyChanged("StockTireSizeString");
                }
            }
        }

        public string StockTireSizeString
        {
            get
            {
                Distance.Types tireSizeUnits = _tireSizeCommunicator.TireUnits;
                // Any units other than KMM show inches with one decimal, so 30 becomes "30.0 in".
                // KMM converts through INtoMM and appends " mm".
                if (tireSizeUnits != Distance.Types.KMM)
                    return String.Format("{0:F1} in", StockTireSize);
                else
                    return _tireSizeCommunicator.INtoMM(StockTireSize).ToString() + " mm";
            }
        }

        private double _modifiedTireSize = 30;
        public double ModifiedTireSize
        {
            get => _modifiedTireSize;
            set
            {
                if (_modifiedTireSize != value)
                {
                    _modifiedTireSize = value;

                    if (_modifiedTireSize < TireSizeMinimum)
                        _modifiedTireSize = TireSizeMinimum;
                    if (_modifiedTireSize > TireSizeMaximum)
                        _modifiedTireSize = TireSizeMaximum;

                    SafePropertyChanged("ModifiedTireSize");
                    SafePropertyChanged("ModifiedTireSizeString");
                }
            }
        }

        public string ModifiedTireSizeString
        {
            get
            {
                Distance.Types tireSizeUnits = _tireSizeCommunicator.TireUnits;
                if (tireSizeUnits != Distance.Types.KMM)
                    return String.Format("{0:F1} in", ModifiedTireSize);
                else
                    return _tireSizeCommunicator.INtoMM(ModifiedTireSize).ToString() + " mm";
            }
        }

        /// <summary>
        /// Each read returns a new Command. A step is taken only while the size is inside the
        /// limit, and a step that would pass the limit is clamped back by the setter.
        /// </summary>
        public ICommand StockSizeDecreaseCommand
        {
            get
            {
                return new Command(
                    () =>
                    {
                        if (StockTireSize > TireSizeMinimum)
                            StockTireSize -= _tireSizeCommunicator.TIRE_SIZE_STEP;
                    });
            }
        }

        public ICommand StockSizeIncreaseCommand
        {
            get
            {
                return new Command(
                    () =>
                    {
                        if (StockTireSize < TireSizeMaximum)
                            StockTireSize += _tireSizeCommunicator.TIRE_SIZE_STEP;
                    });
            }
        }

        public ICommand ModifiedSizeDecreaseCommand
        {
            get
            {
                return new Command(
                    () =>
                    {
                        if (ModifiedTireSize > TireSizeMinimum)
                            ModifiedTireSize -= _tireSizeCommunicator.TIRE_SIZE_STEP;
                    });
            }
        }

        public ICommand ModifiedSizeIncreaseCommand
        {
            get
            {
                return new Command(
                    () =>
                    {
                        if (ModifiedTireSize < TireSizeMaximum)
                            ModifiedTireSize += _tireSizeCommunicator.TIRE_SIZE_STEP;
                    });
            }
        }

        public ICommand TireSizeUnitsCommand
        {
            get
            {
                return new Command(
                    (units) =>
                    {
                        // The command parameter is cast to string, so the binding must pass the
                        // unit name as text.
                        TireUnitsSetting = (string)units;
                    });
            }
        }

        /// <summary>
        /// Outside demo mode, a true result from ShowFeatureUpdateMessage("TireSize") aborts the
        /// update. Otherwise the modified size is written first, then the stock size, both narrowed
        /// to float. Success shows a green message; failure clears the busy indicator, then shows
        /// an error. Demo mode always reports success without writing.
        /// </summary>
        public ICommand UpdateCommand
        {
            get
            {
                return new Command(
                    async () =>
                    {
                        if (!MainPageViewModel.Instance.IsDemoMode)
                        {
                            bool featureLocked = await MainPageViewModel.Instance.ShowFeatureUpdateMessage("TireSize");
                            if (featureLocked)
                                return;

                            // if true returned: unit was written successfully
                            if (await _tireSizeCommunicator.WriteTireSize((float)ModifiedTireSize, (float)StockTireSize))
                            {
                                await MainPageViewModel.Instance.MessageBoxAsync("SUCCESS", "Modification Was Successful", "", "OK", backgroundColor: Colors.DarkOliveGreen);
                            }
                            else
                            {
                                MainPageViewModel.Instance.BusyIndicator = false;
                                await MainPageViewModel.Instance.MessageBoxAsync("ERROR", "Modification Was Not Successful", "", "OK");
                            }
                        }
                        else // DEMOMODE
                        {
                            await MainPageViewModel.Instance.MessageBoxAsync("SUCCESS", "Modification Was Successful", "", "OK", backgroundColor: Colors.DarkOliveGreen);
                        }
                    });
            }
        }

        public TireSizeViewModel()
        {
            // This must come before TireUnitsSetting is assigned, because that setter reads and
            // writes the model's units.
            _tireSizeCommunicator = new Parallax.Models.TireSize(Parallax);

            Title = "Tire Size";
            TireUnitsSetting = Preferences.Get("TireSizeUnits", "MIFT");

            OnShowEvent += TireSizeViewModel_OnShowEvent;
        }

        /// <summary>
        /// We receive an event that this ViewModel is being shown or hidden. If it is being hidden, we simply return.
        /// If it is being shown, we set the tire size limits and read the current tire sizes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="showEventArgs"></param>
        public double TireSizeMaximum { get; set; }
        /// <summary>
        /// The limits stay 0 until a show event finds the TireSizeMod feature, and the handler
        /// computes them only while TireSizeMaximum is still 0.
        /// </summary>
        public double TireSizeMinimum { get; set; }
        protected async void TireSizeViewModel_OnShowEvent(object sender, ShowEventArgs showEventArgs)
        {
            // Only the "TireSize" view being shown is handled; hide events and other views are
            // ignored.
            if (showEventArgs.ContentViewName.Equals("TireSize") && showEventArgs.Showing == true)
            {
                // Set the TireSize from the Preferences when navigating to this page
                TireUnitsSetting = Preferences.Get("TireSizeUnits", "MIFT");

                if (TireSizeMaximum == 0 && FeatureList.ContainsKey("TireSizeMod"))
                {
                    // When TireSizeStock is also present, the TireSizeMod range is used as is.
                    // Otherwise it is converted through MMCircToInchDiameter. Both paths floor to
                    // one decimal, so 50.37 becomes 50.3.
                    if (FeatureList.ContainsKey("TireSizeStock"))
                    {
                        TireSizeMaximum = Math.Floor(FeatureList["TireSizeMod"].Maximum * 10) / 10;
                        TireSizeMinimum = Math.Floor(FeatureList["TireSizeMod"].Minimum * 10) / 10;
                    }
                    else
                    {
                        TireSizeMaximum = Math.Floor(this._tireSizeCommunicator.MMCircToInchDiameter(FeatureList["TireSizeMod"].Maximum) * 10f) / 10;
                        TireSizeMinimum = Math.Floor(this._tireSizeCommunicator.MMCircToInchDiameter(FeatureList["TireSizeMod"].Minimum) * 10f) / 10;
                    }

                }

                // Replaces a zero size with the 30 default before rounding and display.
                if (StockTireSize == 0)
                    StockTireSize = 30;

                if (ModifiedTireSize == 0)
                    ModifiedTireSize = 30;

                // Rounds to one decimal through the setters, which also clamp to any limits
                // already set.
                StockTireSize = Math.Round(StockTireSize, 1);
                ModifiedTireSize = Math.Round(ModifiedTireSize, 1);


                SafePropertyChanged("TireUnitsSetting");

                SafePropertyChanged("StockTireSizeString");
                SafePropertyChanged("ModifiedTireSizeString");

                // Points the shared info button at this page's help.
                if (MainPageViewModel.Instance != null)
                    MainPageViewModel.Instance.InfoCommand = new Command(() => { MainPageViewModel.Instance.ShowInformation(InfoHelpViewModel.Views.TireSize); });

                if (!MainPageViewModel.Instance.IsDemoMode)
                {
                    MainPageViewModel.Instance.BusyIndicator = true;

                    // Two or more values load stock then modified, with the stock entry shown. A
                    // single value loads only the modified size, with the modified entry shown. An
                    // empty list changes neither size nor the entry flags.
                    List<double> tireSizeList = await _tireSizeCommunicator.ReadTireSize();
                    if (tireSizeList.Count > 1)
                    {
                        ShowStock = true;
                        ShowMod = false;
                        TireSizeEntryText = "Enter both the stock tire size and modified tire size.";

                        StockTireSize = tireSizeList[0];
                        ModifiedTireSize = tireSizeList[1];
                    }
                    else if (tireSizeList.Count == 1)
                    {
                        ShowStock = false;
                        ShowMod = true;
                        // round it off to the nearest 0.25
                        ModifiedTireSize = RoundingHelper.RoundToPoint25(tireSizeList[0]);
                        TireSizeEntryText = "Enter the Modified Tire Size and press the Update button.";
                    }

                    // Repeated after the read so that a zero read from the unit falls back to 30.
                    if (StockTireSize == 0)
                        StockTireSize = 30;
                    if (ModifiedTireSize == 0)
                        ModifiedTireSize = 30;
                    MainPageViewModel.Instance.BusyIndicator = false;
                }
                else
                {
                    // Demo mode uses fixed 28–50 limits, overwriting any limits derived from
                    // features, and always shows the stock entry.
                    TireSizeMaximum = 50;
                    TireSizeMinimum = 28;
                    ShowStock = true;
                    ShowMod = false;
                    TireSizeEntryText = "Enter both the stock tire size and modified tire size.";
                }

                // These notices are needed because the three auto-properties do not raise them
                // when set.
                SafePropertyChanged("ShowStock");
                SafePropertyChanged("ShowMod");
                SafePropertyChanged("TireSizeEntryText");
            }
        }
    }
}
