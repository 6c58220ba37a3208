using System.Collections.ObjectModel;
using System.Text.Json;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.PlatformConfiguration.TizenSpecific;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using Parallax.Models;
using DrasaRio.Models;
using static Microsoft.Maui.Devices.DeviceDisplay;
using System.Diagnostics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Text.Unicode;

namespace Parallax.ViewModels
{
    public class GaugeViewModel : BaseViewModel
    {
        private static GaugeViewModel _instance;
        public static GaugeViewModel Instance
        {
            get { return _instance; }
        }

        private int _gaugeCollectionViewSpan;
        private bool _hasUnevenRows;
        private string _headerEditText;
        private bool _showHeaderEdit;
        private bool _showHeaderAdd;

        private bool _gaugeListIsVisible;
        private bool _pidListIsVisible;
        private bool _gaugeParametersIsVisible;

        private bool _addModeIsVisible;
        private bool _editModeIsVisible;

        private string _recordingFilename;
        private string _recordingText;
        private Stopwatch _recordingStopwatch = new Stopwatch();
        private bool _isRecording;
        private const int _maxRecordingSeconds = 10 * 60;
        private bool _showEmailLogs;

        private bool _labelColorIsExpanded;
        private bool _dataColorIsExpanded;
        private bool _gaugeDisplayTypeIsExpanded;

        public Action<int> ScrollToBottomAction;
        public Action PerformLayout;

        private Stack<ICommand> _savedBackCommand = new Stack<ICommand>();

        private Gauge _selectedGauge;
        protected OBD_Basic_PIDs PIDs;

        private const int MAX_GAUGES = 6;

        #region observable

        public string Header { get; set; }
        public int GaugeCollectionViewSpan
        {
            set
            {
                if (_gaugeCollectionViewSpan != value)
                {
                    _gaugeCollectionViewSpan = value;
                    SafePropertyChanged("GaugeCollectionViewSpan");
                    SafePropertyChanged("ScreenWidth");
                }
            }
            get { return _gaugeCollectionViewSpan; }
        }
        public double ScreenWidth
        {
            get { return Microsoft.Maui.Devices.DeviceDisplay.Current.MainDisplayInfo.Width; }
        }
        public bool HasUnevenRows
        {
            set
            {
                if (_hasUnevenRows != value)
                {
                    _hasUnevenRows = value;
                    SafePropertyChanged("HasUnevenRows");
                }
            }
            get { return _hasUnevenRows; }
        }
        public string HeaderEditText
        {
            set
            {
                if (_headerEditText != value)
                {
                    _headerEditText = value;
                    SafePropertyChanged("HeaderEditText");
                }
            }
            get { return _headerEditText; }
        }
        public bool ShowHeaderEdit
        {
            set
            {
                if (_showHeaderEdit != value)
                {
                    _showHeaderEdit = value;
                    SafePropertyChanged("ShowHeaderEdit");
                }
            }
            get { return _showHeaderEdit; }
        }
        public bool ShowHeaderAdd
        {
            set
            {
                if (_showHeaderAdd != value)
                {
                    _showHeaderAdd = value;
                    SafePropertyChanged("ShowHeaderAdd");
                }
            }
            get { return _showHeaderAdd; }
        }

        public bool GaugeListIsVisible
        {
            set
            {
                if (_gaugeListIsVisible != value)
                {
                    _gaugeListIsVisible = value;
                    SafePropertyChanged("GaugeListIsVisible");
                    if (_gaugeListIsVisible)
                    {
                        Header = "Gauges";
                        SafePropertyChanged("Header");
                    }
                }
            }
            get { return _gaugeListIsVisible; }
        }
        public bool PIDListIsVisible
        {
            set
            {
                if (_pidListIsVisible != value)
                {
                    _pidListIsVisible = value;
                    SafePropertyChanged("PIDListIsVisible");
                    if (_pidListIsVisible)
                    {
                        Header = "Parameters";
                        SafePropertyChanged("Header");
                    }
                }
            }
            get { return _pidListIsVisible; }
        }
        public bool GaugeParametersIsVisible
        {
            set
            {
                if (_gaugeParametersIsVisible != value)
                {
                    _gaugeParametersIsVisible = value;
                    SafePropertyChanged("GaugeParametersIsVisible");
                    if (_gaugeParametersIsVisible)
                    {
                        Header = SelectedGauge != null ? SelectedGauge.Name : "Parameter Configuration";
                        SafePropertyChanged("Header");
                    }
                }
            }
            get { return _gaugeParametersIsVisible; }
        }
        public bool AddModeIsVisible
        {
            set
            {
                if (_addModeIsVisible != value)
                {
                    _addModeIsVisible = value;
                    SafePropertyChanged("AddModeIsVisible");
                }
            }
            get { return _addModeIsVisible; }
        }
        public bool EditModeIsVisible
        {
            set
            {
                if (_editModeIsVisible != value)
                {
                    _editModeIsVisible = value;

                    // if no items to edit, then turn off edit mode
                    if (_editModeIsVisible && GaugeList.Count == 0)
                    {
                        _editModeIsVisible = false;
                    }

                    SafePropertyChanged("EditModeIsVisible");
                    SafePropertyChanged("ViewCellIsEnabled");
                }
            }
            get { return _editModeIsVisible; }
        }
        public bool ViewCellIsEnabled
        {
            get {
                if (DeviceInfo.Current.Platform == DevicePlatform.iOS)
                {
                    return EditModeIsVisible;
                }
                else
                {
                    return true;
                }
            }
        }
        public bool IsRecording
        {
            get { return _isRecording; }
            set
            {
                if (_isRecording != value)
                {
                    if (_isRecording)
                    {
                        // stop recording
                        _recordingStopwatch.Reset();

                        // show email window
                        if (!string.IsNullOrEmpty(_recordingFilename) && File.Exists(_recordingFilename))
                        {
                            _recordingText = File.ReadAllTextAsync(_recordingFilename).Result;
                            if (!string.IsNullOrEmpty(_recordingText))
                            {
                                ShowEmailLogs = true;
                            }
                        }
                    }
                    else
                    {
                        // start recording
                        _recordingStopwatch.Restart();

                        // set filename
                        _recordingFilename = $"{FileSystem.AppDataDirectory}/DataLog_{DateTime.Now.ToString("yyyy-MM-dd_HH:mm:ss.fff")}.csv";

                        // generate CSV header
                        string line = "Timestamp,";
                        foreach(var gauge in GaugeList)
                        {
                            line += $"{gauge.Name},";
                        }
                        line = line.Substring(0,line.Length - 1) + "\r\n";

                        // create new CSV file on disk, before the DAQ loop appends to it
                        File.WriteAllText(_recordingFilename, line);
                    }

                    _isRecording = value;
                    SafePropertyChanged("IsRecording");
                    SafePropertyChanged("RecordingTime");
                }
            }
        }
        public string RecordingTime
        {
            get { return $"{_recordingStopwatch.Elapsed.ToString("mm\\:ss")}"; }
        }
        public string LogEmailAddress { set; get; }
        public bool ShowEmailLogs
        {
            set
            {
                if (_showEmailLogs != value)
                {
                    _showEmailLogs = value;
                    SafePropertyChanged("ShowEmailLogs");
                }
            }
            get { return _showEmailLogs; }
        }

