/*
 * View model for a power-level screen. It keeps the selected level, reads it from the connected
 * device and writes it back through entries of Feature.FeatureList, and exposes computed
 * visibility, title and row-height properties that the view binds to. When the "PowerLevels"
 * content view is shown, onShowEvent chooses demo placeholders or, when connected, decides
 * APP-only mode through GetAPPModeOnlyFlag and then awaits RefreshPowerLevel. For the comp brand,
 * the edit commands open a fueling-options panel and then an adjustment editor, which
 * UpdateCommand writes out. Other brands that have an "APP" feature get a pedal-sensitivity
 * picker. Back navigation is chained by saving and restoring the previous back command.
 */
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows.Input;

using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Devices;
using Parallax.Extensions;
using Parallax.Models;
using Color = Microsoft.Maui.Graphics.Color;

namespace Parallax.ViewModels
{
    /// <summary>
    /// The constructor stores itself in _instance, so Instance returns the most recently
    /// constructed view model. Its row model PowerLevel is nested at the end of the class.
    /// </summary>
    public class PowerLevelsViewModel : BaseViewModel
    {
        /// <summary>
        /// This is assigned only in the constructor and is null until an instance exists.
        /// </summary>
        private static PowerLevelsViewModel _instance;
        public static PowerLevelsViewModel Instance { get { return _instance; } }

        /// <summary>
        /// This holds the back command that was active before the fueling-options panel replaced
        /// it. The replacing command puts it back, so pressing back closes the panel and restores
        /// the earlier back behaviour.
        /// </summary>
        private ICommand _previousBackCommand;
        /// <summary>
        /// This is the same chain one level deeper, for the adjustment editor opened from the
        /// fueling-options panel. EditFuelingCommand saves it, and both the editor's back command
        /// and UpdateCommand restore it.
        /// </summary>
        private ICommand _previousBackCommandAdjustment;

        /// <summary>
        /// A single lock object guards both the read-in-progress flag and the pending-write counter
        /// below.
        /// </summary>
        private object _powerLevelReadLocker = new object();
        private bool _readingPowerLevel = false;
        /// <summary>
        /// This counts background level writes that are still running. For example, with
        /// BusyIndicator false, two quick writes start: the first saves false, and the second sees
        /// a count of 1 and saves nothing. The first finishes (2 to 1) and leaves the busy
        /// indicator on. The second finishes (1 to 0) and restores false.
        /// </summary>
        private int _levelWritesPending = 0;
        /// <summary>
        /// This holds the BusyIndicator value captured when the pending count went from 0 to 1. It
        /// is restored only when the count returns to 0.
        /// </summary>
        private bool _levelWriteWasBusy = false;

        #region Main Screen

        /// <summary>
        /// These bounds are the clamp range used by the Level setter. The constructor sets 0..5,
        /// and onShowEvent raises MaxValue to 7 when APPModeOnly is true.
        /// </summary>
        public int MinValue { get; set; }
        public int MaxValue { get; set; }

        /// <summary>
        /// This starts at -1, which differs from MinValue 0, so the constructor's Level = MinValue
        /// passes the setter's change check and runs it in full. RefreshPowerLevel assigns this
        /// field directly, which skips clamping, the device write and the analytics event.
        /// </summary>
        private int _level = -1;
        /// <summary>
        /// This is static because the static GetAPPModeOnlyFlag assigns it. It is the
        /// "PowerLevelRead" feature, or the "PowerLevel" feature when that key is missing.
        /// </summary>
        protected static Feature PowerLevelRead { get; set; }
        /// <summary>
        /// The Level setter looks this up again on each change. If the "PowerLevel" key is absent,
        /// the previously found feature stays in use.
        /// </summary>
        protected Feature PowerLevelWrite { get; set; }
        /// <summary>
        /// This is the "APP" feature. Its EEPROMAddress is switched to the entry of
        /// APPLevelAddressList for a power level before each single read or write.
        /// </summary>
        protected Feature APPLevel { get; set; }

        /// <summary>
        /// This caches the APP sensitivity levels, where index i belongs to PowerLevelList[i].
        /// RefreshPowerLevel reuses the cache when the main page reports ResumeFromSleepOk, and the
        /// sensitivity picker updates an entry after writing it.
        /// </summary>
        protected List<int> _levels = null;

        /// <summary>
        /// This checks the row whose Value equals Level and unchecks the others. For example, with
        /// Level 3 only row 3 is checked. With Level -1, or Level 6 on the six-row list, no row is
        /// checked. The final notification also lets bindings pick up a list instance replaced by
        /// the APPModeOnly setter.
        /// </summary>
        protected void RefreshPowerLevelIsChecked()
        {
            for (int i = 0; i < PowerLevelList.Count; i++)
            {
                PowerLevelList[i].IsChecked = PowerLevelList[i].Value == Level;
            }
            SafePropertyChanged("PowerLevelList");
        }

        /// <summary>
        /// This raises change notifications for every computed layout and brand property. The panel
        /// flags call it because those getters read one another and would otherwise show stale
        /// values.
        /// </summary>
        protected void RefreshDisplay()
        {
            SafePropertyChanged("PowerLevelListIsVisible");
            SafePropertyChanged("FeatureTilesIsVisible");
            SafePropertyChanged("FeatureTilesAlternateIsVisible");
            SafePropertyChanged("FeatureTilesRowHeight");
            SafePropertyChanged("PowerLevelGraphicIsVisible");
            SafePropertyChanged("PowerLevelGraphicSwitchIsVisible");
            SafePropertyChanged("Header1RowHeight");
            SafePropertyChanged("PowerGraphicRowHeight");
            SafePropertyChanged("Header2RowHeight");
            SafePropertyChanged("PowerLevelSubtitleIsVisible");
            SafePropertyChanged("PowerLevelSettingsTitle");
            SafePropertyChanged("PowerLevelTitle");
            SafePropertyChanged("PowerLevelTitleIsVisible");

            SafePropertyChanged("IsAPRPCU");
            SafePropertyChanged("IsNotAPRPCU");
            SafePropertyChanged("IsDINANPCU");
            SafePropertyChanged("IsNotDINANPCU");
            SafePropertyChanged("ShowECTProtection");
            SafePropertyChanged("ShowPumpWire");
            SafePropertyChanged("ShowDiagnostics");
            SafePropertyChanged("ShowGauges");
        }

