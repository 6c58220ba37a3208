using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Xsl;
using System.Windows.Input;
using Microsoft.Maui.Devices.Sensors;
using Parallax.Geolocation;
using Parallax.Models;
using static Parallax.ViewModels.MainPageViewModel;
using Colors = Microsoft.Maui.Graphics.Colors;
using Preferences = Microsoft.Maui.Storage.Preferences;

namespace Parallax.ViewModels;

public class AutoTireAdjustViewModel : BaseViewModel {
    private double _gpsAccuracyMinimum = 10;
    private float _requiredRatioCount = 100;
    private double _deviationMinimum = 0.035;

    private GPSCalculator _gpsCalculator;

    public enum States {
        None,
        Adjusting,
        Finished
    }

    private States _currentState = States.None;

    private string _masterUnit;
    private string _speedUnit;
    private string _sizeUnit;
    private float _cycleProgress = 0f;

    private float _tireSize;
    private double _gpsSpeed;
    private double _gpsDistance;
    private double _gpsTime;
    private double _gpsAccuracy;
    private DateTime _gpsLastBadTime = DateTime.MinValue;
    private double _vehicleSpeed;
    private int _vehicleSpeedThreshold = 5;
    private bool _vehicleSpeedSteadyWasSteady;
    private bool _lastVehicleSpeedSteady;
    private DateTime _vehicleSpeedSettleTime;

    private DateTime _overallStartTime;

    private double _lastVehicleSpeed;
    private List<double> _finalRatioList = null;
    private List<double> _speedRatioList = null;

    private string _speedRatio;
    private string _finalDeviation;

    private VehicleSpeedProvider _vehicleSpeedProvider;

    private TireSize _tireSizeObject = null;

    public string InitialGraphScale {
        get {
#if __ANDROID__
                if (DeviceDisplay.MainDisplayInfo.Width <= 640)
                {
                    return "0.6";
                } else if (DeviceDisplay.MainDisplayInfo.Width <= 1170) {
                    return "0.7";
                } else if (DeviceDisplay.MainDisplayInfo.Width > 1170) {
                    return "0.8";
                } else
#endif
            return "0.5";
        }
    }

    public Gauge GraphGauge { get; set; }

    public States CurrentState {
        get => _currentState;
        set {
            if (_currentState != value) {
                switch (value) {
                    case States.Finished:
                        _gpsCalculator = null;
                        break;
                    case States.None:
                        break;
                    case States.Adjusting:
                        break;
                }

                _currentState = value;
                SafePropertyChanged("CurrentState");
                SafePropertyChanged("TireSizeButtonText");

                // Following lines for GPSAccuracy waiting logic
                SafePropertyChanged("GPSAccuracyWaiting");
                SafePropertyChanged("ShowWaitingForPanel");
            }
        }
    }

    public string TireSizeButtonText {
        get {
            var buttonText = "";

            switch (CurrentState) {
                case States.None:
                    buttonText = "START CALIBRATION";
                    break;
                case States.Adjusting:
                    buttonText = "CANCEL";
                    break;
                case States.Finished:
                    buttonText = "WRITE TIRE SIZE";
                    break;
            }

            return buttonText;
        }
    }

    public ICommand MasterUnitCommand => new Command<object>(masterUnit => { MasterUnit = (string)masterUnit; });

    public string MasterUnit {
        get => _masterUnit;
        set {
            if (_masterUnit != value) {
                _masterUnit = value;

                switch (_masterUnit) {
                    case "MPH":
                        SpeedUnit = _masterUnit;
                        SizeUnit = "inches";
                        break;
                    case "KPH":
                        SpeedUnit = _masterUnit;
                        SizeUnit = "millimeters";
                        break;
                }

                SafePropertyChanged("MasterUnit");
                SafePropertyChanged("MasterUnitMPHColor");
                SafePropertyChanged("MasterUnitKPHColor");

                Preferences.Set("AutoTireMasterUnits", _masterUnit);
            }
        }
    }

    public Microsoft.Maui.Graphics.Color MasterUnitMPHColor {
        get => MasterUnit.Equals("MPH") ? Colors.White : Colors.Gray;
    }