        public Color LabelColor
        {
            set
            {
                if ((SelectedGauge != null) &&
                    (SelectedGauge.LabelColor != value))
                {
                    MainPageViewModel.Instance.AnalyticsTrackEvent("Change PID Label Color", null);
                    SelectedGauge.LabelColor = value;
                    SafePropertyChanged("LabelColor");
                }
            }
            get
            {
                if (SelectedGauge == null)
                {
                    return Colors.Transparent;
                }
                else
                {
                    return SelectedGauge.LabelColor;
                }
            }
        }
        public bool LabelColorIsExpanded
        {
            set
            {
                if (_labelColorIsExpanded != value)
                {
                    _labelColorIsExpanded = value;
                    SafePropertyChanged("LabelColorIsExpanded");
                }
            }
            get { return _labelColorIsExpanded; }
        }
        public Color DataColor
        {
            set
            {
                if ((SelectedGauge != null) && (SelectedGauge.DataColor != value))
                {
                    MainPageViewModel.Instance.AnalyticsTrackEvent("Change PID Data Color", null);
                    SelectedGauge.DataColor = value;
                    SafePropertyChanged("DataColor");
                }
            }
            get
            {
                if (SelectedGauge == null)
                {
                    return Colors.Transparent;
                }
                else
                {
                    return SelectedGauge.DataColor;
                }
            }
        }
        public bool DataColorIsExpanded
        {
            set
            {
                if (_dataColorIsExpanded != value)
                {
                    _dataColorIsExpanded = value;
                    SafePropertyChanged("DataColorIsExpanded");
                }
            }
            get { return _dataColorIsExpanded; }
        }
        public string GaugeDisplayType
        {
            set
            {
                if (SelectedGauge != null)
                {
                    if (SelectedGauge.GaugeType.ToString() != value)
                    {
                        MainPageViewModel.Instance.AnalyticsTrackEvent("Change Gauge Type", null);
                        SelectedGauge.GaugeTypeString = value;
                        SafePropertyChanged("GaugeDisplayType");
                    }
                }
            }
            get
            {
                if (SelectedGauge == null)
                {
                    return "NONE";
                }
                else
                {
                    return SelectedGauge.GaugeTypeString;
                }
            }
        }
        public bool GaugeDisplayTypeIsExpanded
        {
            set
            {
                if (_gaugeDisplayTypeIsExpanded != value)
                {
                    _gaugeDisplayTypeIsExpanded = value;
                    SafePropertyChanged("GaugeDisplayTypeIsExpanded");
                }
            }
            get { return _gaugeDisplayTypeIsExpanded; }
        }
        public string GaugeParameterName
        {
            get
            {
                if (SelectedGauge == null)
                {
                    return "NONE";
                }
                else
                {
                    return SelectedGauge.ShortName;
                }
            }
        }

        protected void UpdateDisplayUnitsList(Gauge gauge)
        {
            if (gauge != null)
            {
                _ignoreSelectedGaugeUpdates = true;
                if (DisplayUnitsList == null)
                {
                    DisplayUnitsList = new ObservableCollection<Conversion>();
                }
                DisplayUnitsList.Clear();

                // only display if there are available conversions
                if (gauge.OBD_PID.Conversions != null)
                {
                    // only show if there are multiple conversions to choose from
                    if ((gauge.OBD_PID.Conversions != null) && (gauge.OBD_PID.Conversions.Count() > 0) && (!string.IsNullOrEmpty(gauge.OBD_PID.Conversions[0].Unit.Text)))
                    {
                        UnitsOption1IsVisible = true;
                        UnitsOption1Text = gauge.OBD_PID.Conversions[0].Unit.Text;
                        UnitsOption1Type = gauge.OBD_PID.Conversions[0].Type.Text;
                        UnitsOption1IsSelected = UnitsOption1Type.Equals(gauge.CurrentConversionType);
                    }
                    else
                    {
                        UnitsOption1IsVisible = false;
                    }

                    // only show if there are multiple conversions to choose from
                    if ((gauge.OBD_PID.Conversions != null) && (gauge.OBD_PID.Conversions.Count() > 1) && (!string.IsNullOrEmpty(gauge.OBD_PID.Conversions[1].Unit.Text)))
                    {
                        UnitsOption2IsVisible = true;
                        UnitsOption2Text = gauge.OBD_PID.Conversions[1].Unit.Text;
                        UnitsOption2Type = gauge.OBD_PID.Conversions[1].Type.Text;
                        UnitsOption2IsSelected = UnitsOption2Type.Equals(gauge.CurrentConversionType);
                    }
                    else
                    {
                        UnitsOption2IsVisible = false;
                    }

                    // only show if there are multiple conversions to choose from
                    if ((gauge.OBD_PID.Conversions != null) && (gauge.OBD_PID.Conversions.Count() > 2) && (!string.IsNullOrEmpty(gauge.OBD_PID.Conversions[2].Unit.Text)))
                    {
                        UnitsOption3IsVisible = true;
                        UnitsOption3Text = gauge.OBD_PID.Conversions[2].Unit.Text;
                        UnitsOption3Type = gauge.OBD_PID.Conversions[2].Type.Text;
                        UnitsOption3IsSelected = UnitsOption3Type.Equals(gauge.CurrentConversionType);
                    }
                    else
                    {
                        UnitsOption3IsVisible = false;
                    }
                }
                _ignoreSelectedGaugeUpdates = false;
                SelectedDisplayUnits = SelectedGauge.CurrentConversionType;
            }
            else
            {
                SelectedDisplayUnits = "";
            }
        }