        /// <summary>
        /// The method reads the current level and then fills the APP column of the first six rows.
        /// That column comes from the device, a fixed "Edit" label for the comp brand, or demo
        /// values, and is left untouched in APP-only mode. It finishes by re-marking the checked
        /// row.
        /// </summary>
        public async Task RefreshPowerLevel()
        {
            // This lock only guards the flag check, so a second call made while a read is in
            // progress returns at once instead of reading in parallel. The flag is cleared in
            // the finally block, so an exception thrown inside the try does not block later
            // refreshes.
            lock (_powerLevelReadLocker)
            {
                // Return if already reading power level
                if (_readingPowerLevel)
                    return;
                _readingPowerLevel = true;
            }

            try
            {
                // Notifications from the list are suppressed while the rows are filled one by one.
                // The finally block turns them back on.
                PowerLevelList.SuppressNotification = true;

                // Read power level and update

                if (PowerLevelRead != null)
                {
                    // The second argument is the array index, as in the fueling reads that pass
                    // ArrayIndex. The value read is neither clamped to MinValue..MaxValue nor
                    // written back, so the device value is shown as it is.
                    _level = await PowerLevelRead.ReadInt(true, 0);
                    SafePropertyChanged("Level");
                    // These are the same level-derived notifications that the Level setter raises,
                    // because the setter is bypassed here.
                    SafePropertyChanged("StockIsVisible");
                    SafePropertyChanged("Level1IsVisible");
                    SafePropertyChanged("Level2IsVisible");
                    SafePropertyChanged("Level3IsVisible");
                    SafePropertyChanged("Level4IsVisible");
                    SafePropertyChanged("Level5IsVisible");
                }

                // Check if APP present - display for each power level

                if (!APPModeOnly)
                {
                    // Read sensitivity levels for APP - if APP present in SKU
                    if (Feature.FeatureList.ContainsKey("APP"))
                    {
                        // In APP-only mode this whole block is skipped, so the rows keep their
                        // "..." placeholders.
                        APPLevel = Feature.FeatureList["APP"];

                        // Read all sensitivity levels
                        MainPageViewModel.Instance.BusyIndicator = true;
                        // The levels are read again unless the app resumed from sleep without
                        // problems and a cached list already exists.
                        if (!MainPageViewModel.Instance.ResumeFromSleepOk || _levels == null)
                        {
                            _levels = await APPLevel.GetPowerLevelAPPLevels();
                        }

                        // A null _levels makes the left side null, so the comparison is false and
                        // the warning branch runs. A raw value with no key in APPLevelDisplay
                        // shows "Err". For example, 3 shows "+2" and 9 shows "Err".
                        if ((_levels?.Count == APPLevel.APPLevelAddressList.Count))
                        {
                            PowerLevelList[0].APPLevel = APPLevelDisplay.ContainsKey(_levels[0]) ? APPLevelDisplay[_levels[0]] : "Err";
                            PowerLevelList[1].APPLevel = APPLevelDisplay.ContainsKey(_levels[1]) ? APPLevelDisplay[_levels[1]] : "Err";
                            PowerLevelList[2].APPLevel = APPLevelDisplay.ContainsKey(_levels[2]) ? APPLevelDisplay[_levels[2]] : "Err";
                            PowerLevelList[3].APPLevel = APPLevelDisplay.ContainsKey(_levels[3]) ? APPLevelDisplay[_levels[3]] : "Err";
                            PowerLevelList[4].APPLevel = APPLevelDisplay.ContainsKey(_levels[4]) ? APPLevelDisplay[_levels[4]] : "Err";
                            PowerLevelList[5].APPLevel = APPLevelDisplay.ContainsKey(_levels[5]) ? APPLevelDisplay[_levels[5]] : "Err";
                        }
                        else
                        {
                            // The warning is awaited while the busy indicator is still on, and
                            // then every row falls back to the label "0".
                            await MainPageViewModel.Instance.MessageBoxAsync("WARNING", "Unable to read APP levels.","","OK", 0, false, Colors.DarkOliveGreen);
                            PowerLevelList[0].APPLevel = "0";
                            PowerLevelList[1].APPLevel = "0";
                            PowerLevelList[2].APPLevel = "0";
                            PowerLevelList[3].APPLevel = "0";
                            PowerLevelList[4].APPLevel = "0";
                            PowerLevelList[5].APPLevel = "0";
                        }
                    }
                    else if (MainViewViewModel.IsCompBrand)
                    {
                        // For the comp brand the column offers an edit entry point.
                        // EditForPowerLevelCommand then opens the fueling options instead of the
                        // sensitivity picker.
                        PowerLevelList[0].APPLevel = "Edit";
                        PowerLevelList[1].APPLevel = "Edit";
                        PowerLevelList[2].APPLevel = "Edit";
                        PowerLevelList[3].APPLevel = "Edit";
                        PowerLevelList[4].APPLevel = "Edit";
                        PowerLevelList[5].APPLevel = "Edit";
                    }
                    // Demo mode - default values
                    else if (MainPageViewModel.Instance.IsDemoMode)
                    {

                        // With APPLevelDisplay, rows 0 to 5 show "0", "-1", "+1", "+1", "+2" and
                        // "+2".
                        PowerLevelList[0].APPLevel = APPLevelDisplay[0];
                        PowerLevelList[1].APPLevel = APPLevelDisplay[1];
                        PowerLevelList[2].APPLevel = APPLevelDisplay[2];
                        PowerLevelList[3].APPLevel = APPLevelDisplay[2];
                        PowerLevelList[4].APPLevel = APPLevelDisplay[3];
                        PowerLevelList[5].APPLevel = APPLevelDisplay[3];
                    }
                }

                // _level may have changed above, so the checked row is recomputed inside the try,
                // before notifications are turned back on.
                RefreshPowerLevelIsChecked();
            }
            finally
            {
                PowerLevelList.SuppressNotification = false;

                // This also runs when a read throws, so the busy indicator set above is cleared.
                MainPageViewModel.Instance.BusyIndicator = false;

                lock (_powerLevelReadLocker)
                {
                    _readingPowerLevel = false;
                }
            }
        }

        /// <summary>
        /// Setting a new value clamps it, writes it to the device in the background, raises the
        /// level-derived notifications, re-marks the checked row and logs an analytics event.
        /// </summary>
        public int Level
        {
            get
            {
                return _level;
            }
            set
            {
                // The comparison uses the unclamped value. A step past the end, such as 6 while at
                // 5, therefore clamps back to 5 but still runs the write, the notifications and
                // the analytics below.
                if (_level != value)
                {
                    if (value < MinValue)
                        value = MinValue;
                    else if (value > MaxValue)
                        value = MaxValue;
                    _level = value;

                    // The feature is looked up at the time of the change, so a FeatureList loaded
                    // after construction is used.
                    if (Feature.FeatureList.ContainsKey("PowerLevel"))
                    {
                        PowerLevelWrite = Feature.FeatureList["PowerLevel"];
                    }

                    if (PowerLevelWrite != null)
                    {
                        // The write runs in the background and is not awaited. Fast repeated
                        // changes can start writes that overlap; the busy state seen before the
                        // first of them is restored when the last one ends.
                        Task.Run(async () =>
                        {
                            lock (_powerLevelReadLocker)
                            {
                                if (_levelWritesPending++ == 0)
                                    _levelWriteWasBusy = MainPageViewModel.Instance.BusyIndicator;
                            }
                            MainPageViewModel.Instance.BusyIndicator = true;
                            // _level is read when the background task runs, not when it was
                            // queued. With rapid changes, each overlapping write sends the newest
                            // value.
                            await PowerLevelWrite.WriteInt(_level, true, 0);
                            lock (_powerLevelReadLocker)
                            {
                                if (--_levelWritesPending == 0)
                                    MainPageViewModel.Instance.BusyIndicator = _levelWriteWasBusy;
                            }
                        });
                    }

                    SafePropertyChanged("Level");
                    SafePropertyChanged("StockIsVisible");
                    SafePropertyChanged("Level1IsVisible");
                    SafePropertyChanged("Level2IsVisible");
                    SafePropertyChanged("Level3IsVisible");
                    SafePropertyChanged("Level4IsVisible");
                    SafePropertyChanged("Level5IsVisible");
                    RefreshPowerLevelIsChecked();

                    // The analytics event records the clamped level as a string, for example
                    // "Level" = "3".
                    MainPageViewModel.Instance.AnalyticsTrackEvent("PowerLevelChange", new Dictionary<string, string> { { "Level", $"{_level}" } });
                }
            }
        }

        /// <summary>
        /// These properties act like a fill bar. For example, Level 3 makes Level1 to Level3 true,
        /// Level4 and Level5 false, and Stock false. Each is notified whenever Level changes.
        /// </summary>
        public bool StockIsVisible
        {
            get { return Level == 0; }
        }

        public bool Level1IsVisible
        {
            get { return Level >= 1; }
        }

        public bool Level2IsVisible
        {
            get { return Level >= 2; }
        }

        public bool Level3IsVisible
        {
            get { return Level >= 3; }
        }

        public bool Level4IsVisible
        {
            get { return Level >= 4; }
        }

        public bool Level5IsVisible
        {
            get { return Level >= 5; }
        }

        /// <summary>
        /// This is the requested flag. The getter also requires the list to be showing with no
        /// fueling or adjustment panel open, so the graphic hides on its own while editing.
        /// </summary>
        private bool _powerLevelGraphicIsVisible = false;
        public bool PowerLevelGraphicIsVisible
        {
            get
            {
                // Because this getter reads other computed properties, the setter and
                // RefreshDisplay notify the row heights that depend on it.
                return _powerLevelGraphicIsVisible && PowerLevelListIsVisible && !PowerLevelFuelingOptionsIsVisible && !AdjustmentEditIsVisible;
            }
            set
            {
                if (_powerLevelGraphicIsVisible != value)
                {
                    _powerLevelGraphicIsVisible = value;
                    SafePropertyChanged("PowerLevelGraphicIsVisible");
                    SafePropertyChanged("Header1RowHeight");
                    SafePropertyChanged("PowerGraphicRowHeight");
                    SafePropertyChanged("Header2RowHeight");
                    SafePropertyChanged("PowerLevelSubtitleIsVisible");
                }
            }
        }

        /// <summary>
        /// This is the requested flag for the switch-style graphic. The getter adds the same panel
        /// checks and also hides it for both PCU brands.
        /// </summary>
        private bool _powerLevelGraphicSwitchIsVisible = false;
        public bool PowerLevelGraphicSwitchIsVisible
        {
            get
            {
                return _powerLevelGraphicSwitchIsVisible && PowerLevelListIsVisible && !PowerLevelFuelingOptionsIsVisible && !AdjustmentEditIsVisible && IsNotAPRPCU && IsNotDINANPCU;
            }
            set
            {
                if (_powerLevelGraphicSwitchIsVisible != value)
                {
                    _powerLevelGraphicSwitchIsVisible = value;
                    SafePropertyChanged("PowerLevelGraphicSwitchIsVisible");
                    SafePropertyChanged("Header1RowHeight");
                    SafePropertyChanged("PowerGraphicRowHeight");
                    SafePropertyChanged("Header2RowHeight");
                    SafePropertyChanged("PowerLevelSubtitleIsVisible");
                }
            }
        }

