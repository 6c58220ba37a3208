/*
 * Streams vehicle speed from the dongle: Start loads the "Vehicle Speed" PID and its scaling once,
 * then subscribes a handler through IBleCentral.StartPID, and Stop unsubscribes with the stop
 * message that Start built, so Start must run first.
 */
using DrasaRio.Interfaces;
using DrasaRio.Models;

namespace Parallax.Models
{
	public class VehicleSpeedProvider
	{
		private OBD_Basic_PIDs _pids;
		private PIDMessage _speedStartPIDMessage;
		private PIDMessage _speedStopPIDMessage;
		
		private IBleCentral _bleCentral;
			
		private float _multiplier = 0;
		private float _offset = 0;
		private int _decimals = 0;
		
		public PID Speed { get; set; }
		
		public VehicleSpeedProvider(IBleCentral bleCentral)
		{
			_bleCentral = bleCentral;
		}
		
		public async void Start(Action<int> action, bool fastMode = true)
		{			
			// Parsed once per instance, so fastMode only affects the first Start call.
			if (_pids == null)
			{
				_pids = OBD_Basic_PIDs.Parse("pids_OBD_Basic.xml");

				Speed = _pids.GetPID("Vehicle Speed");

				if (Speed != null)
				{
					if (Speed.Conversions != null && Speed.Conversions.Count > 0)
					{
						_multiplier = Speed.Conversions[0].M.ValueFloat;
						_offset = Speed.Conversions[0].B.ValueFloat;
						// Takes the digits after the dot in Format; for a format like "%.1",
						// removing '%' and splitting gives ["", "1"], so _decimals is 1.
						string[] splitString = Speed.Conversions[0].Format.Text.Replace("%", "").Split('.');
						if (splitString != null && splitString.Length == 2)
						{
							_decimals = Int32.Parse(splitString[1]);
						}
					}
					_speedStartPIDMessage = new PIDMessage()
					{
						Data = Gauge.GenerateStartRequestBytes(Speed, fastMode)
					};
					_speedStopPIDMessage = new PIDMessage()
					{
						Data = Gauge.GenerateStopRequestBytes(Speed)
					};
				}
			}
			
			Action<PIDMessage> pidAction = (pidMessage) =>
			{
				if (action != null && pidMessage.Compare(2024, 3, 65, 13))
				{
					// Scales data byte 7 with M and B, e.g. 100 * 1 + 0 = 100; the int cast drops
					// any fraction the rounding kept.
					action(
						(int)MathF.Round(
							pidMessage.Data[7] * _multiplier + _offset,
							_decimals)
						);
				}
			};
			
			if (!await _bleCentral.StartPID(pidAction, _speedStartPIDMessage))
			{
				_bleCentral.StatusMessage = "Cannot start speed PID";
			}
		}
		
		public async void Stop()
		{
			if (!await _bleCentral.StopPID(_speedStopPIDMessage))
			{
				_bleCentral.StatusMessage = "Cannot stop speed PID";
			}
		}
	}

}