        public Gauge SelectedGauge
        {
            set
            {
                if (_selectedGauge != value)
                {
                    _selectedGauge = value;
                    SafePropertyChanged("SelectedGauge");
                    SafePropertyChanged("LabelColor");
                    SafePropertyChanged("DataColor");
                    SafePropertyChanged("GaugeDisplayType");
                    SafePropertyChanged("GaugeParameterName");
                    UpdateDisplayUnitsList(SelectedGauge);
                }
            }
            get { return _selectedGauge; }
        }
        private ObservableCollection<Gauge> _gaugeList;
        public ObservableCollection<Gauge> GaugeList
        {
            set
            {
                if (_gaugeList != value)
                {
                    _gaugeList = value;
                    SafePropertyChanged("GaugeList");
                }
            }
            get { return _gaugeList; }
        }

        private ObservableCollection<Conversion> _displayUnitsList;
        public ObservableCollection<Conversion> DisplayUnitsList
        {
            set
            {
                if (_displayUnitsList != value)
                {
                    _displayUnitsList = value;
                    SafePropertyChanged("DisplayUnitsList");
                    SafePropertyChanged("DisplayUnitsSectionHeight");
                    SafePropertyChanged("DisplayUnitsSectionIsVisible");
                }
            }
            get { return _displayUnitsList; }
        }
        public int DisplayUnitsSectionHeight
        {
            get
            {
                int size = 90;
                if ((DisplayUnitsList != null) && (DisplayUnitsList.Count > 0))
                {
                    size = ((DisplayUnitsList.Count + 1) * 40);
                }
                else
                {
                    size = 0;
                }
                return size;
            }
        }
        public bool DisplayUnitsSectionIsVisible
        {
            get { return UnitsOption1IsVisible || UnitsOption2IsVisible || UnitsOption3IsVisible;}
        }

        private bool _unitsOption1IsVisible;
        public bool UnitsOption1IsVisible
        {
            set
            {
                if (_unitsOption1IsVisible != value)
                {
                    _unitsOption1IsVisible = value;
                    SafePropertyChanged("UnitsOption1IsVisible");
                    SafePropertyChanged("DisplayUnitsSectionIsVisible");
                }
            }
            get { return _unitsOption1IsVisible; }
        }
        private bool _unitsOption1IsSelected;
        public bool UnitsOption1IsSelected
        {
            set
            {
                if (_unitsOption1IsSelected != value)
                {
                    _unitsOption1IsSelected = value;
                    SafePropertyChanged("UnitsOption1IsSelected");
                }
            }
            get { return _unitsOption1IsSelected; }
        }
        private string _unitsOption1Text;
        public string UnitsOption1Text
        {
            set
            {
                if (_unitsOption1Text != value)
                {
                    _unitsOption1Text = value;
                    SafePropertyChanged("UnitsOption1Text");
                }
            }
            get { return _unitsOption1Text; }
        }
        private string _unitsOption1Type;
        public string UnitsOption1Type
        {
            set
            {
                if (_unitsOption1Type != value)
                {
                    _unitsOption1Type = value;
                    SafePropertyChanged("UnitsOption1Type");
                }
            }
            get { return _unitsOption1Type; }
        }

        private bool _unitsOption2IsVisible;
        public bool UnitsOption2IsVisible
        {
            set
            {
                if (_unitsOption2IsVisible != value)
                {
                    _unitsOption2IsVisible = value;
                    SafePropertyChanged("UnitsOption2IsVisible");
                    SafePropertyChanged("DisplayUnitsSectionIsVisible");
                }
            }
            get { return _unitsOption2IsVisible; }
        }
        private bool _unitsOption2IsSelected;
        public bool UnitsOption2IsSelected
        {
            set
            {
                if (_unitsOption2IsSelected != value)
                {
                    _unitsOption2IsSelected = value;
                    SafePropertyChanged("UnitsOption2IsSelected");
                }
            }
            get { return _unitsOption2IsSelected; }
        }
        private string _unitsOption2Text;
        public string UnitsOption2Text
        {
            set
            {
                if (_unitsOption2Text != value)
                {
                    _unitsOption2Text = value;
                    SafePropertyChanged("UnitsOption2Text");
                }
            }
            get { return _unitsOption2Text; }
        }
        private string _unitsOption2Type;
        public string UnitsOption2Type
        {
            set
            {
                if (_unitsOption2Type != value)
                {
                    _unitsOption2Type = value;
                    SafePropertyChanged("UnitsOption2Type");
                }
            }
            get { return _unitsOption2Type; }
        }