        /// <summary>
        /// This scales the graphic rows by the display's pixel height relative to 1334, and never
        /// below 1. For example, a height of 2668 gives 2.0, so the switch row is 100 and the
        /// graphic row is 120. A height of 1000 gives 0.75, which is raised to 1.0.
        /// </summary>
        private float GraphicHeightScaler
        {
            get
            {
                var H = DeviceDisplay.MainDisplayInfo.Height;
                var Hscale = (float)(H / 1334.0);  // 1334 = reference screen height

                if (Hscale < 1.0f)
                    Hscale = 1.0f;
                return Hscale;
            }
        }

        /// <summary>
        /// The first header row is 40 high on the plain list. It collapses to 0 while the switch
        /// graphic or an editing panel is shown, and for the PCU brands. PowerLevelTitleIsVisible
        /// follows from this height.
        /// </summary>
        public int Header1RowHeight
        {
            get
            {

                return PowerLevelGraphicSwitchIsVisible || PowerLevelFuelingOptionsIsVisible || AdjustmentEditIsVisible || MainViewViewModel.IsAPRPCUBrand || MainViewViewModel.IsDINANPCUBrand ? 0 : 40;
            }
        }

        /// <summary>
        /// When both flags are set, the switch graphic wins. The int cast truncates, so a scaler of
        /// 1.5 gives 75 for the switch and 90 for the graphic.
        /// </summary>
        public int PowerGraphicRowHeight
        {
            get
            {
                if (PowerLevelGraphicSwitchIsVisible)
                    return (int)(50 * GraphicHeightScaler);
                else if (PowerLevelGraphicIsVisible)
                    return (int)(60 * GraphicHeightScaler);
                else
                    return 0;
            }
        }

        public int Header2RowHeight
        {
            get
            {
                // The subtitle row is 25 high on the plain list, and always for TALDANO PCU,
                // TELLEVIK PCU and EZ brands.
                return (!PowerLevelGraphicSwitchIsVisible && !PowerLevelFuelingOptionsIsVisible && !AdjustmentEditIsVisible && !APPModeOnly) || MainViewViewModel.IsAPRPCUBrand || MainViewViewModel.IsDINANPCUBrand || MainViewViewModel.IsEZBrand ? 25 : 0;
            }
        }

        public string PowerLevelSettingsTitle
        {
            get
            {
                // This gives "FUELING" for the comp brand, an empty string for the DINANPCU brand
                // and "THROTTLE" otherwise.
                return MainViewViewModel.IsCompBrand ? "FUELING" : MainViewViewModel.IsDINANPCUBrand ? "" : "THROTTLE";
            }
        }

        public string PowerLevelTitle
        {
            get
            {
                // Outside APP-only mode this yields "POWER LEVELS/THROTTLE", "POWER
                // LEVELS/FUELING" or "POWER LEVELS/" for the DINANPCU brand.
                return APPModeOnly ? "Pedal Sensitivity" : "POWER LEVELS" + "/" + PowerLevelSettingsTitle;  // NOT TRANSLATABLE
            }
        }

        /// <summary>
        /// Visibility is derived from the row height, so a title is never shown in a row of zero
        /// height.
        /// </summary>
        public bool PowerLevelTitleIsVisible
        {
            get
            {
                return Header1RowHeight > 0;
            }
        }

        public bool PowerLevelSubtitleIsVisible
        {
            get
            {
                return Header2RowHeight > 0;
            }
        }

        /// <summary>
        /// In APP-only mode the list has eight rows and no edit icons. Otherwise it has six rows.
        /// </summary>
        private bool _appModeOnly = false;
        public bool APPModeOnly
        {
            get
            {
                return _appModeOnly;
            }
            set
            {
                // There is no change check, so each assignment rebuilds the list and resets all
                // APP labels to "..." (or to the demo values).
                _appModeOnly = value;
                SafePropertyChanged("APPModeOnly");
                SafePropertyChanged("NotAPPModeOnly");
                SafePropertyChanged("Header2RowHeight");
                SafePropertyChanged("PowerLevelSubtitleIsVisible");
                SafePropertyChanged("PowerLevelTitle");
                SafePropertyChanged("PowerLevelTitleIsVisible");
                SafePropertyChanged("StockEditIsVisible");
                SafePropertyChanged("LevelsEditIsVisible");
                SafePropertyChanged("APPModeRowHeight");

                if (value)
                {
                    // The graphics are turned off first. The eight rows use Values 0..7, which
                    // matches the MaxValue of 7 that onShowEvent sets for this mode.
                    PowerLevelGraphicIsVisible = PowerLevelGraphicSwitchIsVisible = false;
                    // This replaces the collection instance. The property setter raises no
                    // notification, so the view learns of the new list from the "PowerLevelList"
                    // notification in RefreshPowerLevelIsChecked at the end of this setter.
                    PowerLevelList = new ObservableCollectionEx<PowerLevel> { SuppressNotification = true };
                    PowerLevelList.Add(new PowerLevel { Title = "STOCK", Value = 0, IsChecked = false, IsEditVisible = false, APPLevel = "..." });
                    PowerLevelList.Add(new PowerLevel { Title = "ECONOMY -1", Value = 1, IsChecked = false, IsEditVisible = false, APPLevel = "..." });
                    PowerLevelList.Add(new PowerLevel { Title = "CRUISE +1", Value = 2, IsChecked = false, IsEditVisible = false, APPLevel = "..." });
                    PowerLevelList.Add(new PowerLevel { Title = "DRIVE +2", Value = 3, IsChecked = false, IsEditVisible = false, APPLevel = "..." });
                    PowerLevelList.Add(new PowerLevel { Title = "SPORT +3", Value = 4, IsChecked = false, IsEditVisible = false, APPLevel = "..." });
                    PowerLevelList.Add(new PowerLevel { Title = "EXTREME +4", Value = 5, IsChecked = false, IsEditVisible = false, APPLevel = "..." });
                    PowerLevelList.Add(new PowerLevel { Title = "HOT +5", Value = 6, IsChecked = false, IsEditVisible = false, APPLevel = "..." });
                    PowerLevelList.Add(new PowerLevel { Title = "LUDICROUS +6", Value = 7, IsChecked = false, IsEditVisible = false, APPLevel = "..." });
                    PowerLevelList.SuppressNotification = false;
                }
                else
                {
                    // IsEditVisible is copied from StockEditIsVisible and LevelsEditIsVisible when
                    // the list is built. PowerLevel does not notify on that property, so later
                    // brand changes take effect only after the list is rebuilt.
                    PowerLevelList = new ObservableCollectionEx<PowerLevel>() { SuppressNotification = true };
                    PowerLevelList.Add(new PowerLevel { Title = "STOCK", Value = 0, IsChecked = false, IsEditVisible = StockEditIsVisible, APPLevel = "..." });
                    PowerLevelList.Add(new PowerLevel { Title = "POWER LEVEL 1", Value = 1, IsChecked = false, IsEditVisible = LevelsEditIsVisible, APPLevel = "..." });
                    PowerLevelList.Add(new PowerLevel { Title = "POWER LEVEL 2", Value = 2, IsChecked = false, IsEditVisible = LevelsEditIsVisible, APPLevel = "..." });
                    PowerLevelList.Add(new PowerLevel { Title = "POWER LEVEL 3", Value = 3, IsChecked = false, IsEditVisible = LevelsEditIsVisible, APPLevel = "..." });
                    PowerLevelList.Add(new PowerLevel { Title = "POWER LEVEL 4", Value = 4, IsChecked = false, IsEditVisible = LevelsEditIsVisible, APPLevel = "..." });
                    PowerLevelList.Add(new PowerLevel { Title = "POWER LEVEL 5", Value = 5, IsChecked = false, IsEditVisible = LevelsEditIsVisible, APPLevel = "..." });
                    PowerLevelList.SuppressNotification = false;

                    // In demo mode the APP column is filled here, with the same comp-brand "Edit"
                    // labels or demo values that RefreshPowerLevel uses.
                    if (MainPageViewModel.Instance.IsDemoMode)
                    {
                        if (MainViewViewModel.IsCompBrand)
                        {
                            PowerLevelList[0].APPLevel = "Edit";
                            PowerLevelList[1].APPLevel = "Edit";
                            PowerLevelList[2].APPLevel = "Edit";
                            PowerLevelList[3].APPLevel = "Edit";
                            PowerLevelList[4].APPLevel = "Edit";
                            PowerLevelList[5].APPLevel = "Edit";
                        }
                        else
                        {
                            PowerLevelList[0].APPLevel = APPLevelDisplay[0];
                            PowerLevelList[1].APPLevel = APPLevelDisplay[1];
                            PowerLevelList[2].APPLevel = APPLevelDisplay[2];
                            PowerLevelList[3].APPLevel = APPLevelDisplay[2];
                            PowerLevelList[4].APPLevel = APPLevelDisplay[3];
                            PowerLevelList[5].APPLevel = APPLevelDisplay[3];
                        }
                    }
                }
                // This marks the current Level on the new rows and publishes the new list
                // instance.
                RefreshPowerLevelIsChecked();
            }
        }