    public Microsoft.Maui.Graphics.Color MasterUnitKPHColor {
        get => MasterUnit.Equals("KPH") ? Colors.White : Colors.Gray;
    }

    public string SpeedUnit {
        get => _speedUnit;
        set {
            if (_speedUnit != value) {
                _speedUnit = value;
                SafePropertyChanged("SpeedUnit");
                SafePropertyChanged("SpeedUnitMPHColor");
                SafePropertyChanged("SpeedUnitKPHColor");
                SafePropertyChanged("VehicleSpeedString");
                SafePropertyChanged("GPSSpeedString");
                SafePropertyChanged("VehicleSpeedMinimumString");

                Preferences.Set("AutoTireSizeSpeedUnits", _speedUnit);
            }
        }
    }

    public Microsoft.Maui.Graphics.Color SpeedUnitMPHColor => SpeedUnit.Equals("MPH") ? Colors.White : Colors.Gray;

    public Microsoft.Maui.Graphics.Color SpeedUnitKPHColor => SpeedUnit.Equals("KPH") ? Colors.White : Colors.Gray;


    public ICommand SpeedUnitCommand => new Command<object>(speedUnit => { SpeedUnit = (string)speedUnit; });

    public string SizeUnit {
        get => _sizeUnit;
        set {
            if (_sizeUnit != value) {
                _sizeUnit = value;
                SafePropertyChanged("SizeUnit");
                SafePropertyChanged("SizeUnitInchesColor");
                SafePropertyChanged("SizeUnitMillimetersColor");
                SafePropertyChanged("TireSizeString");
                SafePropertyChanged("ComputedTireSize");

                Preferences.Set("AutoTireSizeUnits", _sizeUnit);
            }
        }
    }

    public Microsoft.Maui.Graphics.Color SizeUnitInchesColor => SizeUnit.Equals("inches") ? Colors.White : Colors.Gray;

    public Microsoft.Maui.Graphics.Color SizeUnitMillimetersColor =>
        SizeUnit.Equals("millimeters") ? Colors.White : Colors.Gray;

    public ICommand SizeUnitCommand => new Command<object>(sizeUnit => { SizeUnit = (string)sizeUnit; });

    public float CycleProgress {
        get => _cycleProgress;
        set {
            if (_cycleProgress != value) {
                _cycleProgress = value;
                SafePropertyChanged("CycleProgress");
            }
        }
    }

    private float SizeModifier {
        get {
            if (SizeUnit.Equals("inches")) {
                return 1;
            } else {
                return 25.4f;
            }
        }
    }

    public float TireSize {
        get => _tireSize;
        set {
            if (_tireSize != value) {
                _tireSize = value;
                SafePropertyChanged("TireSize");
                SafePropertyChanged("TireSizeString");
                SafePropertyChanged("ComputedTireSize");
                SafePropertyChanged("ComputedDifference");
            }
        }
    }

    public string TireSizeString => $"{TireSize * SizeModifier:#0.00}";

    double ComputeTireSize() {
        double returnVal = TireSize;

        if (_finalRatioList != null) {
            returnVal *= _finalRatioList.Average();
        }

        returnVal = Math.Round(returnVal, 2);

        return returnVal;
    }

    public string ComputedTireSize => $"{ComputeTireSize() * SizeModifier:#0.00}";

    public string ComputedDifference {
        get {
            var difference = 0.0;

            if (_finalRatioList != null) {
                difference = (1 - _finalRatioList.Average()) * 100.0;
                difference = Math.Round(difference, 6);
            }

            var sign = difference >= 0 ? "" : "-";

            return $"{sign}{Math.Abs(difference)}%";
        }
    }

    public double GPSSpeed {
        get => _gpsSpeed;
        set {
            if (_gpsSpeed != value) {
                _gpsSpeed = value;
                SafePropertyChanged("GPSSpeed");
                SafePropertyChanged("GPSSpeedString");
            }
        }
    }

    public string GPSSpeedString => $"{Math.Round(GPSSpeed * SpeedModifier, 0):0}";

    public double GPSDistance {
        get => _gpsDistance;
        set {
            if (_gpsDistance != value) {
                _gpsDistance = value;
                SafePropertyChanged("GPSDistance");
            }
        }
    }