        private bool _unitsOption3IsVisible;
        public bool UnitsOption3IsVisible
        {
            set
            {
                if (_unitsOption3IsVisible != value)
                {
                    _unitsOption3IsVisible = value;
                    SafePropertyChanged("UnitsOption3IsVisible");
                    SafePropertyChanged("DisplayUnitsSectionIsVisible");
                }
            }
            get { return _unitsOption3IsVisible; }
        }
        private bool _unitsOption3IsSelected;
        public bool UnitsOption3IsSelected
        {
            set
            {
                if (_unitsOption3IsSelected != value)
                {
                    _unitsOption3IsSelected = value;
                    SafePropertyChanged("UnitsOption3IsSelected");
                }
            }
            get { return _unitsOption3IsSelected; }
        }
        private string _unitsOption3Text;
        public string UnitsOption3Text
        {
            set
            {
                if (_unitsOption3Text != value)
                {
                    _unitsOption3Text = value;
                    SafePropertyChanged("UnitsOption3Text");
                }
            }
            get { return _unitsOption3Text; }
        }
        private string _unitsOption3Type;
        public string UnitsOption3Type
        {
            set
            {
                if (_unitsOption3Type != value)
                {
                    _unitsOption3Type = value;
                    SafePropertyChanged("UnitsOption3Type");
                }
            }
            get { return _unitsOption3Type; }
        }
        private bool _ignoreSelectedGaugeUpdates;
        private string _selectedDisplayUnits;
        public string SelectedDisplayUnits
        {
            set
            {
                if (_selectedDisplayUnits != value)
                {
                    _selectedDisplayUnits = value;
                    SafePropertyChanged("SelectedDisplayUnits");
                    if ((SelectedGauge != null) && !_ignoreSelectedGaugeUpdates)
                    {
                        SelectedGauge.CurrentConversionType = value;
                        if (SelectedGauge.IsGauge)
                        {
                            SelectedGauge.CalculateTickCount();
                        }
                    }
                }
            }
            get { return _selectedDisplayUnits; }
        }

        public void AddPID(PID pid)
        {
            // if VehicleType.Instance.Equals("Demo Mode") do not filter
            if (VehicleType.Instance.Equals("Demo Mode") || ((pid.SupportedVehicles != null) && pid.SupportedVehicles.Contains(VehicleType.Instance.ToString())))
            {
                PIDList list = PIDListList.Where(l => !string.IsNullOrEmpty(l.Heading) && l.Heading.Equals(pid.Group.Name)).FirstOrDefault();
                if (list == null)
                {
                    // create a new heading and add it to list
                    list = new PIDList();
                    PIDListList.Add(list);
                }
                // add pid to the list
                if (list != null)
                {
                    list.AddPID(pid);
                }
            }
            else
            {
                StatusMessage = "Pid skipped " + pid.Name;
            }
        }
        private ObservableCollection<PIDList> _pidListList;
        public ObservableCollection<PIDList> PIDListList
        {
            set
            {
                if (_pidListList != value)
                {
                    _pidListList = value;
                    SafePropertyChanged("PIDListList");
                }
            }
            get { return _pidListList; }
        }
        #endregion

        public GaugeViewModel() : base()
        {
            _instance = this;

            Header = "Gauges";
            HasUnevenRows = true;

            // register for show notification to start pid polling
            BaseViewModel.OnShowEvent += _onShowEvent;
        }