        public bool NotAPPModeOnly
        {
            get
            {
                return !APPModeOnly;
            }
        }

        /// <summary>
        /// An extra 60-high row is used only in APP-only mode.
        /// </summary>
        public int APPModeRowHeight
        {
            get
            {
                return APPModeOnly ? 60 : 0;
            }
        }

        #endregion Main Screen

        #region Adjustment Tools

        /// <summary>
        /// This is the zero-based index of the power level being edited in the fueling options, so
        /// level 1 maps to 0. It stays -1 until the first edit, and UpdateCommand writes nothing
        /// while it is negative.
        /// </summary>
        private int ArrayIndex = -1;

        /// <summary>
        /// The member names match the string parameters that EditFuelingCommand parses with
        /// Enum.Parse and the strings that InfoCommand switches on.
        /// </summary>
        public enum AdjustmentType
        {
            BOOST,
            APP,
            TIMING
        }

        private AdjustmentType _type;
        /// <summary>
        /// Changing the type re-notifies the unit suffix, the value text and the boost visibility
        /// pair, because all of them read Type.
        /// </summary>
        public AdjustmentType Type
        {
            get
            {
                return _type;
            }
            set
            {
                if (_type != value)
                {
                    _type = value;
                    SafePropertyChanged("Type");
                    SafePropertyChanged("Units");
                    SafePropertyChanged("AdjustmentValueString");
                    SafePropertyChanged("BoostIsVisible");
                    SafePropertyChanged("BoostIsNotVisible");
                }
            }
        }

        public string Units
        {
            get
            {
                // Only boost values carry a unit. For example, AdjustmentValue 25 shows as "25
                // psi" for BOOST and as "25" otherwise.
                return Type == AdjustmentType.BOOST ? " psi" : string.Empty;  // NOT TRANSLATABLE
            }
        }

        public bool BoostIsVisible
        {
            get
            {
                return Type == AdjustmentType.BOOST;
            }
        }

        public bool BoostIsNotVisible
        {
            get
            {
                return !BoostIsVisible;
            }
        }

        private string _adjustmentTitle;
        public string AdjustmentTitle
        {
            get
            {
                return _adjustmentTitle;
            }
            set
            {
                if (_adjustmentTitle != value)
                {
                    _adjustmentTitle = value;
                    SafePropertyChanged("AdjustmentTitle");
                }
            }
        }

        private int _adjustmentValue;
        /// <summary>
        /// Only the slider that matches the current Type is notified. Type must therefore be set
        /// before the value, which is the order EditFuelingCommand uses.
        /// </summary>
        public int AdjustmentValue
        {
            get
            {
                return _adjustmentValue;
            }
            set
            {
                if (_adjustmentValue != value)
                {
                    _adjustmentValue = value;
                    SafePropertyChanged("AdjustmentValueString");
                    if (Type == AdjustmentType.BOOST)
                        SafePropertyChanged("AdjustmentBoostSlider");
                    else
                        SafePropertyChanged("AdjustmentSlider");
                }
            }
        }

        public string AdjustmentValueString
        {
            get
            {
                return $"{AdjustmentValue}{Units}";
            }
        }

        /// <summary>
        /// Both slider properties read and write the same AdjustmentValue. They differ only in
        /// which one the setter notifies.
        /// </summary>
        public int AdjustmentSlider
        {
            get
            {
                return AdjustmentValue;
            }
            set
            {
                AdjustmentValue = value;
            }
        }

        public int AdjustmentBoostSlider
        {
            get
            {
                return AdjustmentValue;
            }
            set
            {
                AdjustmentValue = value;
            }
        }

        /// <summary>
        /// Many computed properties read this flag, so all of them are notified. The
        /// "UpdateCommand" notification makes bindings fetch a newly built command.
        /// </summary>
        private bool _adjustmentEditIsVisible = false;
        public bool AdjustmentEditIsVisible
        {
            get
            {
                return _adjustmentEditIsVisible;
            }
            set
            {
                if (_adjustmentEditIsVisible != value)
                {
                    _adjustmentEditIsVisible = value;
                    SafePropertyChanged("AdjustmentEditIsVisible");
                    SafePropertyChanged("PowerLevelListIsVisible");
                    SafePropertyChanged("FeatureTilesIsVisible");
                    SafePropertyChanged("FeatureTilesAlternateIsVisible");
                    SafePropertyChanged("FeatureTilesRowHeight");
                    SafePropertyChanged("Header1RowHeight");
                    SafePropertyChanged("PowerGraphicRowHeight");
                    SafePropertyChanged("Header2RowHeight");
                    SafePropertyChanged("UpdateCommand");
                    SafePropertyChanged("PowerLevelSubtitleIsVisible");
                    SafePropertyChanged("ShowECTProtection");
                    SafePropertyChanged("ShowPumpWire");
                    SafePropertyChanged("ShowDiagnostics");
                    SafePropertyChanged("ShowGauges");
                }
            }
        }

        /// <summary>
        /// These are the slider bounds for boost. They default to 0..40 and are replaced per power
        /// level from the feature, or set to 0..45 in demo mode.
        /// </summary>
        private int _boostMinimum = 0;
        public int BoostMinimum
        {
            get
            {
                return _boostMinimum;
            }
            set
            {
                if (_boostMinimum != value)
                {
                    _boostMinimum = value;
                    SafePropertyChanged("BoostMinimum");
                }
            }
        }

        private int _boostMaximum = 40;
        public int BoostMaximum
        {
            get
            {
                return _boostMaximum;
            }
            set
            {
                if (_boostMaximum != value)
                {
                    _boostMaximum = value;
                    SafePropertyChanged("BoostMaximum");
                }
            }
        }

        /// <summary>
        /// These bounds are shared by the APP and timing sliders. When both features exist,
        /// EditForPowerLevelCommand loads timing last, so the timing bounds are the ones left in
        /// place.
        /// </summary>
        private int _minimum = 0;
        public int Minimum
        {
            get
            {
                return _minimum;
            }
            set
            {
                if (_minimum != value)
                {
                    _minimum = value;
                    SafePropertyChanged("Minimum");
                }
            }
        }

        private int _maximum = 5;
        public int Maximum
        {
            get
            {
                return _maximum;
            }
            set
            {
                if (_maximum != value)
                {
                    _maximum = value;
                    SafePropertyChanged("Maximum");
                }
            }
        }

        /// <summary>
        /// The stock row is editable except for the comp and DINANPCU brands. The value is copied
        /// into the row when the list is built.
        /// </summary>
        public bool StockEditIsVisible
        {
            get
            {
                return !MainViewViewModel.IsCompBrand && !MainViewViewModel.IsDINANPCUBrand;
            }
        }

        /// <summary>
        /// The numbered rows are editable unless in APP-only mode or for the DINANPCU brand.
        /// </summary>
        public bool LevelsEditIsVisible
        {
            get
            {
                return !APPModeOnly && !MainViewViewModel.IsDINANPCUBrand;
            }
        }

        #region Fueling Options

        private string _powerLevelFuelingOptionsTitle;
        public string PowerLevelFuelingOptionsTitle
        {
            get
            {
                return _powerLevelFuelingOptionsTitle;
            }
            // Like the other panel flags, this setter calls RefreshDisplay, because the list,
            // tiles, headers and extra sections all depend on which panel is open.
            set
            {
                if (_powerLevelFuelingOptionsTitle != value)
                {
                    _powerLevelFuelingOptionsTitle = value;
                    SafePropertyChanged("PowerLevelFuelingOptionsTitle");
                    RefreshDisplay();
                }
            }
        }

        private bool _powerLevelFuelingOptionsIsVisible = false;
        public bool PowerLevelFuelingOptionsIsVisible
        {
            get
            {
                return _powerLevelFuelingOptionsIsVisible;
            }
            // Setting this true hides the power-level list, the graphics and the first header row
            // through their getters.
            set
            {
                if (_powerLevelFuelingOptionsIsVisible != value)
                {
                    _powerLevelFuelingOptionsIsVisible = value;
                    SafePropertyChanged("PowerLevelFuelingOptionsIsVisible");
                    RefreshDisplay();
                }
            }
        }

        private bool _powerLevelAPPFuelingIsVisible = false;
        public bool PowerLevelAPPFuelingIsVisible
        {
            get
            {
                return _powerLevelAPPFuelingIsVisible;
            }
            set
            {
                if (_powerLevelAPPFuelingIsVisible != value)
                {
                    _powerLevelAPPFuelingIsVisible = value;
                    SafePropertyChanged("PowerLevelAPPFuelingIsVisible");
                    RefreshDisplay();
                }
            }
        }