    public double GPSTime {
        get => _gpsTime;
        set {
            if (_gpsTime != value) {
                _gpsTime = value;
                SafePropertyChanged("GPSTime");
            }
        }
    }

    public double GPSAccuracy {
        get => _gpsAccuracy;
        set {
            if (_gpsAccuracy != value) {
                _gpsAccuracy = value;
                SafePropertyChanged("GPSAccuracy");
                SafePropertyChanged("GPSAccuracyWaiting");
                SafePropertyChanged("ShowWaitingForPanel");
            }
        }
    }

    public double GPSAccuracyMinimum {
        get => _gpsAccuracyMinimum;
        set {
            if (_gpsAccuracyMinimum != value) {
                _gpsAccuracyMinimum = value;
                SafePropertyChanged("GPSAccuracyMinimum");
                SafePropertyChanged("GPSAccuracyMinimumString");
                SafePropertyChanged("ShowWaitingForPanel");
            }
        }
    }

    public bool GPSAccuracyWaiting => GPSAccuracy > _gpsAccuracyMinimum && CurrentState == States.Adjusting;

    public string GPSAccuracyMinimumString => $"Waiting for {GPSAccuracyMinimum} meter GPS Accuracy";

    public bool ShowWaitingForPanel {
        get => CurrentState == States.Adjusting && (GPSAccuracyWaiting || VehicleSpeedWaiting || !VehicleSpeedSteady);
    }

    private double SpeedModifier {
        get => SpeedUnit.Equals("MPH") ? 1 : 1.60934;
    }

    public double MinimumSpeed {
        get => 25;
    }

    public double VehicleSpeed {
        get => _vehicleSpeed;
        set {
            if (_vehicleSpeed != value) {
                _vehicleSpeed = value;
                SafePropertyChanged("VehicleSpeed");
                SafePropertyChanged("VehicleSpeedString");
                SafePropertyChanged("VehicleSpeedWaiting");
                SafePropertyChanged("VehicleSpeedMinimumString");
                SafePropertyChanged("VehicleSpeedSteady");
                SafePropertyChanged("VehicleSpeedNotSteady");
                SafePropertyChanged("VehicleSpeedColor");
                SafePropertyChanged("ShowWaitingForPanel");
            }
        }
    }

    public string VehicleSpeedString => $"{Math.Round(VehicleSpeed * SpeedModifier):0}";


    public Microsoft.Maui.Graphics.Color VehicleSpeedColor {
        get {
            if (VehicleSpeed >= MinimumSpeed && VehicleSpeedSteady) {
                return Microsoft.Maui.Graphics.Color.FromArgb("#007AFF");
            } else {
                return Microsoft.Maui.Graphics.Color.FromArgb("#DD0000");
            }
        }
    }

    public bool VehicleSpeedWaiting => VehicleSpeed < MinimumSpeed;

    public string VehicleSpeedMinimumString =>
        $"Waiting for minimum vehicle speed of {(SpeedUnit.Equals("MPH") ? "25 MPH" : "41 KPH")}";

    public bool VehicleSpeedNotSteady => !VehicleSpeedSteady;

    public bool VehicleSpeedSteady {
        get {
            var result = VehicleSpeedSettleTime > DateTime.MinValue &&
                         DateTime.Now.Subtract(VehicleSpeedSettleTime).TotalSeconds >= _vehicleSpeedThreshold;

            if (result != _lastVehicleSpeedSteady) {
                SafePropertyChanged("VehicleSpeedNotSteady");
                SafePropertyChanged("VehicleSpeedColor");

                // Following lines for VehicleSpeedSteady Waiting logic
                SafePropertyChanged("ShowWaitingForPanel");
            }

            _lastVehicleSpeedSteady = result;

            return result;
        }
    }

    public DateTime VehicleSpeedSettleTime {
        get => _vehicleSpeedSettleTime;
        set {
            if (_vehicleSpeedSettleTime != value) {
                _vehicleSpeedSettleTime = value;
                SafePropertyChanged("VehicleSpeedSettleTime");
                SafePropertyChanged("VehicleSpeedWaiting");
                SafePropertyChanged("VehicleSpeedMinimumString");
                SafePropertyChanged("VehicleSpeedSteady");
                SafePropertyChanged("VehicleSpeedNotSteady");
                SafePropertyChanged("VehicleSpeedColor");
                SafePropertyChanged("ShowWaitingForPanel");
            }
        }
    }

