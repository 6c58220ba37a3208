using Parallax.ViewModels;
using Microsoft.Maui.Devices.Sensors;

namespace Parallax.Models;
public class GPSCalculator
{
	private Location? _previousLatLong;
	private double _previousSpeed = 0;

	public double Speed(Location newLatLong, out double distance, out double time) {
		distance = time = 0;
		if (_previousLatLong == null) {
			// The first fix only seeds the baseline, so the first reading is always 0.
			_previousLatLong = new Location(newLatLong);
			return 0;
		}
		// Time is in hours so that miles divided by it gives mph; for example, 0.01 mi in 36 s
		// (0.01 h) gives 1 mph.
		time = (newLatLong.Timestamp - _previousLatLong.Timestamp).TotalHours;
		// An unmoved fix, zero elapsed time or an accuracy that is missing or worse than 10
		// repeats the last speed without replacing the stored fix.
		if ((newLatLong.Latitude == _previousLatLong.Latitude && newLatLong.Longitude == _previousLatLong.Longitude) || (time == 0) || (newLatLong.Accuracy == null || newLatLong.Accuracy.Value > 10)) {
			return _previousSpeed;
		}
		distance = _previousLatLong.CalculateDistance(newLatLong,DistanceUnits.Miles);
		_previousLatLong = new Location(newLatLong);
		_previousSpeed = Math.Round(distance / time,0);
		MainPageViewModel.Instance.StatusMessage = $",{distance},{time},{_previousSpeed},{newLatLong.Latitude},{newLatLong.Longitude}";
		return _previousSpeed;
	}
}