        /// <summary>
        /// This holds the APP fueling value for the power level at ArrayIndex. It is read from the
        /// device when the panel opens and replaced in UpdateCommand.
        /// </summary>
        private int _appFuelingSetpoint = 0;
        public int APPFuelingSetpoint
        {
            get
            {
                return _appFuelingSetpoint;
            }
            set
            {
                if (_appFuelingSetpoint != value)
                {
                    _appFuelingSetpoint = value;
                    SafePropertyChanged("APPFuelingSetpoint");
                }
            }
        }

        private bool _powerLevelBoostFuelingIsVisible = false;
        public bool PowerLevelBoostFuelingIsVisible
        {
            get
            {
                return _powerLevelBoostFuelingIsVisible;
            }
            set
            {
                if (_powerLevelBoostFuelingIsVisible != value)
                {
                    _powerLevelBoostFuelingIsVisible = value;
                    SafePropertyChanged("PowerLevelBoostFuelingIsVisible");
                    RefreshDisplay();
                }
            }
        }

        /// <summary>
        /// This holds the boost value in psi for the power level at ArrayIndex. It also notifies
        /// its display string, so a setpoint of 10 shows "10 psi".
        /// </summary>
        private int _boostFuelingSetpoint = 0;
        public int BoostFuelingSetpoint
        {
            get
            {
                return _boostFuelingSetpoint;
            }
            set
            {
                if (_boostFuelingSetpoint != value)
                {
                    _boostFuelingSetpoint = value;
                    SafePropertyChanged("BoostFuelingSetpoint");
                    SafePropertyChanged("BoostFuelingSetpointString");
                }
            }
        }

        public string BoostFuelingSetpointString
        {
            get
            {
                return $"{BoostFuelingSetpoint} psi";  // NOT TRANSLATABLE
            }
        }

        private bool _powerLevelTimingFuelingIsVisible = false;
        public bool PowerLevelTimingFuelingIsVisible
        {
            get
            {
                return _powerLevelTimingFuelingIsVisible;
            }
            set
            {
                if (_powerLevelTimingFuelingIsVisible != value)
                {
                    _powerLevelTimingFuelingIsVisible = value;
                    SafePropertyChanged("PowerLevelTimingFuelingIsVisible");
                    RefreshDisplay();
                }
            }
        }

        /// <summary>
        /// This holds the timing value for the power level at ArrayIndex, filled and updated the
        /// same way as the other two setpoints.
        /// </summary>
        private int _timingFuelingSetpoint = 0;
        public int TimingFuelingSetpoint
        {
            get
            {
                return _timingFuelingSetpoint;
            }
            set
            {
                if (_timingFuelingSetpoint != value)
                {
                    _timingFuelingSetpoint = value;
                    SafePropertyChanged("TimingFuelingSetpoint");
                }
            }
        }

        private string _powerLevelFuelingSettingTitle;
        public string PowerLevelFuelingSettingTitle
        {
            get
            {
                return _powerLevelFuelingSettingTitle;
            }
            set
            {
                if (_powerLevelFuelingSettingTitle != value)
                {
                    _powerLevelFuelingSettingTitle = value;
                    SafePropertyChanged("PowerLevelFuelingSettingTitle");
                }
            }
        }

        private bool _powerLevelFuelingSettingIsVisible = false;
        public bool PowerLevelFuelingSettingIsVisible
        {
            get
            {
                return _powerLevelFuelingSettingIsVisible;
            }
            set
            {
                if (_powerLevelFuelingSettingIsVisible != value)
                {
                    _powerLevelFuelingSettingIsVisible = value;
                    SafePropertyChanged("PowerLevelFuelingSettingIsVisible");
                }
            }
        }

        /// <summary>
        /// These HasInfo flags store whether the matching feature has an info message for this SKU.
        /// They are set to true in demo mode, where InfoCommand uses fixed texts.
        /// </summary>
        private bool _boostFuelingHasInfo = false;
        public bool BoostFuelingHasInfo
        {
            get
            {
                return _boostFuelingHasInfo;
            }
            set
            {
                if (_boostFuelingHasInfo != value)
                {
                    _boostFuelingHasInfo = value;
                    SafePropertyChanged("BoostFuelingHasInfo");
                }
            }
        }

        private bool _appFuelingHasInfo = false;
        public bool APPFuelingHasInfo
        {
            get
            {
                return _appFuelingHasInfo;
            }
            set
            {
                if (_appFuelingHasInfo != value)
                {
                    _appFuelingHasInfo = value;
                    SafePropertyChanged("APPFuelingHasInfo");
                }
            }
        }

        private bool _timingFuelingHasInfo = false;
        public bool TimingFuelingHasInfo
        {
            get
            {
                return _timingFuelingHasInfo;
            }
            set
            {
                if (_timingFuelingHasInfo != value)
                {
                    _timingFuelingHasInfo = value;
                    SafePropertyChanged("TimingFuelingHasInfo");
                }
            }
        }

        /// <summary>
        /// The list shows only while no fueling section or adjustment editor is open. This is the
        /// exact negation of FeatureTilesNeeded.
        /// </summary>
        public bool PowerLevelListIsVisible
        {
            get
            {
                return !(PowerLevelFuelingOptionsIsVisible || PowerLevelAPPFuelingIsVisible || PowerLevelBoostFuelingIsVisible || PowerLevelTimingFuelingIsVisible || AdjustmentEditIsVisible);
            }
        }

        /// <summary>
        /// This is hidden for the EZ brand and while editing. ShowPumpWire and ShowDiagnostics
        /// build on it.
        /// </summary>
        public bool ShowECTProtection
        {
            get
            {
                if (MainViewViewModel.IsEZBrand || AdjustmentEditIsVisible || PowerLevelFuelingOptionsIsVisible)
                    return false;
                return true;
            }
        }

        public bool ShowPumpWire
        {
            get
            {
                // This requires the ECT condition, neither PCU brand, and no open editor.
                if (ShowECTProtection && IsNotAPRPCU && IsNotDINANPCU && !AdjustmentEditIsVisible && !PowerLevelFuelingOptionsIsVisible)
                    return true;
                else
                    return false;
            }
        }

        public bool ShowDiagnostics
        {
            get
            {
                // This is the counterpart of ShowPumpWire and applies only to the two PCU brands.
                if (ShowECTProtection && ((IsAPRPCU || IsDINANPCU) && !AdjustmentEditIsVisible && !PowerLevelFuelingOptionsIsVisible))
                    return true;
                else
                    return false;
            }
        }

        public bool ShowGauges
        {
            get
            {
                // This applies only to the DINANPCU brand with no editor open. ShowBoostByGear
                // below uses the same condition.
                if (IsDINANPCU && !AdjustmentEditIsVisible && !PowerLevelFuelingOptionsIsVisible)
                    return true;
                else
                    return false;
            }
        }