        private void ProcessPIDMessage(PIDMessage pidMessage)
        {
            if (string.IsNullOrEmpty(pidMessage.Error))
            {
                foreach (Gauge gauge in GaugeList)
                {
#if DEBUG
                    System.Diagnostics.Trace.WriteLine("Gauge.ProcessMessage: PID Id " + gauge.OBD_PID?.ID);
#endif
                    gauge.ProcessMessage(pidMessage);
                }
            }
            else
            {
                StatusMessage = "PID Error: " + pidMessage.Error;
            }
        }
        protected void SaveGauges(ObservableCollection<Gauge> gaugeList = null)
        {
            if (gaugeList == null)
            {
                gaugeList = GaugeList;
            }
            string json = "";
            if (gaugeList != null)
            {
                json = JsonSerializer.Serialize(gaugeList);
                if (string.IsNullOrEmpty(json))
                {
                    json = "";
                }
            }
            Preferences.Set("GaugeListJSon", json);
        }
        protected void LoadGauges()
        {
            ObservableCollection<Gauge> gaugeList = null;

            // load gauge list from preferences
            string json = Preferences.Get("GaugeListJSon", "");

            if (string.IsNullOrEmpty(json))
            {
                // create a default setup
                gaugeList = new ObservableCollection<Gauge>();

                // add vehicle speed gauge
                PID pid = PIDs.GetPID("Vehicle Speed");
                if (pid != null)
                {
                    Gauge gauge = new Gauge { GaugeType = Gauge.Types.DIGITAL, LabelColor = Colors.White, DataColor = (Color)ResourceHelper.GetResource("Primary"), BackgroundColor = Colors.Transparent, OBD_PID = pid, MinorTickCount = 3, MajorTickCount = 11, SpanAngle = 270};
                    gauge.CalculateTickCount();
                    gaugeList.Add(gauge);
                }

                // add rpm gauge
                pid = PIDs.GetPID("Engine RPM");
                if (pid != null)
                {
                    Gauge gauge = new Gauge { GaugeType = Gauge.Types.GAUGE, LabelColor = Colors.White, DataColor = (Color)ResourceHelper.GetResource("Primary"), BackgroundColor = Colors.Transparent, OBD_PID = pid, MinorTickCount = 3, MajorTickCount = 11, SpanAngle = 270 };
                    gauge.CalculateTickCount();
                    gaugeList.Add(gauge);

                    // add RPM graph gauge
                    gauge = new Gauge { GaugeType = Gauge.Types.GRAPH, LabelColor = Colors.White, DataColor = (Color)ResourceHelper.GetResource("Primary"), BackgroundColor = Colors.Transparent, OBD_PID = pid };
                    gaugeList.Add(gauge);
                }

                // add temperature gauge
                pid = PIDs.GetPID("Eng Coolant Temp");
                if (pid != null)
                {
                    Gauge gauge = new Gauge { GaugeType = Gauge.Types.GAUGE, LabelColor = Colors.White, DataColor = (Color)ResourceHelper.GetResource("Primary"), BackgroundColor = Colors.Transparent, OBD_PID = pid, MinorTickCount = 3, MajorTickCount = 5, SpanAngle = 270};
                    gauge.CalculateTickCount();
                    gaugeList.Add(gauge);
                }
                SaveGauges(gaugeList);
            }
            else
            {
                // deserialize the settings
                gaugeList = JsonSerializer.Deserialize<ObservableCollection<Gauge>>(json);
            }

            if (gaugeList != null)
            {
                List<string> unavailablePIDs = new List<string>();
                string pidList = Preferences.Get("UnavailablePIDList", "");
                if (!string.IsNullOrEmpty(pidList))
                {
                    unavailablePIDs = pidList.Split("|").ToList();
                }

                List<Gauge> gaugesToRemove = new List<Gauge>();
                foreach (Gauge gauge in gaugeList)
                {
                    if (gauge.OBD_PID == null || unavailablePIDs.Contains(gauge.OBD_PID.Name))
                    {
                        gaugesToRemove.Add(gauge);
                    }
                }
                foreach (Gauge gauge in gaugesToRemove)
                {
                    gaugeList.Remove(gauge);
                }

                GaugeList = gaugeList;
                SafePropertyChanged("GaugeList");
            }
        }
        protected async void _onShowEvent(object sender, ShowEventArgs showEventArgs)
        {
            // Listen for gauges to show up load, etc...
            if (showEventArgs.ContentViewName.Equals("Gauges") && showEventArgs.Showing)
            {
                MainPageViewModel.Instance.AnalyticsTrackEvent("Showing Gauge Screen", null);

                if (PIDs == null)
                {
                    PIDs = OBD_Basic_PIDs.Parse("pids_OBD_Basic.xml");

                    Models.Gauge.PIDs = PIDs;

                    GaugeList = new ObservableCollection<Gauge>();
                    PIDListList = new ObservableCollection<PIDList>();
                    if (PIDs != null)
                    {
                        List<string> unavailablePIDs = new List<string>();
                        string pidList = Preferences.Get("UnavailablePIDList", "");
                        if (!string.IsNullOrEmpty(pidList))
                        {
                            unavailablePIDs = pidList.Split("|").ToList();
                        }

                        foreach (Group group in PIDs.Groups)
                        {
                            foreach (PID pid in group.PIDs)
                            {
                                if (!unavailablePIDs.Contains(pid.Name))
                                {
                                    AddPID(pid);
                                }
                            }
                        }
                    }
                }
                LoadGauges();
                SelectedGauge = null;

                GaugeListIsVisible = true;
                PIDListIsVisible = false;
                GaugeParametersIsVisible = false;
                EditModeIsVisible = false;
                HeaderEditText = "EDIT";

                ShowHeaderAdd = ShouldShowHeaderAdd(true);
                ShowHeaderEdit = ShouldShowHeaderEdit(true);

                DeviceDisplay.KeepScreenOn = showEventArgs.Showing;

                if (MainPageViewModel.Instance != null)
                {
                    MainPageViewModel.Instance.InfoCommand = new Command(() =>
                    {
                        MainPageViewModel.Instance.ShowInformation(InfoHelpViewModel.Views.Gauge);
                    });
                }

                await StartDaqing();
            }
            else if (!MainPageViewModel.Instance.GoingToSleep)
            {
                await StopDaqing();
            }
        }
        public ICommand HeaderAddCommand
        {
            get
            {
                return new Command(async () =>
                {
                    await StopDaqing();

                    _savedBackCommand.Push(MainPageViewModel.Instance.SetBack(new Command(async () =>
                    {
                        RestoreBackCommand();

                        GaugeListIsVisible = true;
                        PIDListIsVisible = false;

                        ShowHeaderAdd = ShouldShowHeaderAdd(true);
                        ShowHeaderEdit = ShouldShowHeaderEdit(true);
                        await StartDaqing();
                    })));

                    SelectedGauge = null;

                    GaugeListIsVisible = false;
                    PIDListIsVisible = true;

                    ShowHeaderAdd = false;
                    ShowHeaderEdit = false;
                });
            }
        }
        public ICommand HeaderEditCommand
        {
            get
            {
                return new Command(async () =>
                {
                    if (HeaderEditText.Equals("EDIT"))
                    {
                        await StopDaqing();

                        ShowHeaderAdd = false;
                        HeaderEditText = "DONE";

                        EditModeIsVisible = true;
                    }
                    else
                    {
                        AddEditDoneCommand.Execute(null);
                    }
                });
            }
        }
        public bool ShouldShowHeaderAdd(bool wantToShowHeaderAdd)
        {
            int totalNumberOfGauges = GaugeList.Count; // Even edit mode counts toward enabling/disabling New button
            if (totalNumberOfGauges >= MAX_GAUGES)
                return false;
            else return wantToShowHeaderAdd;
        }
        public bool ShouldShowHeaderEdit(bool wantToShowHeaderEdit)
        {
            int totalNumberOfGauges = GaugeList.Count;
            if (totalNumberOfGauges <= 0)
                return false;
            else return wantToShowHeaderEdit;
        }