    public string SpeedRatio {
        get => _speedRatio;
        set {
            if (_speedRatio != value) {
                _speedRatio = value;
                SafePropertyChanged("SpeedRatio");
            }
        }
    }

    public string FinalDeviation {
        get => _finalDeviation;
        set {
            if (_finalDeviation != value) {
                _finalDeviation = value;
                SafePropertyChanged("FinalDeviation");
            }
        }
    }

    public AutoTireAdjustViewModel() {
        MasterUnit = Preferences.Get("AutoTireMasterUnits", "MPH");

        OnShowEvent += VM_OnShowEvent;
    }

    protected void VM_OnShowEvent(object sender, ShowEventArgs showEventArgs) {
        if (showEventArgs.ContentViewName.Equals("AutoTireSizeAdjust")) {
            if (showEventArgs.Showing) {
                if (MainPageViewModel.Instance != null) {
                    Instance.InfoCommand = new Command(() => {
                        Instance.ShowInformation(InfoHelpViewModel.Views.AutoTireSizeAdjust);
                    });
                }

                CurrentState = States.None;
            } else {
                StopSpeedCapture();
            }
        }
    }

    public ICommand TireSizeCommand => new Command(async () => {
        switch (CurrentState) {
            case States.None:
                StartSpeedCapture();

                break;
            case States.Adjusting:
                StopSpeedCapture(true);

                break;
            case States.Finished:
                if (
                    await Instance.MessageBoxAsync("QUESTION",
                        "Are you sure you wish to write the calculated tire size into your vehicle?", "No", "Yes", 0,
                        false, Colors.DarkOliveGreen)
                ) {
                    WriteTireSize();
                } else {
                    CurrentState = States.None;
                }

                break;
        }
    });

    protected void CalculateRatio() {
        if (_speedRatioList == null) {
            _speedRatioList = new List<double>();
        }

        if (_finalRatioList == null) {
            _finalRatioList = new List<double>();
        }

        if (GPSSpeed > 0 && VehicleSpeed > MinimumSpeed && CurrentState == States.Adjusting) {
            var vehicleSpeedRounded = (int)Math.Round(VehicleSpeed, 0);

            if (vehicleSpeedRounded == _lastVehicleSpeed) {
                if (VehicleSpeedSteady) {
                    if (_overallStartTime == DateTime.MinValue) {
                        _overallStartTime = DateTime.Now;
                    }

                    if (!_vehicleSpeedSteadyWasSteady) {
                        _vehicleSpeedSteadyWasSteady = true;

                        if (_vehicleSpeedThreshold > 3) {
                            _vehicleSpeedThreshold--;
                            StatusMessage = "Vehicle Speed Threshold reduced";
                        }
                    }

                    var ratio = GPSSpeed / VehicleSpeed;
                    double deviation = 0;

                    if (_speedRatioList.Count > 2) {
                        deviation = StandardDeviation(_speedRatioList);
                    }

                    _speedRatioList.Add(ratio);

                    if (_speedRatioList.Count > 20) {
                        _speedRatioList.RemoveAt(0);
                    }

                    ratio = _speedRatioList.Average();

                    if (deviation < _deviationMinimum) {
                        _finalRatioList.Add(ratio);

                        SafePropertyChanged("ComputedTireSize");
                        SafePropertyChanged("ComputedDifference");
                    } else if (_deviationMinimum < .1) {
                        _deviationMinimum += 0.001;
                        StatusMessage = $"1 Deviation: {deviation} Minimum: {_deviationMinimum}";
                    } else {
                        StatusMessage = $"2 Deviation: {deviation} Minimum: {_deviationMinimum}";
                    }

                    CycleProgress = _finalRatioList.Count / _requiredRatioCount;

                    if (CycleProgress >= 1.0) {
                        StopSpeedCapture();
                    }
                } else {
                    _vehicleSpeedSteadyWasSteady = false;

                    StatusMessage = "Waiting for steady speed...";
                }
            } else {
                VehicleSpeedSettleTime = DateTime.Now;

                StatusMessage = "Resetting waiting time start...";
            }

            _lastVehicleSpeed = vehicleSpeedRounded;
        }
    }

