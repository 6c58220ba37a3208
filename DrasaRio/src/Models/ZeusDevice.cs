/*
 * Drives a device reached through IBleCentral by sending three kinds of request (ESP32 command
 * messages, CAN messages and text ZeusMessage commands for the PIC) and waiting on callbacks for
 * the replies. The nested message classes wrap a received ZeusMessage's Data and read typed fields
 * by position, which is how Identify and ReadGaugeCalibrations turn replies into ZeusDeviceData
 * and ZeusGaugeCalibration objects. StartLiveData and StartDaqing register a filtered-data handler
 * before sending their start command, and the stop methods use WaitForNoData to resend the stop
 * command until the link goes quiet. The _isDaqing flag is set by StartDaqing and cleared by
 * StopDaqing, and Identify, ReadGaugeCalibrations and StartDaqing wait while it is set.
 * SendStartupConfiguration builds a numbered ESP32 command list that includes jumps between
 * indexes, sends it and asks the device to save it and run it at startup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using DrasaRio.Interfaces;
using DrasaRio.Services;
using System.Diagnostics;
using static DrasaRio.Services.BleCentral;

namespace DrasaRio.Models
{
	public class ZeusDevice
	{
		#region Data Classes

		/// <summary>
		/// Plain holder pairing a gauge ID string with the input value sent and the output value
		/// reported back; SendDataToGauge and StartDaqing build these from gauge data replies.
		/// </summary>
		public class ZeusPID
		{
			public string ID { get; set; }
			public float InputValue { get; set; }
			public float OutputValue { get; set; }

			public override string ToString()
			{
				return $"ID: {ID}, InputValue: {InputValue}, OutputValue: {OutputValue}";
			}
		}

		/// <summary>
		/// Wraps a device calibration reply. Field 0 is the serial number, field 1 is a version
		/// string that VersionPart splits, and fields 2 to 6 are LED state flags.
		/// </summary>
		public class ZeusDeviceData : ZeusMessage
		{
			public int SerialNumber { get { return FieldData<int>(0); } }
			public int HardwareVersion { get { return 0; } }
			public int SoftwareVersion { get { return VersionPart(0); } }
			public int SoftwareRevision { get { return VersionPart(1); } }
			public int SoftwareFix { get { return VersionPart(2); } }
			public int SoftwareSubFix { get { return VersionPart(3); } }
			public int EspFirmwareVersion { get { return VersionPart(4); } }
			public bool ESPLEDState { get { return FieldData<bool>(2); } }
			public bool PWRLEDState { get { return FieldData<bool>(3); } }
			public bool DATLEDState { get { return FieldData<bool>(4); } }
			public bool BLELEDState { get { return FieldData<bool>(5); } }
			public bool MILLEDState { get { return FieldData<bool>(6); } }

			public ZeusDeviceData(ZeusMessage zeusMessage)
			{
				Data = zeusMessage.Data;
			}

			/// <summary>
			/// Splits field 1 on '.' and '_' and parses the requested part as an int. For a version
			/// string such as 1.2.3_4 the parts are 1, 2, 3 and 4, so index 4 (EspFirmwareVersion)
			/// falls past the end and yields 0. A part that is not numeric makes int.Parse throw.
			/// </summary>
			protected int VersionPart(int index)
			{
				var parts = FieldData<string>(1).Split(new string[] { ".", "_" }, StringSplitOptions.None);
				if(parts != null && parts.Length > index)
				{
					return int.Parse(parts[index]);
				}
				return 0;
			}
		}

		/// <summary>
		/// Reading of one gauge. Field 0 is the input flag, field 1 is the input value rounded to
		/// three decimals (1.23456 becomes 1.235), and field 2 is the output value rounded to two.
		/// </summary>
		public class ZeusGaugeData : ZeusMessage
		{
			public bool InputOK { get { return FieldData<bool>(0); } }
			public float InputValue { get { return MathF.Round(FieldData<float>(1), 3); } }
			public float OutputValue { get { return MathF.Round(FieldData<float>(2), 2); } }
			public ZeusGaugeData(ZeusMessage zeusMessage)
			{
				Data = zeusMessage.Data;
			}
		}

		/// <summary>
		/// Gauge calibration reply laid out as name, mode, map size, then MapSize input/output
		/// pairs. The preset number and preset name are the last two fields, however many pairs
		/// come before them.
		/// </summary>
		public class ZeusGaugeCalibration : ZeusMessage
		{
			public string Name { get { return FieldData<string>(0); } }
			public GaugeModes Mode { get { return ParseGaugeMode(FieldData<string>(1)); } }
			public int MapSize { get { return FieldData<int>(2); } }
			/// <summary>
			/// Pair n starts at field 2n+3, so index 0 reads field 3 and index 1 reads field 5.
			/// Indexes outside 0 to MapSize-1 return 0 instead of reading past the map.
			/// </summary>
			public float MapInput(int index)
			{
				float result = 0.0f;
				if (index >= 0 && index < MapSize)
				{
					result = FieldData<float>((index * 2) + 3);
				}
				return result;
			}
			/// <summary>
			/// Output half of the same pair, one field after the input: index 0 reads field 4 and
			/// index 1 reads field 6.
			/// </summary>
			public float MapOutput(int index)
			{
				float result = 0.0f;
				if (index >= 0 && index < MapSize)
				{
					result = FieldData<float>((index * 2) + 4);
				}
				return result;
			}
			/// <summary>
			/// Both are counted back from the end of FieldDataList, so their position does not
			/// depend on MapSize.
			/// </summary>
			public int PresetNumber { get { return FieldData<int>(FieldDataList.Count - 2); } }
			public string PresetName { get { return FieldData<string>(FieldDataList.Count - 1); } }

			public ZeusGaugeCalibration(ZeusMessage zeusMessage)
			{
				Data = zeusMessage.Data;
			}
		}

		public enum LightModes
		{
			Analog,
			Manual,
			Off
		}

		public class ZeusAnalogData : ZeusMessage
		{
			public bool OK { get { return FieldData<bool>(0); } }
			public int mVolts { get { return FieldData<int>(1); } }
			public float ConvertedUnitValue { get { return FieldData<float>(2); } }

			public ZeusAnalogData(ZeusMessage zeusMessage)
			{
				Data = zeusMessage.Data;
			}
		}

		/// <summary>
		/// Analog calibration has a fixed four-point map after the name and units fields, so no
		/// size field is read.
		/// </summary>
		public class ZeusAnalogCalibration : ZeusMessage
		{
			public string Name { get { return FieldData<string>(0); } }
			public string Units { get { return FieldData<string>(1); } }

			/// <summary>
			/// index &lt;&lt; 1 is index * 2, so pair n starts at field 2n+2: index 0 reads field 2
			/// and index 3 reads field 8. Indexes outside 0 to 3 return 0.
			/// </summary>
			public float MapInput(int index)
			{
				float result = 0.0f;
				if (index >= 0 && index < 4)
				{
					result = FieldData<float>((index << 1) + 2);
				}
				return result;
			}

			/// <summary>
			/// Reads the field after the matching input, field 2n+3, so index 3 reads field 9, the
			/// last map field.
			/// </summary>
			public float MapOutput(int index)
			{
				float result = 0.0f;
				if (index >= 0 && index < 4)
				{
					result = FieldData<float>((index * 2) + 3);
				}
				return result;
			}

			public ZeusAnalogCalibration(ZeusMessage zeusMessage)
			{
				Data = zeusMessage.Data;
			}
		}

		public class ZeusVGaugeCalibration : ZeusMessage
		{
			/// <summary>
			/// Returns field 0, 1 or 2 for indexes 0 to 2, and 0 for any other index.
			/// </summary>
			public int Set(int index)
			{
				int result = 0;
				if (index >= 0 && index < 3)
				{
					result = FieldData<int>(index);
				}
				return result;
			}

			public ZeusVGaugeCalibration(ZeusMessage zeusMessage)
			{
				Data = zeusMessage.Data;
			}
		}

		public class ZeusLightsCalibration : ZeusMessage
		{
			/// <summary>
			/// Field 0 is cast straight to LightModes, so 0 is Analog, 1 is Manual and 2 is Off.
			/// Any other number becomes an unnamed enum value without an error.
			/// </summary>
			public LightModes Mode { get { return (LightModes)FieldData<int>(0); } }
			public int ManualValue { get { return FieldData<int>(1); } }
			public int AnalogOffmV { get { return FieldData<int>(2); } }

			public ZeusLightsCalibration(ZeusMessage zeusMessage)
			{
				Data = zeusMessage.Data;
			}
		}

		#endregion

		/// <summary>
		/// Holds the reply from the last successful Identify; null until then.
		/// </summary>
		private ZeusDeviceData? _zeusDeviceData;
		private IBleCentral _bleCentral;
		private Task? _daqTask;
		/// <summary>
		/// Set at the end of StartDaqing and cleared by StopDaqing. Identify, ReadGaugeCalibrations
		/// and StartDaqing poll it before talking to the PIC.
		/// </summary>
		private bool _isDaqing = false;
		private bool _processingDaqRequest = false;
		/// <summary>
		/// Marks a StopDaqing call in progress so that a second caller waits for it; read and
		/// written only under _locker.
		/// </summary>
		private bool _stopDaqingBusy = false;

        /// <summary>
        /// These version properties return 0 until Identify has stored _zeusDeviceData, and after
        /// that pass through to its fields.
        /// </summary>
        public int SerialNumber
		{
			get
			{
				if (_zeusDeviceData != null)
				{
					return _zeusDeviceData.SerialNumber;
				}
				return 0;
			}
		}
		public int HardwareVersion
		{
			get
			{
				if (_zeusDeviceData != null)
				{
					return _zeusDeviceData.HardwareVersion;
				}
				return 0;
			}
		}
		public int SoftwareVersion
		{
			get
			{
				if (_zeusDeviceData != null)
				{
					return _zeusDeviceData.SoftwareVersion;
				}
				return 0;
			}
		}
		public int SoftwareRevision
		{
			get
			{
				if (_zeusDeviceData != null)
				{
					return _zeusDeviceData.SoftwareRevision;
				}
				return 0;
			}
		}
		public int SoftwareFix
		{
			get
			{
				if (_zeusDeviceData != null)
				{
					return _zeusDeviceData.SoftwareFix;
				}
				return 0;
			}
		}
		public int SoftwareSubFix
		{
			get
			{
				if (_zeusDeviceData != null)
				{
					return _zeusDeviceData.SoftwareSubFix;
				}
				return 0;
			}
		}
		public int EspFirmwareVersion
		{
			get
			{
				if (_zeusDeviceData != null)
				{
					return _zeusDeviceData.EspFirmwareVersion;
				}
				return 0;
			}
		}

		public string Description => "Zeus Link";

		public bool IsSuccessMessage(ValueMessage message)
		{
			return message != null && string.IsNullOrEmpty(message.Error);
		}

		/// <summary>
		/// With null validationBytes, any error-free reply that has Data passes. Otherwise the
		/// reply must begin with those bytes, skipping a leading '$'. For example, with Data
		/// "$GCO1..." and {G,C,O}, the three bytes from index 1 are compared.
		/// </summary>
		public bool IsSuccessMessage(ZeusMessage message, byte[] validationBytes)
		{
			bool result = false;
			if(message != null && string.IsNullOrEmpty(message.Error) && message.Data != null)
			{
				if(validationBytes == null)
				{
					result = true;
				}
				else if(message.Data.Length >= validationBytes.Length)
				{
					result = validationBytes.AsSpan().SequenceEqual(message.Data.AsSpan().Slice(message.Data[0] == '$' ? 1 : 0, validationBytes.Length)); //ignores the $ if it starts with it.
				}
			}
			return result;
		}

		public enum ZeusIDs
		{
			ESP32,
			CAN,
			PIC
		}

		/// <summary>
		/// Guards _stopDaqingBusy across concurrent StopDaqing calls.
		/// </summary>
		private object _locker = new object();

		public Action<List<int>> ErrorCallback;

        #region ZeusDevice Methods

        public ZeusDevice(IBleCentral bleCentral)
		{
			_bleCentral = bleCentral;
		}

		/// <summary>
		/// Waits out any acquisition, blocks CAN traffic, flushes the PIC buffer and stops the
		/// process list before asking for the device calibration. The reply's fields then back the
		/// version properties, and the returned string joins Description and the serial number,
		/// such as Zeus Link:1234.
		/// </summary>
		public async Task<string> Identify()
		{
			_bleCentral.StatusMessage = "Zeus Device Identify";

			while (IsDaqing)
			{
				await Task.Delay(20);
			}

			await OpenBlockCAN(false);

			//make sure the port is flushed
			await Task.Delay(200);
			await FlushPICSerialArray();
			await StopDaqing(); //make sure we are in a stopped state

			// The loop exits only once a reply starting with DC arrives, retrying every 100 ms
			// until then.
			while (true)
			{
				ZeusMessage? responseMessage;
				responseMessage = await SendReceiveAsync(new ZeusMessage() { Identifier = ZeusMessage.Identifiers.DeviceCalibration, Command = ZeusMessage.Commands.Get, GaugeIndex = ZeusMessage.GaugeIndexes.Speedo }, 0, true, 3);
				if (IsSuccessMessage(responseMessage, new byte[] { (byte)'D', (byte)'C' }))
				{
					_zeusDeviceData = new ZeusDeviceData(responseMessage);
					if (_zeusDeviceData == null || _zeusDeviceData.Data == null)
					{
						break;
					}
					BleCentral.Instance.StatusMessage = $"Message: {_zeusDeviceData}";
					BleCentral.Instance.StatusMessage = $"Description: {Description}";
					BleCentral.Instance.StatusMessage = $"Serial Number: {SerialNumber}";
					BleCentral.Instance.StatusMessage = $"Hardware Version: {HardwareVersion}";
					BleCentral.Instance.StatusMessage = $"Software Version: {SoftwareVersion}";
					BleCentral.Instance.StatusMessage = $"Software Revision: {SoftwareRevision}";
					BleCentral.Instance.StatusMessage = $"Software Fix: {SoftwareFix}";
					BleCentral.Instance.StatusMessage = $"Software Sub Fix: {SoftwareSubFix}";
					BleCentral.Instance.StatusMessage = $"Exp Version: {EspFirmwareVersion}";
					break;
				}
				else
				{
					await Task.Delay(100);
				}
			}
			return $"{Description}:{SerialNumber}";
		}

		/// <summary>
		/// Requests calibrations for gauge indexes 0 to 7 in order, pausing 100 ms after each good
		/// GC reply.
		/// </summary>
		public async Task<List<ZeusGaugeCalibration>> ReadGaugeCalibrations()
		{
			_bleCentral.StatusMessage = "Zeus Device ReadGaugeCalibrations";

			while (IsDaqing)
			{
				await Task.Delay(20);
			}

			await FlushPICSerialArray();

			var result = new List<ZeusGaugeCalibration>();
			for (int gaugeIndex = 0; gaugeIndex < 8; gaugeIndex++)
			{
				var responseMessage = await SendReceiveAsync(new ZeusMessage() { Identifier = ZeusMessage.Identifiers.GaugeCalibration, Command = ZeusMessage.Commands.Get, GaugeIndex = (ZeusMessage.GaugeIndexes)gaugeIndex }, 1000, true, 3);
				if(IsSuccessMessage(responseMessage, new byte[] { (byte)'G', (byte)'C' }))
				{
					var gaugeCalibration = new ZeusGaugeCalibration(responseMessage);
					if(gaugeCalibration != null && gaugeCalibration.Data != null)
					{
						result.Add(gaugeCalibration);
					}
					await Task.Delay(100);
				}
				else
				{
					// Decrementing before the loop's increment repeats the same gauge index, so
					// each index is asked again until its GC reply succeeds.
					gaugeIndex--;
				}
			}
			return result;
		}

		/// <summary>
		/// Sends a text request such as GCS2, ,3 for gauge 2 and mode 3. It reports success only if
		/// the reply starts with GCO and its parsed Mode equals the requested mode.
		/// </summary>
		public async Task<bool> SetGaugeMode(ZeusMessage.GaugeIndexes index, ZeusMessage.GaugeModes mode)
		{
			bool success = false;

			var requestMessage = ZeusMessage.Parse($"GCS{(int)index}, ,{(int)mode}");
			var responseMessage = await SendReceiveAsync(requestMessage, 500, true, 3);
			if (IsSuccessMessage(responseMessage, new byte[] { (byte)'G', (byte)'C', (byte)'O' }))
			{
				var gaugeCalibration = new ZeusGaugeCalibration(responseMessage);
				success = gaugeCalibration.Mode == mode;
			}
			return success;
		}

		/// <summary>
		/// Sends DCS0,save and treats a reply beginning with DCO as confirmation.
		/// </summary>
		public async Task<bool> SaveDeviceCalibration()
		{
			_bleCentral.StatusMessage = "Zeus Device SaveDeviceCalibration";
			var requestMessage = ZeusMessage.Parse("DCS0,save");
			var responseMessage = await SendReceiveAsync(requestMessage, 500, true, 3);
			return IsSuccessMessage(responseMessage, new byte[] { (byte)'D', (byte)'C', (byte)'O' });
		}

		/// <summary>
		/// Sends the raw text flush with a 200 ms timeout and posts a status only when an
		/// error-free reply comes back.
		/// </summary>
		public async Task FlushPICSerialArray()
		{
			var responseMessage = await SendReceiveAsync(new ZeusMessage() { RawStringData = "flush"}, 200);
			if(IsSuccessMessage(responseMessage, null))
			{
				_bleCentral.StatusMessage = "Flushed";
			}
		}

		/// <summary>
		/// Treats the CAN queue as flushed once 500 ms pass with no incoming data. Each arriving
		/// chunk restarts the stopwatch, and the loop checks it every 50 ms before removing the
		/// handler.
		/// </summary>
		public async Task FlushCANMessageQueue()
		{
			_bleCentral.StatusMessage = "Flushing CAN message queue";

			Stopwatch flushStopWatch = new Stopwatch();
			flushStopWatch.Start();
			_bleCentral.StartFilteredData((bytes) =>
			{
				flushStopWatch.Restart();
				_bleCentral.StatusMessage = $"******************** flushing CAN {BitConverter.ToString(bytes)} stopwatch {flushStopWatch.ElapsedMilliseconds}";
			});
			while (flushStopWatch.ElapsedMilliseconds < 500)
			{
				await Task.Delay(50);
			}
			_bleCentral.StopFilteredData();
		}

		/// <summary>
		/// The GD handler is registered before the flush and the start command, so frames arriving
		/// right after the start already reach onData. The start command is sent without waiting
		/// for a reply.
		/// </summary>
		public async Task StartLiveData(Action<ZeusGaugeData> onData)
		{
			_bleCentral.StatusMessage = "Zeus Device StartLiveData";
			_bleCentral.StartFilteredData((bytes) =>
			{
				if (onData != null)
				{
					var zeusGaugeData = new ZeusGaugeData(new ZeusMessage(new ValueMessage() { Data = bytes }));
					onData(zeusGaugeData);
				}
			}, 0, Encoding.ASCII.GetBytes("GD"));
			await FlushPICSerialArray(); //clear out the pic buffer to make sure we don't send commands that aren't ready

			await SendReceiveAsync(new ZeusMessage() { RawStringData = "start live data\r\n" }, 0, false);
		}

		/// <summary>
		/// The stop command goes through WaitForNoData, which with its default timeout sends it
		/// again each second until a full second passes with no data.
		/// </summary>
		public async Task StopLiveData()
		{
			_bleCentral.StatusMessage = "Zeus Device StopLiveData";
			//we wait until no data has arrived for a while, sending the command while data is still coming in
			await WaitForNoData(async () =>
			{
				await SendReceiveAsync(new ZeusMessage() { RawStringData = "stop live data\r\n" }, 0, false);
			});
		}

		/// <summary>
		/// Sends GDS with the PID's ID and input value, for example GDS2, ,12.5, and reports the
		/// reply's gauge index and rounded values through onData. Only the single-argument success
		/// check is applied, so no reply prefix is required.
		/// </summary>
		public async Task SendDataToGauge(ZeusPID zeusPID, Action<ZeusPID> onData)
		{
			var receiveMessage = await SendReceiveAsync(ZeusMessage.Parse($"GDS{zeusPID.ID}, ,{zeusPID.InputValue}, "), 0, true, 3);
			if (IsSuccessMessage(receiveMessage))
			{
				var gaugeData = new ZeusGaugeData(receiveMessage);
				if (onData != null)
				{
					onData(new ZeusPID() { ID = ((int)gaugeData.GaugeIndex).ToString(), InputValue = gaugeData.InputValue, OutputValue = gaugeData.OutputValue });
				}
			}
		}

		/// <summary>
		/// Drops the last four characters (the two hex digits and CRLF that this method appends)
		/// and sums the UTF-8 bytes of the rest. It then appends the low byte of the sum's two's
		/// complement as two hex digits plus CRLF. For AB plus any four trailing characters, the
		/// sum is 65+66=131 and 256-131=125, so the result is AB7D followed by CRLF. Strings
		/// shorter than four characters make Substring throw.
		/// </summary>
		protected string ChecksumedString(string message)
		{
			var strip = message.Substring(0, message.Length - 4);
			var bytes = Encoding.UTF8.GetBytes(strip);
			uint sum = 0;
			foreach (byte b in bytes)
			{
				sum += b;
			}

			// ~sum + 1 is the negation of sum, and the cast keeps only its low byte, so sum plus
			// this byte is a multiple of 256.
			byte twosComplement = (byte)(~sum + 1);

			strip += String.Format("{0:X2}\r\n", twosComplement);

			return strip;
		}

		protected byte[] ChecksumedBytes(string message)
		{
			message = ChecksumedString(message);
			return Encoding.UTF8.GetBytes(message);
		}

		/// <summary>
		/// True only when the message already ends with the checksum and CRLF that ChecksumedString
		/// produces for its body.
		/// </summary>
		protected bool IsValidChecksum(string message)
		{
			var whatItShouldBe = ChecksumedString(message);
			return (message.CompareTo(whatItShouldBe) == 0);
		}

		public bool IsDaqing => _isDaqing;

		/// <summary>
		/// Waits for any earlier acquisition to be stopped, then registers the GD handler that
		/// turns each frame into a ZeusPID. It flushes the PIC and enables the ESP32 process list
		/// without waiting for a reply, and sets _isDaqing only after a further 200 ms.
		/// </summary>
		public async Task StartDaqing(List<string> monitorIDList, Action<ZeusPID> processPIDAction, int delay = 50)
		{
			_bleCentral.StatusMessage = "Zeus Device StartDaqing";

			while (_isDaqing)
			{
				await Task.Delay(10);
			}

			_bleCentral.StartFilteredData((bytes) =>
			{
				if (processPIDAction != null)
				{
					var zeusGaugeData = new ZeusGaugeData(new ZeusMessage(new ValueMessage() { Data = bytes }));
					processPIDAction(new ZeusPID() { ID = ((int)zeusGaugeData.GaugeIndex).ToString(), InputValue = zeusGaugeData.InputValue, OutputValue = zeusGaugeData.OutputValue });
				}
			}, 0, Encoding.ASCII.GetBytes("GD"));
			await FlushPICSerialArray(); //clear out the pic buffer to make sure we don't send commands that aren't ready
			await SendReceiveAsync(ZeusEsp32Message.ProcessListEnabled(true), 1000, false);
			await Task.Delay(200);
			_isDaqing = true;
		}
		
		/// <summary>
		/// Replaces any current filtered-data handler with one that restarts a stopwatch on each
		/// non-empty chunk. It then invokes action, sleeps for timeout, and repeats while data
		/// arrived in that window. With timeout 1000, data at 600 ms leaves the stopwatch near 400
		/// at the check, so action runs again. It also stops as soon as commands can no longer be
		/// sent, and removes its handler before returning.
		/// </summary>
		public async Task WaitForNoData(Action action, int timeout=1000)
		{
			_bleCentral.StopFilteredData();

			Stopwatch flushStopWatch = new Stopwatch();
			flushStopWatch.Start();
			_bleCentral.StartFilteredData((bytes) =>
			{
				if (bytes != null && bytes.Length > 0)
				{
					flushStopWatch.Restart(); //still data coming in
				}
			});

			while (flushStopWatch.ElapsedMilliseconds < timeout)
			{
				// action is a plain Action, so an async lambda passed here runs only up to its
				// first await before the delay starts.
				if (action != null)
				{
					action();
				}
				await Task.Delay(timeout);
				if (!(_bleCentral?.CanSendCommands ?? false))
				{
					break;
				}
			}
			_bleCentral.StopFilteredData();
		}

		/// <summary>
		/// Waits under _locker until no other StopDaqing is running, and returns at once without
		/// touching _isDaqing if commands cannot be sent. Otherwise it marks itself busy and
		/// resends the process-list disable until the link goes quiet. It then clears _isDaqing and
		/// releases the busy flag.
		/// </summary>
		public async Task StopDaqing()
		{
			_bleCentral.StatusMessage = "Zeus Device StopDaqing";

			while (true)
			{
				lock (_locker)
				{
					if (!_stopDaqingBusy)
					{
						_bleCentral.StatusMessage = $"cansendcommands: {_bleCentral.CanSendCommands}, connected: {_bleCentral.Connected}";
						if(!(_bleCentral?.CanSendCommands ?? false))
						{
							return;
						}
						break;
					}
				}
				await Task.Delay(10);
			}
			lock (_locker)
			{
				_stopDaqingBusy = true;
			}

			//WaitForNoData handles sequencing the sending of the command after it has received data for a period of time
			// Making sure this command actually gets sent to and executed on the PIC, not still queued up somewhere or behind the other commands
			await WaitForNoData(async () =>
			{
				_bleCentral.StatusMessage = $"Zeus Device StopDaqing - 2";
				await SendReceiveAsync(ZeusEsp32Message.ProcessListEnabled(false), 1000, false);
				await Task.Delay(50);
			});
			_bleCentral.StatusMessage = $"Zeus Device StopDaqing - 3";
			_isDaqing = false;

			lock (_locker)
			{
				_stopDaqingBusy = false;
			}
		}

		public async Task<bool> VerifyVehicleHasPidSetup(IVehicle vehicle)
		{
			if (vehicle != null)
			{
				return await vehicle.VerifyVehicleHasPidSetup();
			}
			return false;
		}

		/// <summary>
		/// Voltage returns 1 without asking the vehicle. A null vehicle returns 0; otherwise the
		/// vehicle's own result is returned.
		/// </summary>
		public async Task<int> VerifyVehicleHasPid(IVehicle vehicle, string pidName, uint canTxId, uint canRxId, byte mode, byte[] requestbytes)
		{
			if (pidName == "Voltage") //this one has already been verified
			{
				return 1;
			}
			return (vehicle != null ? await vehicle.VerifyVehicleHasPid(pidName, canTxId, canRxId, mode, requestbytes) : 0);
		}

		/// <summary>
		/// Blocks CAN traffic and then clears the CAN filter, with 50 ms pauses around each step.
		/// </summary>
		public async Task VerifyVehicleHasPidTeardown(IVehicle vehicle)
		{
			//wait for the device to send us all its pending querying
			await Task.Delay(50);

			await OpenBlockCAN(false);

			await Task.Delay(50);

			//reset back the can filter 
			await SetCANFilter(true, false, ZeusEsp32Message.CANFilterTypes.None, null);
			await Task.Delay(50);
		}

		/// <summary>
		/// Sends the ESP32 command without blocking for a reply and discards the result.
		/// </summary>
		protected async Task VerifyCommandSent(ZeusEsp32Message zeusEsp32Message)
		{
			await SendReceiveAsync(zeusEsp32Message, 0, false);
		}

		/// <summary>
		/// Builds the startup command list in order: stop live data and CAN speed, the vehicle's
		/// initialization commands, per-gauge setup commands from setupAction's two callbacks, the
		/// vehicle's after-initialization commands, then a running section from runningAction that
		/// ends in a jump back to its start. Every command carries its own byte index from
		/// commandIndex, which the lambdas capture and advance, so indexes stay consecutive across
		/// all sections.
		/// </summary>
		public async Task SendStartupConfiguration(IVehicle vehicle,
			Func<Func<int, int, float, int, Task>, Func<int, int, int, int, float, Task>, Task> setupAction,
			Func<Func<string, uint, uint, byte, byte, float, float, int, int, Task>, Func<int, Task>, Task> runningAction)
		{
			_bleCentral.StatusMessage = "Zeus Device SendStartupConfiguration";
			try
			{
				List<ZeusEsp32Message> commandList;
				// A byte, so incrementing past 255 wraps to 0.
				byte commandIndex = 0;
				bool success;

				await OpenBlockCAN(false); //need to do this normally to enable the newly downloaded commands to go to pic.

				commandList = new List<ZeusEsp32Message>
				{
					ZeusEsp32Message.SerialCommandString(commandIndex++, $"stop live data"),
					ZeusEsp32Message.SetCANSpeed(commandIndex++, vehicle.CanSpeed)
				};

				var result = await vehicle.CreateStartupConfigurationInitialization(commandList, commandIndex);
				success = result.success;
				commandIndex = result.commandIndex;
				// 255 serves as the no-fix-up value. Any smaller index names a command whose jump
				// location is patched near the end.
				byte fixUpCommandIndex = result.fixUpCommandIndex;
				if (!success)
				{
					throw new Exception("Error creating vehicle startup configuration initialization.");
				}

				await setupAction(
					async (port, gaugePreset, gaugeOffset, gaugeCalibrationIndex) =>
					{
						commandList.Add(ZeusEsp32Message.SerialCommandString(commandIndex++, $"$GCS{port},preset,{gaugePreset},,{gaugeCalibrationIndex},"));
						// Arguments are evaluated left to right, so commandIndex++ has already run
						// when commandIndex - 2 is computed. With the send at index 10, this
						// compare is 11 and its jump target is 12-2=10, the send command just
						// before it. Every send/compare pair here follows the same pattern.
						commandList.Add(ZeusEsp32Message.SerialReceiveCompareJump(commandIndex++, $"GCO{port}", (byte)(commandIndex - 2)));
						// This setup path sets mode 3 after the preset. The analog path below sets
						// mode 0 instead and passes input and output types with the preset.
						commandList.Add(ZeusEsp32Message.SerialCommandString(commandIndex++, $"$GCS{port}, ,3"));
						commandList.Add(ZeusEsp32Message.SerialReceiveCompareJump(commandIndex++, $"GCO{port}", (byte)(commandIndex - 2)));
						commandList.Add(ZeusEsp32Message.SerialCommandString(commandIndex++, $"$GCS{port},offset,{gaugeOffset},"));
						commandList.Add(ZeusEsp32Message.SerialReceiveCompareJump(commandIndex++, $"GCO{port}", (byte)(commandIndex - 2)));
						commandList.Add(ZeusEsp32Message.Delay(commandIndex++, 10));
					},
					async (port, gaugePreset, analogInputType, analogOutputType, gaugeOffset) =>
					{
						commandList.Add(ZeusEsp32Message.SerialCommandString(commandIndex++, $"$GCS{port},preset,{gaugePreset},{analogInputType},{analogOutputType},"));
						commandList.Add(ZeusEsp32Message.SerialReceiveCompareJump(commandIndex++, $"GCO{port}", (byte)(commandIndex - 2)));
						commandList.Add(ZeusEsp32Message.SerialCommandString(commandIndex++, $"$GCS{port}, ,0"));
						commandList.Add(ZeusEsp32Message.SerialReceiveCompareJump(commandIndex++, $"GCO{port}", (byte)(commandIndex - 2)));
						commandList.Add(ZeusEsp32Message.SerialCommandString(commandIndex++, $"$GCS{port},offset,{gaugeOffset},"));
						commandList.Add(ZeusEsp32Message.SerialReceiveCompareJump(commandIndex++, $"GCO{port}", (byte)(commandIndex - 2)));
						commandList.Add(ZeusEsp32Message.Delay(commandIndex++, 10));
					});

				var result2 = await vehicle.CreateStartupConfigurationAfterInitializtion(commandList, commandIndex);
				success = result2.success;
				commandIndex = result2.commandIndex;
				if (!success)
				{
					throw new Exception("Error creating vehicle startup configuration after initialization.");
				}

				// Index of the first running-section command, which is the target of the final
				// SimpleJump.
				byte loopToHere = commandIndex;

				await runningAction(
					async (pidName, saeCanTxId, saeCanRxId, saeRequestId, saeDataType, saeM, saeB, port, alternatePidIndex) =>
					{
						// The vehicle appends its own commands and returns the next free index,
						// which later commands continue from; a failure throws out of
						// runningAction.
						var result = await vehicle.CreateStartupConfigurationRunning(commandList, commandIndex, pidName, saeCanTxId, saeCanRxId, saeRequestId, saeDataType, saeM, saeB, port, alternatePidIndex);
						success = result.success;
						commandIndex = result.commandIndex;
						if (!success)
						{
							throw new Exception($"Error creating vehicle startup configuration running for pid: {pidName}");
						}
					},
					async (port) =>
					{
						commandList.Add(ZeusEsp32Message.SerialCommandString(commandIndex++, $"$GDG{port}, "));
						commandList.Add(ZeusEsp32Message.SerialReceiveCompareJump(commandIndex++, $"GDO{port}", (byte)(commandIndex - 2)));
						commandList.Add(ZeusEsp32Message.Delay(commandIndex++, 20));
					});
				if (!success)
				{
					throw new Exception("Error creating vehicle startup configuration running.");

				}
				// The jump closes the running loop. The SendToSoftware command right after it
				// takes the next index, and that index is written into the fix-up command's
				// FlashOrJumpLocation. For example, with the jump at 40, the target is 41.
				commandList.Add(ZeusEsp32Message.SimpleJump(commandIndex++, loopToHere));
				if (fixUpCommandIndex < 255)
				{
					commandList[fixUpCommandIndex].FlashOrJumpLocation = commandIndex;
				}
				commandList.Add(ZeusEsp32Message.SendToSoftware(commandIndex++, new byte[1]));

				commandList.Add(ZeusEsp32Message.TerminateCommandList());

				// Each command, including the terminator, is sent one at a time without waiting
				// for replies.
				foreach (var command in commandList)
				{
					await VerifyCommandSent(command);
				}

				/* If we are going to be doing the ESP32 ConditionalReset, then we need to make sure this
				 * delay past to make sure this command was received by the PIC before teh Conditional Reset is issued. */
				await Task.Delay(500);
				await VerifyCommandSent(ZeusEsp32Message.WriteFlash(ZeusEsp32Message.WriteFlashOperations.SaveListAndRunAtStartup));

				// Returns only after the transport reports its queue empty, so the save request is
				// not still pending when the method completes.
				await WaitForValueQueueEmpty();
			}
			catch (Exception ex)
			{
				// The message is posted to status and the exception is rethrown with its original
				// stack trace.
				_bleCentral.StatusMessage = ex.Message;
				throw;
			}
		}

		/// <summary>
		/// Replaces the stored list with a lone stop live data command at index 0 plus the
		/// terminator, then saves it to run at startup.
		/// </summary>
		public async Task ClearCommandList()
		{
			await VerifyCommandSent(ZeusEsp32Message.SerialCommandString(0, $"stop live data"));
			await VerifyCommandSent(ZeusEsp32Message.TerminateCommandList());
			/* If we are going to be doing the ESP32 ConditionalReset, then we need to make sure this
			 * delay past to make sure this command was received by the PIC before teh Conditional Reset is issued. */
			await Task.Delay(500);
			await VerifyCommandSent(ZeusEsp32Message.WriteFlash(ZeusEsp32Message.WriteFlashOperations.SaveListAndRunAtStartup));
		}

		/// <summary>
		/// Sends without waiting for a reply, then pauses 500 ms before returning.
		/// </summary>
		public async Task SetCANSpeed(ZeusEsp32Message.CommandTypes canSpeed)
		{
			await SendReceiveAsync(ZeusEsp32Message.SetCANSpeedDirect(canSpeed), 0, false);
			await Task.Delay(500);
		}

		/// <summary>
		/// clearFirst chooses the Clear option, otherwise SetUnderCount. Like SetCANSpeed, it sends
		/// without waiting and then pauses 500 ms.
		/// </summary>
		public async Task SetCANFilter(bool clearFirst, bool canRateLimit, ZeusEsp32Message.CANFilterTypes type, List<UInt32> filterList)
		{
			await SendReceiveAsync(ZeusEsp32Message.SetCANFilter(clearFirst ? ZeusEsp32Message.CANFilterOptions.Clear : ZeusEsp32Message.CANFilterOptions.SetUnderCount, canRateLimit, type, filterList), 0, false);
			await Task.Delay(500);
		}

		/// <summary>
		/// open selects whether CAN traffic is opened or blocked; the index 0 and false arguments
		/// are fixed.
		/// </summary>
		public async Task OpenBlockCAN(bool open)
		{
			await SendReceiveAsync(ZeusEsp32Message.OpenBlockCANTraffic(0, false, open), 0, false);
		}

		public async Task USBUARTPassThroughMode(bool enable)
		{
			await VerifyCommandSent(ZeusEsp32Message.USBUARTPassThroughMode(enable));
		}

		protected List<int> ErrorHandler(byte[] bytes)
		{
			return null;
		}

		//wait for the driver transport layer to be empty of all data
		public async Task WaitForValueQueueEmpty()
		{
			if (_bleCentral == null || !_bleCentral.CanSendCommands)
			{
				return;
			}

			bool emptyQueue = false;
			_bleCentral.WaitForValueQueueEmpty((empty) => { emptyQueue = empty; });
			while (!emptyQueue)
			{
				await Task.Delay(50);
			}
		}

		/// <summary>
		/// Logs the outgoing bytes in hex and as text, with zero bytes shown as spaces, then sends
		/// through SendReceiveValue. The callback stores the reply and clears waiting, and with
		/// blockUntilCallback true the method polls every 10 ms until then. It returns null when
		/// commands cannot be sent or the send call fails. When not blocking, it returns whatever
		/// the callback has stored by that moment.
		/// </summary>
		public async Task<ValueMessage> SendReceiveAsync(ZeusEsp32Message sendMessage, int timeout_ms = 0, bool blockUntilCallback = true)
		{
			ValueMessage returnMessage = null;

			if (_bleCentral != null && _bleCentral.CanSendCommands)
			{
				Console.WriteLine($"Zeus Device SendReceiveAsync: {BitConverter.ToString(sendMessage.Data)} {Encoding.UTF8.GetString(sendMessage.Data.Select(b => b == 0 ? (byte)' ' : b).ToArray())}");
				bool waiting = true;
				if (_bleCentral.SendReceiveValue((fromDeviceMessage) =>
					{
						List<int> ces = null;
						if (fromDeviceMessage != null && fromDeviceMessage.Data != null)
						{
							ces = ErrorHandler(fromDeviceMessage.Data);
						}
						if (ces != null)
						{
							ErrorCallback?.Invoke(ces);
						}
						else
						{
							returnMessage = fromDeviceMessage;
						}
						waiting = false;
						return -1;
					},
					sendMessage,
					timeout_ms,
					blockUntilCallback))
				{
					while (waiting && blockUntilCallback)
					{
						await Task.Delay(10);
					}
				}
				else
				{
					_bleCentral.StatusMessage = "Error sending / receiving from Zeus ESP32";
				}
			}
			return returnMessage;
		}

		/// <summary>
		/// Same send-and-wait pattern as the ESP32 overload, using SendReceive for CAN messages and
		/// without logging.
		/// </summary>
		public async Task<CANMessage> SendReceiveAsync(CANMessage sendMessage, int timeout_ms = 0, bool blockUntilCallback = true)
		{
			CANMessage returnMessage = null;

			if (_bleCentral != null && _bleCentral.CanSendCommands)
			{
				bool waiting = true;
				if (_bleCentral.SendReceive((fromDeviceMessage) =>
				{
					List<int> ces = null;
					if (fromDeviceMessage != null && fromDeviceMessage.Data != null)
					{
						ces = ErrorHandler(fromDeviceMessage.Data);
					}
					if (ces != null)
					{
						ErrorCallback?.Invoke(ces);
					}
					else
					{
						returnMessage = fromDeviceMessage;
					}
					waiting = false;
					return -1;
				},
					sendMessage,
					timeout_ms,
					blockUntilCallback))
				{
					while (waiting && blockUntilCallback)
					{
						await Task.Delay(10);
					}
				}
				else
				{
					_bleCentral.StatusMessage = "Error sending / receiving from Zeus CAN";
				}
			}
			return returnMessage;
		}

		/// <summary>
		/// Tries up to retries times and stops early on an error-free reply or when not blocking.
		/// The callback can run for several chunks: the first must start with an upper-case letter
		/// and later ones are appended. While the accumulated reply lacks CRLF, the callback
		/// returns 0 and leaves waiting set, so the loop keeps polling. An error reply replaces the
		/// result and ends the attempt, so a later attempt can still succeed.
		/// </summary>
		public async Task<ZeusMessage> SendReceiveAsync(ZeusMessage sendMessage, int timeout_ms = 0, bool blockUntilCallback = true, int retries = 3)
		{
			ZeusMessage returnMessage = null;

			if (_bleCentral != null && _bleCentral.CanSendCommands)
			{
				// The test runs before the decrement, so retries 3 gives exactly three attempts.
				while (retries-- > 0)
				{
					bool waiting = true;
					// Each try starts over, so a good reply is not appended to the last try's error.
					returnMessage = null;
					if (_bleCentral.SendReceiveWriteNotify((fromDeviceMessage) =>
					{
						if (fromDeviceMessage != null && !string.IsNullOrEmpty(fromDeviceMessage.Error))
						{
							returnMessage = new ZeusMessage(fromDeviceMessage);
							waiting = false;
						}
						else
						{
							ZeusMessage responseMessage = new ZeusMessage(fromDeviceMessage);
							if (responseMessage != null)
							{
								if (returnMessage != null)
								{
									returnMessage.Append(fromDeviceMessage);
								}
								else if (fromDeviceMessage.Data != null && fromDeviceMessage.Data.Length > 0 && fromDeviceMessage.Data[0] >= 'A' && fromDeviceMessage.Data[0] <= 'Z') //data starting with an upper case letter indicates a valid command response
								{
									returnMessage = responseMessage;
								}
								if (returnMessage == null)
								{
									waiting = false;
									return -1;
								}
								if (!returnMessage.OriginalBytesHadCRLF)
								{
									return 0;
								}
							}
						}
						waiting = false;
						return -1;
					},
					sendMessage,
					timeout_ms,
					blockUntilCallback))
					{
						while (waiting && blockUntilCallback)
						{
							await Task.Delay(10);
						}
					}
					else
					{
						_bleCentral.StatusMessage = "Error sending / receiving from Zeus PIC";
					}

					// When not blocking, only one attempt is made because the reply is not
					// awaited.
					if (!blockUntilCallback || (returnMessage != null && string.IsNullOrEmpty(returnMessage.Error)))
					{
						break;
					}
				}
			}
			return returnMessage;
		}

        #endregion
    }
}