        CancellationTokenSource _daqCancellationTokenSource;
        public async Task WaitForDAQStopped()
        {
            while (_stopDAQBusy)
            {
                await Task.Delay(30);
            }
        }

        private class DAQPID
        {
            public string Name;
            public PIDMessage StartMessage;
            public PIDMessage StopMessage;
        }

        private bool _startDAQBusy = false;
        private async Task StartDaqing()
        {
            if (_startDAQBusy || GaugeList == null)
            {
                // already started
                return;
            }

            _startDAQBusy = true;

            StatusMessage = "Starting PID Requests";

            MainPageViewModel.Instance.BusyIndicator = true;
            int previousGaugeCollectionViewSpan = GaugeCollectionViewSpan;
            GaugeCollectionViewSpan = GaugeList.Count > 2 ? 2 : 1;

            if (previousGaugeCollectionViewSpan != 0 && previousGaugeCollectionViewSpan != GaugeCollectionViewSpan)
            {
                ObservableCollection<Gauge> items = GaugeList;

                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    MainPageViewModel.Instance.BusyIndicator = true;
                    GaugeList = null;
                });

                await Task.Delay(700);

                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    GaugeList = items;
                    MainPageViewModel.Instance.BusyIndicator = false;
                });
            }

            byte[] pidBytes = new byte[GaugeList.Count * 4];

            int byteIndex = 3;
            foreach (Gauge gauge in GaugeList)
            {
                pidBytes[byteIndex] = gauge.OBD_PID.IDByte;
                byteIndex += 4;
            }

            if (MainPageViewModel.Instance.IsDemoMode)
            {
                _daqCancellationTokenSource = new CancellationTokenSource();

                void getData(Func<Gauge, int, float> getValue)
                {
                    string line = "";
                    if (IsRecording)
                    {
                        line += $"{_recordingStopwatch.Elapsed.ToString("mm\\:ss")}.{_recordingStopwatch.ElapsedMilliseconds},";
                    }
                    int index = 0;
                    foreach (var gauge in GaugeList)
                    {
                        float value = getValue(gauge, index);
                        gauge.ProcessFloatValue(value);

                        if (IsRecording)
                        {
                            line += $"{value},";
                        }

                        index += 4;
                    }

                    if (IsRecording && !string.IsNullOrEmpty(_recordingFilename))
                    {
                        // remove last comma and add EOL
                        line = line.Substring(0, line.Length - 1) + "\r\n";
                        File.AppendAllTextAsync(_recordingFilename, line).Wait();
                        SafePropertyChanged("RecordingTime");
                        if (_recordingStopwatch.Elapsed.TotalSeconds >= _maxRecordingSeconds)
                        {
                            IsRecording = false;
                        }
                    }
                }

                Task task = new Task(async () =>
                {
                    while (!_daqCancellationTokenSource.IsCancellationRequested)
                    {
                        getData((Gauge gauge, int index) =>
                        {
                            return Random.Shared.NextSingle() * (gauge.MaximumValue - gauge.MinimumValue);
                        });
                        await Task.Delay(100);
                    }
                    // clean up resources after cancellation
                    _daqCancellationTokenSource = null;
                });

                // start data collection
                task.Start();
            }
            else
            {
                Feature feature = Feature.FeatureList["DAQStart"];
                if ((pidBytes != null) && (pidBytes.Length > 0) && (feature != null))
                {
                    if (await feature.WriteBytes(pidBytes, false))
                    {
                        _daqCancellationTokenSource = new CancellationTokenSource();

                        Task task = new Task(async () =>
                        {
                            // real polling from physical device
                            while (!_daqCancellationTokenSource.IsCancellationRequested)
                            {
                                MainPageViewModel.Instance.DisableStatusMessage = true;
                                byte[] dataBytes = await feature.ReadInterfaceDAQBlock();
                                if ((dataBytes != null) && (dataBytes.Length >= pidBytes.Length))
                                {
                                    void getData(Func<Gauge, int, float> getValue)
                                    {
                                        string line = "";
                                        if (IsRecording)
                                        {
                                            line += $"{_recordingStopwatch.Elapsed.ToString("mm\\:ss")}.{_recordingStopwatch.ElapsedMilliseconds},";
                                        }

                                        int index = 0;
                                        foreach (var gauge in GaugeList)
                                        {
                                            float value = getValue(gauge, index);

                                            gauge.ProcessFloatValue(value);

                                            if (IsRecording)
                                            {
                                                line += $"{value},";
                                            }
                                            index += 4;
                                        }

                                        if (IsRecording && !string.IsNullOrEmpty(_recordingFilename))
                                        {
                                            // remove last comma and add EOL
                                            line = line.Substring(0, line.Length - 1) + "\r\n";
                                            File.AppendAllTextAsync(_recordingFilename, line).Wait();
                                            SafePropertyChanged("RecordingTime");
                                            if (_recordingStopwatch.Elapsed.TotalSeconds >= _maxRecordingSeconds)
                                            {
                                                IsRecording = false;
                                            }
                                        }
                                    }
                                    getData((Gauge gauge, int index) =>
                                    {
                                        return (BitConverter.ToSingle(dataBytes, index));
                                    });
                                }
                                MainPageViewModel.Instance.DisableStatusMessage = false;
                            }
                            // clean up resources after cancellation
                            _daqCancellationTokenSource = null;
                        });

                        // start data collection
                        task.Start();
                    }
                    else
                    {
                        // stop data aquisition since we encountered an error condition during WriteBytes
                        await StopDaqing();
                        await MainPageViewModel.Instance.MessageBoxAsync("Error", "Cannot start data aquisition.", "", "OK");
                        Console.WriteLine("DAQ Start Failed during WriteBytes");
                    }
                }
            }

            MainPageViewModel.Instance.BusyIndicator = false;
            _startDAQBusy = false;
        }

        bool _stopDAQBusy = false;
        private async Task StopDaqing()
        {
            if (_stopDAQBusy)
            {
                // already stopped
                return;
            }
            _stopDAQBusy = true;
            StatusMessage = "Stoping PID Requests";
            MainPageViewModel.Instance.BusyIndicator = true;
            MainPageViewModel.Instance.DisableStatusMessage = false;

            if (_daqCancellationTokenSource?.IsCancellationRequested == false)
            {
                // Request cancel
                await _daqCancellationTokenSource.CancelAsync();
                // wait for daq loop to finish
                while (_daqCancellationTokenSource != null)
                {
                    await Task.Delay(30);
                }
                // tell the device to stop data acquisition
                if (!MainPageViewModel.Instance.IsDemoMode) // Do not send if demo mode
                {
                    var feature = Feature.FeatureList["DAQStop"];
                    if (feature != null)
                    {
                        await feature.WriteInt(0);
                    }
                }
            }

            MainPageViewModel.Instance.BusyIndicator = false;
            _stopDAQBusy = false;
        }

        private void RestoreBackCommand()
        {
            _savedBackCommand.TryPop(out ICommand commandBack);
            MainPageViewModel.Instance.SetBack(commandBack);
        }
        public ICommand ChooseParameter
        {
            get
            {
                return new Command(() =>
                {
                    _savedBackCommand.Push(MainPageViewModel.Instance.SetBack(new Command(() =>
                    {
                        RestoreBackCommand();

                        GaugeParametersIsVisible = true;
                        PIDListIsVisible = false;
                    })));

                    GaugeParametersIsVisible = false;
                    PIDListIsVisible = true;
                });
            }
        }

        private ICommand _pidSelectedCommand;
        public ICommand PIDSelectedCommand
        {
            get
            {
                if (_pidSelectedCommand == null)
                {
                    _pidSelectedCommand = new Command<PID>((pid) =>
                    {
                        Action finishedAction = () =>
                        {
                            MainPageViewModel.Instance.AnalyticsTrackEvent("Changing PID to " + pid.Name, null);

                            RestoreBackCommand();

                            PIDListIsVisible = false;
                            if (SelectedGauge == null)
                            {
                                GaugeListIsVisible = true;
                                Gauge gauge = new Gauge { GaugeType = Gauge.Types.GAUGE, LabelColor = Colors.White, DataColor = (Color)ResourceHelper.GetResource("Primary"), BackgroundColor = Colors.Transparent, OBD_PID = pid, MinorTickCount = 3, MajorTickCount = 11, SpanAngle = 270};
                                gauge.CalculateTickCount();
                                GaugeList.Insert(0, gauge);

                                // force a list refresh
                                SafePropertyChanged("GaugeList");

                                ScrollToBottomAction?.Invoke(0);

                                ShowHeaderAdd = ShouldShowHeaderAdd(true);
                                ShowHeaderEdit = true;

                                // persist gauges
                                SaveGauges();

                                StartDaqing();
                            }
                            else
                            {
                                GaugeParametersIsVisible = true;

                                if (!SelectedGauge.OBD_PID.ID.Equals(pid.ID))
                                {
                                    SelectedGauge.OBD_PID = pid;
                                    SelectedGauge.CalculateTickCount();
                                    SafePropertyChanged("GaugeParameterName");
                                    UpdateDisplayUnitsList(SelectedGauge);
                                    MainPageViewModel.Instance.BackCommand.Execute(null);
                                }
                            }
                        };

                        finishedAction.Invoke();
                    });
                }
                return _pidSelectedCommand;
            }
        }

        private ICommand _pidInfoCommand;
        public ICommand PIDInfoCommand
        {
            get
            {
                if (_pidInfoCommand == null)
                {
                    _pidInfoCommand = new Command<PID>((pid) =>
                    {
                        MainPageViewModel.Instance.MessageBox(pid.Name, pid.Description.Text, "", "OK");
                    });
                }
                return _pidInfoCommand;
            }
        }
        private ICommand _addEditDoneCommand;
        public ICommand AddEditDoneCommand
        {
            get
            {
                if (_addEditDoneCommand == null)
                {
                    _addEditDoneCommand = new Command<PID>(async (pid) =>
                    {
                        AddModeIsVisible = false;
                        EditModeIsVisible = false;

                        ShowHeaderAdd = ShouldShowHeaderAdd(true);
                        ShowHeaderEdit = ShouldShowHeaderEdit(true);
                        HeaderEditText = "EDIT";

                        // persist gauges
                        SaveGauges();

                        await StopDaqing();
                        await StartDaqing();

                        SelectedGauge = null;
                    });
                }
                return _addEditDoneCommand;
            }
        }

        private ICommand _gaugeMoveUpCommand;
        public ICommand GaugeMoveUpCommand
        {
            get
            {
                if (_gaugeMoveUpCommand == null)
                {
                    _gaugeMoveUpCommand = new Command<Gauge>((gauge) =>
                    {
                        int index = -1;
                        for (int i = 0; i < GaugeList.Count; i++)
                        {
                            if (gauge == GaugeList[i])
                            {
                                index = i;
                                break;
                            }
                        }
                        if (index > 0)
                        {
                            // remove
                            Gauge tmp = GaugeList[index];
                            GaugeList.RemoveAt(index);
                            // insert above
                            GaugeList.Insert(index - 1, tmp);

                            // scroll to row
                            ScrollToBottomAction?.Invoke(index - 1);
                        }
                    });
                }
                return _gaugeMoveUpCommand;
            }
        }
        public ICommand SelectUnitTypeCommand
        {
            get
            {
                return new Command((type) =>
                {
                    SelectedDisplayUnits = (string)type;
                }
                );
            }
        }
        public ICommand SelectGaugeDisplayTypeCommand
        {
            get
            {
                return new Command<string>((type) =>
                {
                    GaugeDisplayType = type;
                });
            }
        }

        private ICommand _gaugeCustomizeCommand;
        public ICommand GaugeCustomizeCommand
        {
            get
            {
                if (_gaugeCustomizeCommand == null)
                {
                    _gaugeCustomizeCommand = new Command<Gauge>((gauge) =>
                    {
                        // don't allow edit PIDs while changing parameters
                        if (gauge != null)
                        {
                            // hide edit/delete buttons
                            ShowHeaderEdit = false;
                            Gauge.Types currentGaugeType = gauge.GaugeType;

                            _savedBackCommand.Push(MainPageViewModel.Instance.SetBack(new Command(() =>
                            {
                                // restore edit/delete buttons
                                ShowHeaderEdit = ShouldShowHeaderEdit(true);

                                RestoreBackCommand();

                                GaugeParametersIsVisible = false;

                                LabelColorIsExpanded = false;
                                DataColorIsExpanded = false;
                                GaugeDisplayTypeIsExpanded = false;

                                // see if the gauge type was changed
                                if (currentGaugeType != SelectedGauge.GaugeType)
                                {
                                    // rebuild the list so the gauge views are recreated
                                    ObservableCollection<Gauge> sameItems = new ObservableCollection<Gauge>();
                                    foreach (Gauge gauge in GaugeList)
                                    {
                                        if (gauge.GaugeType == Gauge.Types.GAUGE)
                                        {
                                            gauge.CalculateTickCount();
                                        }
                                        sameItems.Add(gauge);
                                    }
                                    GaugeList = sameItems;
                                }

                                SelectedGauge = null;

                                // done customizing
                                GaugeListIsVisible = true;
                                AddEditDoneCommand.Execute(null);
                            })));

                            SelectedGauge = gauge;

                            // show correct view menus
                            GaugeListIsVisible = false;
                            GaugeParametersIsVisible = true;
                        }
                    });
                }
                return _gaugeCustomizeCommand;
            }
        }

        private ICommand _gaugeDeleteCommand;
        public ICommand GaugeDeleteCommand
        {
            get
            {
                if (_gaugeDeleteCommand == null)
                {
                    _gaugeDeleteCommand = new Command<Gauge>((gauge) =>
                    {
                        // Confirmation step
                        MainPageViewModel.Instance.MessageBox("Delete", "Are you sure you want to delete this gauge?", "Yes", "No", () =>
                        {
                            var index = GaugeList.IndexOf(gauge);
                            GaugeList.Remove(gauge);
                            // persist gauges
                            SaveGauges();
                            // if no more in list, then back out of edit mode
                            if (GaugeList.Count == 0)
                            {
                                EditModeIsVisible = false;
                                ShowHeaderAdd = true;
                                ShowHeaderEdit = false;
                                HeaderEditText = "EDIT";
                            }
                            else
                            {
                                if (index >= GaugeList.Count)
                                {
                                    index--;
                                }
                                ScrollToBottomAction?.Invoke(index);
                            }
                        });
                    });
                }
                return _gaugeDeleteCommand;
            }
        }
        private ICommand _gaugeMoveDownCommand;
        public ICommand GaugeMoveDownCommand
        {
            get
            {
                if (_gaugeMoveDownCommand == null)
                {
                    _gaugeMoveDownCommand = new Command<Gauge>((gauge) =>
                    {
                        int index = -1;
                        for (int i = 0; i < GaugeList.Count; i++)
                        {
                            if (gauge == GaugeList[i])
                            {
                                index = i;
                                break;
                            }
                        }
                        if (index < GaugeList.Count - 1)
                        {
                            // remove
                            Gauge tmp = GaugeList[index];
                            GaugeList.RemoveAt(index);
                            // insert below
                            GaugeList.Insert(index + 1, tmp);

                            // scroll to row
                            ScrollToBottomAction?.Invoke(index + 1);
                        }
                    });
                }
                return _gaugeMoveDownCommand;
            }
        }

        public ICommand RecordCommand
        {
            get
            {
                return new Command(() =>
                {
                    IsRecording = !IsRecording;
                });
            }
        }

        public ICommand LogSendCommand
        {
            get
            {
                return new Command(async () =>
                {
                    if (!string.IsNullOrEmpty(LogEmailAddress))
                    {
                        try
                        {
                            List<string> toAddresses = new List<string>() { LogEmailAddress };
                            var message = new Microsoft.Maui.ApplicationModel.Communication.EmailMessage
                            {
                                Subject = "Data Logs",
                                Body = _recordingText,
                                To = toAddresses
                            };
                            await Microsoft.Maui.ApplicationModel.Communication.Email.ComposeAsync(message);
                        }
                        catch (FeatureNotSupportedException fbsEx)
                        {
                            StatusMessage = $"Email not supported on this phone: {fbsEx.Message}";
                        }
                        catch (Exception ex)
                        {
                            StatusMessage = $"Error trying to email data logs: {ex.Message}";
                        }
                    }
                    else
                    {
                        MainPageViewModel.Instance.MessageBox("Email", "Please enter a valid email address");
                    }
                });
            }
        }

        public ICommand LogCloseCommand
        {
            get
            {
                return new Command(() =>
                {
                    // delete log file
                    if (!string.IsNullOrEmpty(_recordingFilename) && File.Exists(_recordingFilename))
                    {
                        File.Delete(_recordingFilename);
                    }

                    _recordingFilename = "";
                    ShowEmailLogs = false;
                });
            }
        }
    }
}