    protected async void StartSpeedCapture() {
        var status = await LocationPermission.CheckStatusAsync();

        if (status != PermissionStatus.Granted) {
            await LocationPermission.RequestAsync();
        }

        status = await LocationPermission.CheckStatusAsync();

        if (status != PermissionStatus.Granted) {
            await Instance.MessageBoxAsync("Error",
                "Location permissions are required for the auto tire size adjustment feature.");

            return;
        }

        var speedStr = SpeedUnit.Equals("MPH") ? "25MPH" : "41KPH";

        await Instance.MessageBoxAsync("Info",
            "After hitting OK drive at least " + speedStr +
            " and keep it steady. It is recommended that you use cruise control if possible. The progress bar will indicated whether you are at a good speed as it makes progress.");

        if (Instance.IsVehicleNotSupportedMode || Instance.IsDemoMode) {
            TireSize = 30;
        } else {
            if (_tireSizeObject == null) {
                _tireSizeObject = new TireSize(BaseViewModel.Parallax);
            }

            var tireSizeList = await _tireSizeObject.ReadTireSize();

            if (tireSizeList.Count > 0) {
                if (tireSizeList.Count > 1) {
                    TireSize = (float)tireSizeList[1];
                } else if (tireSizeList.Count == 1) {
                    TireSize = (float)tireSizeList[0];
                }
            } else {
                await Instance.MessageBoxAsync("Error", "Unable to read the current tire size from the vehicle.");

                return;
            }
        }

        _speedRatioList = null;
        _finalRatioList = null;
        CycleProgress = 0;
        _lastVehicleSpeed = 0;
        VehicleSpeedSettleTime = DateTime.MinValue;
        _gpsAccuracyMinimum = 15;
        _gpsLastBadTime = DateTime.MinValue;
        _deviationMinimum = 0.1;
        _vehicleSpeedThreshold = 5;
        _vehicleSpeedSteadyWasSteady = false;
        _requiredRatioCount = 100;

        if (_vehicleSpeedProvider == null) {
            _vehicleSpeedProvider = new VehicleSpeedProvider(BleCentral);
        }

        _vehicleSpeedProvider.Start((vehicleSpeed) => { VehicleSpeed = Math.Round((double)vehicleSpeed, 2); }, true);

        CurrentState = States.Adjusting;
        _overallStartTime = DateTime.MinValue;

        var task = new Task(async () => {
            while (CurrentState == States.Adjusting)
                try {
                    if (_overallStartTime > DateTime.MinValue) {
                        var now = DateTime.Now;
                        var ts = now.Subtract(_overallStartTime);
                        var seconds = ts.TotalSeconds;

                        if (seconds > 60) {
                            _requiredRatioCount = Math.Max(_requiredRatioCount - 3, 1f);
                        } else if (seconds > 20) {
                            _requiredRatioCount = Math.Max(_requiredRatioCount - 1.0f, 1f);
                        }

                        StatusMessage = $"Required count: {_requiredRatioCount}";
                    }

                    var location = await global::Parallax.Geolocation.Geolocation.GetLocationAsync(
                        new global::Parallax.Geolocation.GeolocationRequest(
                            global::Parallax.Geolocation.GeolocationAccuracy.Best,
                            TimeSpan.FromSeconds(10)));

                    if (location != null) {
                        StatusMessage = $"accuracy: {location.Accuracy.Value}";

                        GPSAccuracy = (double)location.Accuracy;

                        if (GPSAccuracy <= _gpsAccuracyMinimum) {
                            if (_gpsLastBadTime == DateTime.MinValue) {
                                _gpsLastBadTime = DateTime.Now;
                            }

                            double speed = 0;

                            if (location.Speed.HasValue) {
                                speed = location.Speed.Value * 2.237;
                            } else {
                                if (_gpsCalculator == null) {
                                    _gpsCalculator = new GPSCalculator();
                                }

                                double gpsDistance = 0, gpsTime = 0;

                                speed = _gpsCalculator.Speed(location, out gpsDistance, out gpsTime);

                                if (gpsDistance > 0 && gpsTime > 0) {
                                    GPSDistance = gpsDistance;
                                    GPSTime = gpsTime;
                                }
                            }

                            GPSSpeed = Math.Round(speed, 2);

                            CalculateRatio();
                        } else {
                            if (_gpsLastBadTime > DateTime.MinValue) {
                                var now = DateTime.Now;
                                var ts = now.Subtract(_gpsLastBadTime);

                                if (ts.TotalMilliseconds >= 500) {
                                    _gpsLastBadTime = DateTime.MinValue;

                                    GPSAccuracyMinimum++;

                                    if (GPSAccuracyMinimum > 20) {
                                        GPSAccuracyMinimum = 20;
                                    }
                                }
                            }
                        }
                    }

                    await Task.Delay(100);
                } catch (FeatureNotSupportedException fnsEx) {
                    StatusMessage = fnsEx.Message;

                    await Instance.MessageBoxAsync("Error", "GPS Location is not available on your phone.");

                    CurrentState = States.None;
                } catch (FeatureNotEnabledException fneEx) {
                    StatusMessage = fneEx.Message;

                    await Instance.MessageBoxAsync("Error", "GPS Location is not enabled on your phone.");

                    CurrentState = States.None;
                } catch (PermissionException pEx) {
                    StatusMessage = pEx.Message;

                    await Instance.MessageBoxAsync("Error", "GPS Location permission is required.");

                    CurrentState = States.None;
                } catch (Exception ex) {
                    StatusMessage = ex.Message;

                    await Instance.MessageBoxAsync("Error", "GPS Location error encountered.");

                    CurrentState = States.None;
                }
        });

        task.Start();
    }