        public bool ShowBoostByGear
        {
            get
            {
                if (IsDINANPCU && !AdjustmentEditIsVisible && !PowerLevelFuelingOptionsIsVisible)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// These wrap the static brand flags so the view can bind to them through this instance, in
        /// either polarity.
        /// </summary>
        public bool IsAPRPCU
        {
            get
            {
                return MainViewViewModel.IsAPRPCUBrand;
            }
        }

        public bool IsNotAPRPCU
        {
            get
            {
                return !IsAPRPCU;
            }
        }

        public bool IsDINANPCU
        {
            get
            {
                return MainViewViewModel.IsDINANPCUBrand;
            }
        }

        public bool IsNotDINANPCU
        {
            get
            {
                return !IsDINANPCU;
            }
        }

        /// <summary>
        /// This is true while any fueling section or the adjustment editor is open.
        /// </summary>
        private bool FeatureTilesNeeded
        {
            get
            {
                return PowerLevelFuelingOptionsIsVisible || PowerLevelAPPFuelingIsVisible || PowerLevelBoostFuelingIsVisible || PowerLevelTimingFuelingIsVisible || AdjustmentEditIsVisible;
            }
        }

        public bool FeatureTilesIsVisible
        {
            get
            {
                // Tiles show whenever an editing panel replaces the list, and always for the comp,
                // APRPCU and EZ brands.
                return FeatureTilesNeeded || MainViewViewModel.IsCompBrand || MainViewViewModel.IsAPRPCUBrand || MainViewViewModel.IsEZBrand;
            }
        }

        public bool FeatureTilesAlternateIsVisible
        {
            get
            {
                return MainViewViewModel.IsDINANPCUBrand;
            }
        }

        public int FeatureTilesRowHeight
        {
            get
            {
                // The height is 0 with no tiles, 80 for EZ, 120 for standard tiles and 185 when
                // only the alternate (TELLEVIK PCU) tiles apply.
                return !FeatureTilesIsVisible && !FeatureTilesAlternateIsVisible ? 0 : MainViewViewModel.IsEZBrand ? 80 : !FeatureTilesAlternateIsVisible ? 120 : 185;
            }
        }

        #endregion Fueling Options

        #endregion Adjustment Tools

        /// <summary>
        /// This is the initial six-row list with STOCK checked and every edit icon off. The
        /// APPModeOnly setter replaces the whole instance each time it runs.
        /// </summary>
        public ObservableCollectionEx<PowerLevel> PowerLevelList { get; set; } = new ObservableCollectionEx<PowerLevel>
        {
            new PowerLevel { Title = "STOCK", Value = 0, IsChecked = true, APPLevel = "..." },
            new PowerLevel { Title = "POWER LEVEL 1", Value = 1, IsChecked = false, APPLevel = "..." },
            new PowerLevel { Title = "POWER LEVEL 2", Value = 2, IsChecked = false, APPLevel = "..." },
            new PowerLevel { Title = "POWER LEVEL 3", Value = 3, IsChecked = false, APPLevel = "..." },
            new PowerLevel { Title = "POWER LEVEL 4", Value = 4, IsChecked = false, APPLevel = "..." },
            new PowerLevel { Title = "POWER LEVEL 5", Value = 5, IsChecked = false, APPLevel = "..." }
        };

        /// <summary>
        /// MinValue and MaxValue are set before Level, so the initial assignment clamps against
        /// 0..5. That assignment runs the full Level setter, because _level starts at -1.
        /// </summary>
        public PowerLevelsViewModel() : base()
        {
            _instance = this;
            MinValue = 0;
            MaxValue = 5;
            Level = MinValue;
            // The handler runs on every show event and ignores any view other than "PowerLevels".
            OnShowEvent += onShowEvent;

            // This maps raw sensitivity values 0..7 to labels. Raw 1 is the economy step "-1" and
            // raw 0 is stock "0". The keys match the Values of the picker options.
            APPLevelDisplay = new Dictionary<int, string>
            {
                {0, "0" },
                {1, "-1"},
                {2, "+1" },
                {3, "+2" },
                {4, "+3" },
                {5, "+4" },
                {6, "+5" },
                {7, "+6" }
            };
        }

        /// <summary>
        /// Besides returning the flag, this sets PowerLevelRead, which RefreshPowerLevel needs. It
        /// resets the feature to null first, so a feature from an earlier FeatureList does not
        /// remain. It returns false when neither key exists.
        /// </summary>
        public static bool GetAPPModeOnlyFlag()
        {
            PowerLevelRead = null;
            if (Feature.FeatureList.ContainsKey("PowerLevelRead"))
                PowerLevelRead = Feature.FeatureList["PowerLevelRead"];
            else if (Feature.FeatureList.ContainsKey("PowerLevel"))
                PowerLevelRead = Feature.FeatureList["PowerLevel"];

            // If only app mode available then we don't need to read value
            return PowerLevelRead != null && PowerLevelRead.HasFlag("APP only");
        }

        /// <summary>
        /// This is async void, so exceptions from the awaited steps are not returned to the caller
        /// that raised the event.
        /// </summary>
        protected async void onShowEvent(object sender, ShowEventArgs showEventArgs)
        {
            if (showEventArgs.ContentViewName != "PowerLevels" || !showEventArgs.Showing)
                return;

            // The DAQ wait comes before any flag changes or device reads in this handler.
            await GaugeViewModel.Instance.WaitForDAQStopped();

            // On the power-level main screen the switch graphic is used instead of the plain
            // graphic, and it is not used for the APRPCU brand.
            PowerLevelGraphicIsVisible = !MainViewViewModel.IsPowerLevelMainScreen;
            PowerLevelGraphicSwitchIsVisible = MainViewViewModel.IsPowerLevelMainScreen && !MainViewViewModel.IsAPRPCUBrand;

            // Showing the screen again always starts on the list with the fueling panel closed.
            PowerLevelFuelingOptionsIsVisible = false;

            // Restore settings since not part of page life cycle
            if (MainPageViewModel.Instance.IsDemoMode)
            {
                // DEMO MODE
                APPModeOnly = false;

                // If demo mode - power levels have not been refreshed - update app levels
                if (!MainViewViewModel.IsPowerLevelMainScreen)
                {
                    PowerLevelList[0].APPLevel = APPLevelDisplay[0];
                    PowerLevelList[1].APPLevel = APPLevelDisplay[1];
                    PowerLevelList[2].APPLevel = APPLevelDisplay[2];
                    PowerLevelList[3].APPLevel = APPLevelDisplay[2];
                    PowerLevelList[4].APPLevel = APPLevelDisplay[3];
                    PowerLevelList[5].APPLevel = APPLevelDisplay[3];
                }
            }
            else if (BleCentral.Connected)
            {
                // REAL MODE
                APPModeOnly = GetAPPModeOnlyFlag();

                if (PowerLevelRead != null)
                {
                    // The clamp range follows the row count: eight levels (0..7) in APP-only mode
                    // and six levels (0..5) otherwise.
                    MaxValue = APPModeOnly ? 7 : 5;
                    SafePropertyChanged("PowerLevelTitle");
                    SafePropertyChanged("PowerLevelTitleIsVisible");
                    SafePropertyChanged("StockEditIsVisible");
                    SafePropertyChanged("LevelsEditIsVisible");

                    await RefreshPowerLevel();
                }
            }
            // Layout notifications are raised in every case, including when the device is neither
            // in demo mode nor connected.
            RefreshDisplay();
        }

        protected Dictionary<int, string> APPLevelDisplay;

        #region Commands

        /// <summary>
        /// The parameter must be a boxed int, which is the Value of a row. A new Command is built
        /// on each get.
        /// </summary>
        public ICommand SelectPowerLevelCommand
        {
            get
            {
                return new Command(
                    execute: (object level) =>
                    {
                        Level = (int)level;
                    }
                );
            }
        }

        /// <summary>
        /// "LEFT" and "RIGHT" step the level by one, and any other parameter is ignored. The Level
        /// setter clamps the result.
        /// </summary>
        public ICommand PowerLevelCommand
        {
            get
            {
                return new Command(
                    execute: (object direction) =>
                    {
                        switch (direction as string)
                        {
                            case "LEFT":
                                Level--;
                                break;

                            case "RIGHT":
                                Level++;
                                break;
                        }
                    }
                );
            }
        }

        /// <summary>
        /// For the comp brand this opens the fueling-options panel for a power level, reading from
        /// the device or, in demo mode, using fixed values. Otherwise, with an "APP" feature or in
        /// demo mode, it shows the pedal-sensitivity picker for that level.
        /// </summary>
        public ICommand EditForPowerLevelCommand
        {
            get
            {
                return new Command(
                    execute: async (object level) =>
                    {
                        if (MainViewViewModel.IsCompBrand)
                        {
                            // The panel opens only when at least one of the three fueling features
                            // exists.
                            if (Feature.FeatureList.ContainsKey("BackdownLowBoostThreshold") || Feature.FeatureList.ContainsKey("APPFuelingLevel") || Feature.FeatureList.ContainsKey("TimingLevel"))
                            {
                                // SetBack returns the command it replaces. The new back command
                                // first restores that command and then closes every fueling
                                // section.
                                _previousBackCommand = MainPageViewModel.Instance.SetBack(new Command(() =>
                                {
                                    MainPageViewModel.Instance.SetBack(_previousBackCommand);
                                    PowerLevelBoostFuelingIsVisible = false;
                                    PowerLevelAPPFuelingIsVisible = false;
                                    PowerLevelTimingFuelingIsVisible = false;
                                    PowerLevelFuelingOptionsIsVisible = false;
                                    if (MainViewViewModel.IsPowerLevelMainScreen)
                                        MainPageViewModel.Instance.BackIsVisible = false;
                                }));

                                // Level 3, for example, gives ArrayIndex 2. The stock row opens
                                // nothing, although the back command has already been replaced.
                                if ((int)level > 0)    // NOT APPLICABLE TO STOCK
                                {
                                    // ArrayIndex is 0 based
                                    ArrayIndex = (int)level;
                                    if (ArrayIndex > 0)
                                    {
                                        ArrayIndex--;

                                        // The title and panel are set before the reads, so the
                                        // panel is already open while the busy indicator covers
                                        // the awaited reads.
                                        PowerLevelFuelingOptionsTitle = $"Power Level {level} Fuel Settings";
                                        PowerLevelFuelingOptionsIsVisible = true;

                                        MainPageViewModel.Instance.BusyIndicator = true;

                                        Feature feature;
                                        string info;

                                        // Each section is shown only when its feature exists. Its
                                        // bounds are taken from the feature for this ArrayIndex
                                        // before the setpoint is read.
                                        PowerLevelBoostFuelingIsVisible = Feature.FeatureList.ContainsKey("BackdownLowBoostThreshold");
                                        if (PowerLevelBoostFuelingIsVisible)
                                        {
                                            feature = Feature.FeatureList["BackdownLowBoostThreshold"];
                                            BoostMaximum = feature.GetMaximum(ArrayIndex);
                                            BoostMinimum = feature.GetMinimum(ArrayIndex);
                                            BoostFuelingSetpoint = await feature.ReadInt(true, ArrayIndex);
                                            BoostFuelingHasInfo = feature.GetSkuSpecificMessage(TemplateMessageTypes.info, out info);
                                        }

                                        PowerLevelAPPFuelingIsVisible = Feature.FeatureList.ContainsKey("APPFuelingLevel");
                                        if (PowerLevelAPPFuelingIsVisible)
                                        {
                                            feature = Feature.FeatureList["APPFuelingLevel"];
                                            Maximum = feature.GetMaximum(ArrayIndex);
                                            Minimum = feature.GetMinimum(ArrayIndex);
                                            // This uses the same ArrayIndex as the boost read, so
                                            // all three sections describe one power level.
                                            APPFuelingSetpoint = await feature.ReadInt(true, ArrayIndex);
                                            APPFuelingHasInfo = feature.GetSkuSpecificMessage(TemplateMessageTypes.info, out info);
                                        }

                                        PowerLevelTimingFuelingIsVisible = Feature.FeatureList.ContainsKey("TimingLevel");
                                        if (PowerLevelTimingFuelingIsVisible)
                                        {
                                            feature = Feature.FeatureList["TimingLevel"];
                                            Maximum = feature.GetMaximum(ArrayIndex);
                                            Minimum = feature.GetMinimum(ArrayIndex);
                                            TimingFuelingSetpoint = await feature.ReadInt(true, ArrayIndex);
                                            TimingFuelingHasInfo = feature.GetSkuSpecificMessage(TemplateMessageTypes.info, out info);
                                        }

                                        // The busy indicator is cleared only after all three reads
                                        // have completed.
                                        MainPageViewModel.Instance.BusyIndicator = false;
                                    }
                                }
                            }
                            else if (MainPageViewModel.Instance.IsDemoMode)
                            {
                                // Back command
                                _previousBackCommand = MainPageViewModel.Instance.SetBack(new Command(() =>
                                {
                                    MainPageViewModel.Instance.SetBack(_previousBackCommand);
                                    PowerLevelBoostFuelingIsVisible = false;
                                    PowerLevelAPPFuelingIsVisible = false;
                                    PowerLevelTimingFuelingIsVisible = false;
                                    PowerLevelFuelingOptionsIsVisible = false;
                                    if (MainViewViewModel.IsCompBrand)
                                        MainPageViewModel.Instance.BackIsVisible = false;
                                }));

                                if ((int)level > 0)    // NOT APPLICABLE TO STOCK
                                {
                                    // ArrayIndex is 0 based
                                    ArrayIndex = (int)level;
                                    if (ArrayIndex > 0)
                                    {
                                        ArrayIndex--;

                                        PowerLevelBoostFuelingIsVisible = true;
                                        BoostMaximum = 45;
                                        BoostMinimum = 0;
                                        BoostFuelingSetpoint = 10;
                                        BoostFuelingHasInfo = true;

                                        PowerLevelAPPFuelingIsVisible = true;
                                        Maximum = 5;
                                        Minimum = 1;
                                        APPFuelingSetpoint = 1;
                                        APPFuelingHasInfo = true;

                                        PowerLevelTimingFuelingIsVisible = true;
                                        TimingFuelingSetpoint = 1;
                                        TimingFuelingHasInfo = true;

                                        PowerLevelFuelingOptionsTitle = $"Power Level {level} Fuel Settings";
                                        PowerLevelFuelingOptionsIsVisible = true;
                                    }
                                }
                            }
                        }
                        else if (Feature.FeatureList.ContainsKey("APP") || MainPageViewModel.Instance.IsDemoMode)
                        {
                            // The list starts with ECONOMY (Value "1") before STOCK (Value "0").
                            // For those two rows the index and the Value differ, and from index 2
                            // to 7 they match. CANCEL is last, at index 8.
                            var optionList = new ObservableCollection<OptionItem>
                            {
                               new OptionItem { Text = "ECONOMY -1", Value = "1" },
                               new OptionItem { Text = "STOCK", Value = "0" },
                               new OptionItem { Text = "CRUISE +1", Value = "2" },
                               new OptionItem { Text = "DRIVE +2", Value = "3" },
                               new OptionItem { Text = "SPORT +3", Value = "4" },
                               new OptionItem { Text = "EXTREME +4", Value = "5" },
                               new OptionItem { Text = "HOT +5", Value = "6" },
                               new OptionItem { Text = "LUDICROUS +6", Value = "7" },
                               new OptionItem { Text = "CANCEL", Value = "CANCEL", BackgroundColor = Color.FromArgb("#BF32B0FF") }
                            };

                            int selectedOptionIndex = -1;

                            int powerLevel = (int)level;

                            // Asynchronously show option picker dialog
                            await Task.Run(async () =>
                            {
                                // In demo mode the preselected index is the level minus one. For
                                // example, level 3 preselects index 2, CRUISE +1. The stock row
                                // gives -1.
                                if (MainPageViewModel.Instance.IsDemoMode)
                                {
                                    // Set to some value for demo purposes
                                    // subtract 1 so we don't get "stock"
                                    selectedOptionIndex = powerLevel - 1;
                                }
                                else
                                {
                                    APPLevel = Feature.FeatureList["APP"];
                                    // The shared APP feature is pointed at this power level's
                                    // address before it is read.
                                    APPLevel.EEPROMAddress = APPLevel.APPLevelAddressList[powerLevel];
                                    var level = await APPLevel.ReadInt(true, 0);
                                    // A raw level outside 0..7 is reported to analytics and
                                    // treated as 0 so the optionList lookup below cannot go out of
                                    // range or reach the CANCEL entry.
                                    if (level < 0 || level >= optionList.Count - 1)
                                    {
                                        MainPageViewModel.Instance.AnalyticsTrackEvent("Bad APP Level", new Dictionary<string, string> { { "Bad APP Level", $"{level}" } });
                                        level = 0;
                                    }

                                    // This turns a raw value into the index of the option with
                                    // that Value. For example, raw 0 reads optionList[0].Value
                                    // "1", which gives index 1, the STOCK row. Raw 1 reads "0",
                                    // which gives index 0, ECONOMY. Raw 4 gives index 4, SPORT +3.
                                    selectedOptionIndex = int.Parse(optionList[Math.Max(level, 0)].Value);
                                    // This clamps to Count, not Count - 1, so it bounds the index
                                    // at 9 rather than to a valid item; with raw levels limited to
                                    // 0..7 it never changes the value, because the Values top out
                                    // at 7.
                                    selectedOptionIndex = Math.Min(optionList.Count, selectedOptionIndex);
                                }

                                // The picker is not awaited. The selection is handled later in
                                // this callback, which receives the Value string of the chosen
                                // option.
                                MainPageViewModel.Instance.OptionPickerDialogAsync("PEDAL SENSITIVITY", $"Select to Edit / Update the Pedal Sensitivity setting for Power Level {powerLevel}", optionList, selectedOptionIndex, "CANCEL", new Command<string>(selection =>
                                {
                                    if (selection != "CANCEL")
                                    {
                                        // Every option except CANCEL has a numeric Value, so this
                                        // parse receives "0" to "7".
                                        var sensitivityLevel = int.Parse(selection);

                                        Task.Run(async () =>
                                        {
                                            // The address is set again at write time because the
                                            // shared feature's EEPROMAddress may have been
                                            // switched for another level since the picker opened.
                                            APPLevel.EEPROMAddress = APPLevel.APPLevelAddressList[powerLevel];
                                            // BitConverter.GetBytes on an int gives four bytes in
                                            // the machine's byte order, and all four are passed to
                                            // WriteBytes.
                                            var bytes = BitConverter.GetBytes(sensitivityLevel);
                                            await APPLevel.WriteBytes(bytes, true);
                                            // Updating the cache keeps a later refresh that reuses
                                            // _levels in line with the value just written.
                                            if (_levels != null && powerLevel < _levels.Count)
                                                _levels[powerLevel] = sensitivityLevel;
                                            UpdateAPPLevelDisplay(powerLevel, sensitivityLevel);
                                        });
                                        // The status message is set right away, before the
                                        // background write finishes.
                                        StatusMessage = $"level: {level} sensitivity level: {sensitivityLevel}";
                                    }
                                    // The dialog closes for both CANCEL and a selection.
                                    MainPageViewModel.Instance.ShowOptionPickerDialog = false;
                                }));
                            });
                        }
                    }
                );
            }
        }

        public ICommand EditFuelingCommand
        {
            get
            {
                return new Command(
                    execute: (object type) =>
                    {
                        // An unknown type string makes Enum.Parse throw before any state changes.
                        // Type is set before AdjustmentValue so the right slider is notified.
                        Type = (AdjustmentType)Enum.Parse(typeof(AdjustmentType), type as string);
                        switch (type as string)
                        {
                            case "BOOST":
                                AdjustmentTitle = "Boost Fuel Setting";
                                AdjustmentValue = BoostFuelingSetpoint;
                                break;

                            case "APP":
                                AdjustmentTitle = "Accelerator Pedal Position Based Fueling";
                                AdjustmentValue = APPFuelingSetpoint;
                                break;

                            case "TIMING":
                                AdjustmentTitle = "Timing Fuel Setting";
                                AdjustmentValue = TimingFuelingSetpoint;
                                break;
                        }

                        // The editor's back command restores the options panel's back command and
                        // returns to the options panel without writing.
                        _previousBackCommandAdjustment = MainPageViewModel.Instance.SetBack(new Command(() =>
                        {
                            MainPageViewModel.Instance.SetBack(_previousBackCommandAdjustment);
                            AdjustmentEditIsVisible = false;
                            PowerLevelFuelingOptionsIsVisible = true;
                        }));

                        // The editor is shown before the options panel is hidden, so
                        // PowerLevelListIsVisible stays false throughout.
                        AdjustmentEditIsVisible = true;
                        PowerLevelFuelingOptionsIsVisible = false;
                    }
                );
            }
        }

        public ICommand UpdateCommand
        {
            get
            {
                return new Command(
                    execute: async () =>
                    {
                        // Write only when not in demo mode and ArrayIndex holds a valid value
                        if (!MainPageViewModel.Instance.IsDemoMode && ArrayIndex >= 0)
                        {
                            // The setpoint is copied from the editor and then written at the power
                            // level's ArrayIndex. If the feature is missing, only the local
                            // setpoint changes. In demo mode nothing is copied or written.
                            switch (Type)
                            {
                                case AdjustmentType.BOOST:
                                    BoostFuelingSetpoint = AdjustmentValue;
                                    if (Feature.FeatureList != null && Feature.FeatureList.ContainsKey("BackdownLowBoostThreshold"))
                                        await Feature.FeatureList["BackdownLowBoostThreshold"].WriteInt(AdjustmentValue, true, ArrayIndex);
                                    break;
                                case AdjustmentType.APP:
                                    APPFuelingSetpoint = AdjustmentValue;
                                    if (Feature.FeatureList != null && Feature.FeatureList.ContainsKey("APPFuelingLevel"))
                                        await Feature.FeatureList["APPFuelingLevel"].WriteInt(AdjustmentValue, true, ArrayIndex);
                                    break;
                                case AdjustmentType.TIMING:
                                    TimingFuelingSetpoint = AdjustmentValue;
                                    if (Feature.FeatureList != null && Feature.FeatureList.ContainsKey("TimingLevel"))
                                        await Feature.FeatureList["TimingLevel"].WriteInt(AdjustmentValue, true, ArrayIndex);
                                    break;
                            }
                        }

                        // Like the editor's back command, this restores the options panel's back
                        // command. The saved command is then cleared, and the view returns to the
                        // options panel.
                        MainPageViewModel.Instance.SetBack(_previousBackCommandAdjustment);
                        _previousBackCommandAdjustment = null;
                        AdjustmentEditIsVisible = false;
                        PowerLevelFuelingOptionsIsVisible = true;
                    }
                );
            }
        }

        public ICommand InfoCommand
        {
            get
            {
                return new Command(
                    execute: async (object type) =>
                    {
                        // Demo mode shows fixed texts. An unknown type string shows an empty
                        // message.
                        if (MainPageViewModel.Instance.IsDemoMode)
                        {
                            string info = string.Empty;
                            switch (type as string)
                            {
                                case "BOOST":
                                    info = "Maximum fueling is achieved at the selected boost PSI. Selecting a PSI higher than the turbo can produce will limit maximum horsepower.";
                                    break;
                                case "APP":
                                    info = "This adjusts fuel delivery based on Accelerator Pedal Position (APP).\n\nLevel 5 is most aggressive.";
                                    break;
                                case "TIMING":
                                    info = "This adjusts fuel injection timing.  Level 5 is most advanced.  Level 1 uses OEM timing.";
                                    break;
                            }
                            await MainPageViewModel.Instance.MessageBoxAsync("INFORMATION", info,"","OK", 0, false, Colors.DarkOliveGreen);
                        }
                        else
                        {
                            Feature feature = null;
                            switch (type as string)
                            {
                                case "BOOST":
                                    if (Feature.FeatureList != null && Feature.FeatureList.ContainsKey("BackdownLowBoostThreshold"))
                                        feature = Feature.FeatureList["BackdownLowBoostThreshold"];
                                    break;
                                case "APP":
                                    if (Feature.FeatureList != null && Feature.FeatureList.ContainsKey("APPFuelingLevel"))
                                        feature = Feature.FeatureList["APPFuelingLevel"];
                                    break;
                                case "TIMING":
                                    if (Feature.FeatureList != null && Feature.FeatureList.ContainsKey("TimingLevel"))
                                        feature = Feature.FeatureList["TimingLevel"];
                                    break;
                            }

                            // When the feature is missing or has no info message for this SKU,
                            // nothing is shown.
                            if (feature != null)
                            {
                                string info = string.Empty;
                                if (feature.GetSkuSpecificMessage(TemplateMessageTypes.info, out info))
                                    await MainPageViewModel.Instance.MessageBoxAsync("INFORMATION", info,"","OK", 0, false, Colors.DarkOliveGreen);
                            }
                        }
                    }
                );
            }
        }

        /// <summary>
        /// An out-of-range row is ignored. sensitivityLevel must be a key of APPLevelDisplay, and
        /// the picker's values 0..7 all are.
        /// </summary>
        protected void UpdateAPPLevelDisplay(int powerLevel, int sensitivityLevel)
        {
            if (powerLevel >= 0 && powerLevel < PowerLevelList.Count)
            {
                PowerLevelList[powerLevel].APPLevel = APPLevelDisplay[sensitivityLevel];
            }
        }
        /// <summary>
        /// This forwards the feature ID to the main view's command, so feature tiles on this screen
        /// act like those on the main view.
        /// </summary>
        public ICommand SelectFeatureCommand
        {
            get
            {
                return new Command(
                    execute: (featureID) =>
                    {
                        MainViewViewModel.Instance.SelectFeatureCommand.Execute(featureID);
                    }
                );
            }
        }

        #endregion Commands
        /// <summary>
        /// This is one row of the power-level list. Its Value is compared with Level to set
        /// IsChecked.
        /// </summary>
        public class PowerLevel : INotifyPropertyChanged
        {
            public string Title { get; set; }

            public int Value { get; set; }
            private bool _isChecked;
            /// <summary>
            /// IsNotChecked is notified together with IsChecked, so bindings to either side stay in
            /// step.
            /// </summary>
            public bool IsChecked
            {
                get
                {
                    return _isChecked;
                }
                set
                {
                    if (_isChecked != value)
                    {
                        _isChecked = value;
                        SafePropertyChanged("IsChecked");
                        SafePropertyChanged("IsNotChecked");
                    }
                }
            }

            public bool IsNotChecked
            {
                get
                {
                    return !IsChecked;
                }
            }

            private string _appLevel;
            /// <summary>
            /// This is the label shown in the row's APP column, such as "...", "+2", "Err" or
            /// "Edit".
            /// </summary>
            public string APPLevel
            {
                get
                {
                    return _appLevel;
                }
                set
                {
                    if (_appLevel != value)
                    {
                        _appLevel = value;
                        SafePropertyChanged("APPLevel");
                    }
                }
            }

            /// <summary>
            /// This plain property raises no change notification, so it must be set when the row is
            /// created.
            /// </summary>
            public bool IsEditVisible { get; set; }

            #region INotifyPropertyChanged

            /// <summary>
            /// Event raised to indicate property has changed and should be re-rendered
            /// </summary>
            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Invokes the <see cref="PropertyChanged"/> event to indicate property has changed
            /// and should be re-rendered
            /// </summary>
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            /// <summary>
            /// Invokes the <see cref="PropertyChanged"/> event but ensures the event is run
            /// on the main UI thread which is required for any UI updates in response
            /// to property change events (e.g. bind-> get's fired in response to the change event)
            /// </summary>
            /// <param name="name"></param>
            protected void SafePropertyChanged(string name)
            {
                // The event is queued on the main thread without waiting, so handlers run after
                // the setter has returned, not during it.
                MainThread.InvokeOnMainThreadAsync(() => OnPropertyChanged(name));
            }
            #endregion INotifyPropertyChanged
        }
    }
}