    protected async void StopSpeedCapture(bool isCanceled = false) {
        if (CurrentState == States.Adjusting) {
            if (_vehicleSpeedProvider != null) {
                _vehicleSpeedProvider.Stop();
            }

            if (!isCanceled) {
                CurrentState = States.Finished;

                await Instance.MessageBoxAsync("Question",
                    "After hitting OK the button below will change to allow you to write in the calculated tire size.");
            } else {
                CurrentState = States.None;
            }
        }
    }

    protected async void WriteTireSize() {
        await Instance.MessageBoxAsync("Warning",
            "Stop the vehicle in a safe location, put it in PARK, turn off the engine and then turn the ignition on without starting the engine.");

        if (Instance.IsDemoMode || Instance.IsVehicleNotSupportedMode) {
            Instance.BusyIndicator = true;

            await Task.Delay(1000);

            Instance.BusyIndicator = false;

            await Instance.MessageBoxAsync("Success", "Modification Was Successful, Please Power Cycle Ignition", "",
                "OK", 0, false, Colors.Green);
        } else if (_tireSizeObject == null) {
            await Instance.MessageBoxAsync("Error", "Write tire size before read error.");
        } else {
            const int maxRetries = 3;

            for (var i = 0; i < maxRetries; i++) {
                Instance.BusyIndicator = true;

                var result = await _tireSizeObject.WriteTireSize((float)ComputeTireSize(), 0);

                if (result) {
                    Instance.BusyIndicator = false;

                    await Instance.MessageBoxAsync("Success", "Modification Was Successful, Please Power Cycle Ignition",
                        "", "OK", 0, false,
                        Colors.Green);

                    break;
                } else {
                    Instance.BusyIndicator = false;

                    bool hasRetriesLeft = i < maxRetries - 1;
                    string body = "Error trying to write tire size. Please ensure the vehicle is in park and not running with the ignition in the run position.";

                    if (!hasRetriesLeft) {
                        body = "We are still having trouble programming the tire size. Please try again or contact tech support.";
                    }

                    await Instance.MessageBoxAsync("ERROR", body);
                }
            }
        }

        CurrentState = States.None;
    }


    public double StandardDeviation(List<double> numbers) {
        /*
         * standard deviation the square root of the variance
         * variance the average of all squared deviations from the mean 
         * deviation how far an individual data point is from the mean
         */

        var avg = numbers.Average();
        var data = new List<double>(numbers.Count);

        // calculate variance
        foreach (var num in numbers) {
            var d = Math.Pow(num - avg, 2);
            data.Add(d);
        }

        return Math.Sqrt(data.Average());
    }
}
