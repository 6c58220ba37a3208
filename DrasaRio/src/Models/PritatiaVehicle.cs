/*
 * Implements IVehicle for a data source reached over CAN through a ZeusDevice bridge. Identify
 * must run first: it stores the bridge, installs one receive callback on the BLE central, and
 * marks the vehicle present as soon as any error-free frame arrives within 10 s. That callback
 * stays installed after success and forwards frames to whatever handler StartCANDaqing sets and
 * StopCANDaqing clears. The PritatiaPIDs table maps each channel, per hardware variant, to an
 * index and source id from which GetCANID builds the CAN ID; those IDs drive both the startup
 * command lists and the decoding of live frames.
 */
using DrasaRio.Interfaces;
using DrasaRio.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace DrasaRio.Models
{
	public class PritatiaVehicle : IVehicle
	{
		/// <summary>
		/// Hardware variant; each PID carries a separate (index, source id) pair per variant,
		/// chosen through ConnectedPritatiaType.
		/// </summary>
		public enum PritatiaType
		{
			Terminator,
			TerminatorV4,
			Sniper
		}

		/// <summary>
		/// Created on first read of Instance with BleCentral.Instance; the public constructor still
		/// allows separate instances.
		/// </summary>
		private static PritatiaVehicle _instance;
		private IBleCentral _bleCentral;
		private ZeusDevice _zeusDevice;
		public Action<List<int>> ErrorCallback;
		private string _vin;
		/// <summary>
		/// Set true by a frame with ID 6 and false by a frame with ID 7 in the Identify callback.
		/// </summary>
		private bool _canIsMuted = false;
		/// <summary>
		/// Called for every received error-free frame other than IDs 6 and 7 while non-null;
		/// StartCANDaqing sets it and StopCANDaqing clears it.
		/// </summary>
		private Action<CANMessage> _processDAQMessage = null;
		private bool _isDaqing = false;
		public PritatiaType ConnectedPritatiaType { get; set; } = PritatiaType.Terminator;

		public static PritatiaVehicle Instance
		{
			get
			{
				if (_instance == null)
					_instance = new PritatiaVehicle(BleCentral.Instance);

				return _instance;
			}
		}

		public string Vin { get { return _vin; } }
		/// <summary>
		/// True only after Identify has seen at least one frame, since _vin is then a fixed
		/// non-empty string.
		/// </summary>
		public bool IsValid { get { return !string.IsNullOrEmpty(Vin); } }

		public ZeusEsp32Message.CommandTypes CanSpeed { get { return ZeusEsp32Message.CommandTypes.CANSpeed1M; } }

		/// <summary>
		/// An index of 0 means the channel is absent on that variant (for example Oil Pressure on
		/// Sniper), so GetIndex returns 0 and it is left out of filters. Boost-Vac and Boost share
		/// the same entries and differ only in scaling: a raw 200 gives 200 × 0.145038 − 14.503799
		/// ≈ 14.5 for Boost-Vac and 200 for Boost.
		/// </summary>
		public List<PritatiaPID> PritatiaPIDs = new List<PritatiaPID>
		{
			new PritatiaPID
			{
				// Speedometer is the one entry whose index differs on all three variants and whose
				// Sniper source id is 4 rather than 2.
				ID = "0xD", Name = "Speedometer",
				IndexDictionary = new() { { PritatiaType.Terminator, (96, 2) }, { PritatiaType.TerminatorV4, (220, 2) }, { PritatiaType.Sniper, (1060, 4) } },
				Multiplier = 1, Offset = 0, Minimum = 0, Maximum = 999
			},
			new PritatiaPID
			{
				ID = "0xC", Name = "Tachometer",
                IndexDictionary = new() { { PritatiaType.Terminator, (1, 2) }, { PritatiaType.TerminatorV4, (1, 2) }, { PritatiaType.Sniper, (1, 2) } },
                Multiplier = 1, Offset = 0, Minimum = 0, Maximum = 20000
			},
            new PritatiaPID
            {
                ID = "0x5", Name = "Coolant Temperature",
                IndexDictionary = new() { { PritatiaType.Terminator, (31, 2) }, { PritatiaType.TerminatorV4, (31, 2) }, { PritatiaType.Sniper, (26, 2) } },
                Multiplier = 1, Offset = 0, Minimum = 0, Maximum = 999
            },
            new PritatiaPID
            {
                ID = "0x1955", Name = "Voltage",
                IndexDictionary = new() { { PritatiaType.Terminator, (33, 2) }, { PritatiaType.TerminatorV4, (33, 2) }, { PritatiaType.Sniper, (27, 2) } },
                Multiplier = 1, Offset = 0, Minimum = 0, Maximum = 24
            },
            new PritatiaPID
            {
                ID = "0x10", Name = "Oil Pressure",
                IndexDictionary = new() { { PritatiaType.Terminator, (34, 2) }, { PritatiaType.TerminatorV4, (34, 2) }, { PritatiaType.Sniper, (0, 2) } },
                Multiplier = 1, Offset = 0, Minimum = 0, Maximum = 24
            },
            new PritatiaPID
            {
                ID = "", Name = "Boost-Vac",
                IndexDictionary = new() { { PritatiaType.Terminator, (28, 2) }, { PritatiaType.TerminatorV4, (28, 2) }, { PritatiaType.Sniper, (23, 2) } },
                Multiplier = 0.145038f, Offset = -14.503799f, Minimum = 0, Maximum = 999
            },
            new PritatiaPID
            {
                ID = "", Name = "Boost",
                IndexDictionary = new() { { PritatiaType.Terminator, (28, 2) }, { PritatiaType.TerminatorV4, (28, 2) }, { PritatiaType.Sniper, (23, 2) } },
                Multiplier = 1, Offset = 0, Minimum = 0, Maximum = 999
            },
            new PritatiaPID
            {
                ID = "", Name = "Transmission Temperature",
                IndexDictionary = new() { { PritatiaType.Terminator, (101, 2) }, { PritatiaType.TerminatorV4, (225, 2) }, { PritatiaType.Sniper, (0, 2) } },
                Multiplier = 1, Offset = 0, Minimum = 0, Maximum = 220
            },
            new PritatiaPID
            {
                ID = "", Name = "Fuel Pressure",
                IndexDictionary = new() { { PritatiaType.Terminator, (35, 2) }, { PritatiaType.TerminatorV4, (35, 2) }, { PritatiaType.Sniper, (0, 2) } },
                Multiplier = 1, Offset = 0, Minimum = 0, Maximum = 999
            },
            new PritatiaPID
            {
                ID = "", Name = "Air/Fuel Ratio",
                IndexDictionary = new() { { PritatiaType.Terminator, (6, 2) }, { PritatiaType.TerminatorV4, (6, 2) }, { PritatiaType.Sniper, (6, 2) } },
                Multiplier = 1, Offset = 0, Minimum = 2, Maximum = 27
            },
        };

		public PritatiaVehicle(IBleCentral bleCentral)
		{
			_bleCentral = bleCentral;
		}

		/// <summary>
		/// Returns "PritatiaDevice" if any error-free frame on the filtered ID arrives within about
		/// 10 s, else an empty string.
		/// </summary>
		public async Task<string> Identify(ZeusDevice zeusDevice)
		{
			_zeusDevice = zeusDevice;
			// Cleared first so the wait loop below runs until the callback sees a new frame.
			_vin = "";

            await Task.Delay(100);
            // Traffic is blocked while the speed and filter change and reopened only after the
            // filter is set, so no unfiltered frames reach the callback.
            await _zeusDevice.OpenBlockCAN(false);
            await Task.Delay(50);
            await _zeusDevice.SetCANSpeed(ZeusEsp32Message.CommandTypes.CANSpeed1M);

            List<uint> filterList = new List<uint>() { 503321077 };
	        await _zeusDevice.SetCANFilter(true, false, ZeusEsp32Message.CANFilterTypes.List, filterList);
			await _zeusDevice.OpenBlockCAN(true);

            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            _bleCentral.ReceiveCANMessages((canMessage) =>
            {
                if (canMessage != null)
				{
					// Error frames return before _vin is set, so they never count as detection.
					if (!string.IsNullOrEmpty(canMessage.Error))
					{
						_bleCentral.StatusMessage = $"Error during CAN message receive: {canMessage.Error}";
						return;
                    }

					// Only the arrival of a frame matters here; its contents are not read to build
					// the identifier.
					if (string.IsNullOrEmpty(_vin))
						_vin = "PritatiaDevice";

					if(canMessage.ID == 6)
					{
						_canIsMuted = true;
						return;
					}
					if (canMessage.ID == 7)
					{
						_canIsMuted = false;
						return;
					}
					if(_processDAQMessage != null)
						_processDAQMessage(canMessage);
				}
            });

			// Polls every 100 ms; with no frames it gives up after 10000 ms.
			while ((string.IsNullOrEmpty(_vin)) && stopwatch.ElapsedMilliseconds < 10000)
			{
				await Task.Delay(100);
			}

            // On failure the callback is removed; on success it stays installed, because
            // StartCANDaqing relies on it to deliver data frames.
            if (string.IsNullOrEmpty(_vin))
                _bleCentral.ReceiveCANMessages(null);

            await _zeusDevice.OpenBlockCAN(false);
            await Task.Delay(50);
            // A null list passed here on both paths leaves the bridge without the single-ID
            // filter.
            await _zeusDevice.SetCANFilter(true, false, ZeusEsp32Message.CANFilterTypes.List, null);

            return _vin;
		}

		/// <summary>
		/// Always reports true; there is no per-vehicle setup to check.
		/// </summary>
		public async Task<bool> VerifyVehicleHasPidSetup()
		{
			return true;
		}
		/// <summary>
		/// Uses only pidName and ConnectedPritatiaType; the CAN IDs, mode and request bytes are
		/// ignored. Returns 1 when the name exists and has a nonzero index for the current variant,
		/// else 0, e.g. "Oil Pressure" on Sniper gives 0.
		/// </summary>
		public async Task<int> VerifyVehicleHasPid(string pidName, uint canTxId, uint canRxId, byte mode, byte[] requestBytes)
		{
			var pid = PritatiaPIDs.Where(p => p.Name == pidName).FirstOrDefault();
            if (pid == null) return 0;
            return pid.GetIndex(ConnectedPritatiaType) > 0 ? 1 : 0;
		}

        /// <summary>
        /// Checks the name only, regardless of whether the current variant has the channel.
        /// </summary>
        public bool VerifyPidDefinition(string pidName)
        {
            var pid = PritatiaPIDs.Where(p => p.Name == pidName).FirstOrDefault();
            return (pid != null);
        }

        /// <summary>
        /// Each added command takes the next commandIndex, a byte that wraps past 255. Starting at
        /// 10, commands 10 to 14 are added and (true, 15, 11) is returned, 11 being the command
        /// that opens traffic with muting, which is reported as the fix-up index.
        /// </summary>
        public async Task<(bool success, byte commandIndex, byte fixUpCommandIndex)> CreateStartupConfigurationInitialization(List<ZeusEsp32Message> commandList, byte commandIndex)
		{
			bool success = true;
			byte muteCanOnCommandIndex;

            commandList.Add(ZeusEsp32Message.SetCANFilter(ZeusEsp32Message.CANFilterOptions.ClearAllCurrentFilters, false, ZeusEsp32Message.CANFilterTypes.List, new List<uint> { 503321077 } , commandIndex++));

            muteCanOnCommandIndex = commandIndex;
            commandList.Add(ZeusEsp32Message.OpenBlockCANTraffic(commandIndex++, true, true));

            commandList.Add(ZeusEsp32Message.CANReceiveTransmitSaveTemporaryOrJump(commandIndex++, 503321077, new byte[0], 0, 0, 0));

            commandList.Add(ZeusEsp32Message.OpenBlockCANTraffic(commandIndex++, true, false));

			var canList = new List<uint>();
            // Only channels present on the current variant are put in the final filter, so entries
            // with index 0 never contribute CAN ID 0.
            foreach (PritatiaPID pid in PritatiaPIDs)
            {
                if (pid.GetIndex(ConnectedPritatiaType) > 0)
					canList.Add(pid.GetCANID(ConnectedPritatiaType));
            }
            commandList.Add(ZeusEsp32Message.SetCANFilter(ZeusEsp32Message.CANFilterOptions.ClearAllCurrentFilters, true, ZeusEsp32Message.CANFilterTypes.List, canList, commandIndex++));

            return (success, commandIndex, muteCanOnCommandIndex);
		}

		/// <summary>
		/// Adds a single command that opens traffic with the same flags as the muting step above.
		/// </summary>
		public async Task<(bool success, byte commandIndex)> CreateStartupConfigurationAfterInitializtion(List<ZeusEsp32Message> commandList, byte commandIndex)
		{
			commandList.Add(ZeusEsp32Message.OpenBlockCANTraffic(commandIndex++, true, true));

			return (true, commandIndex);
		}

		/// <summary>
		/// Uses only pidName and port; the SAE arguments and alternatePidIndex are ignored. An
		/// unknown name adds nothing and returns false with commandIndex unchanged.
		/// </summary>
		public async Task<(bool success, byte commandIndex)> CreateStartupConfigurationRunning(List<ZeusEsp32Message> commandList, byte commandIndex, string pidName, uint saeCanTxId, uint saeCanRxId, byte saeRequestId, byte saeDataType, float saeM, float saeB, int port, int alternatePidIndex = 0)
		{
			bool success = false;

			var pid = PritatiaPIDs.FirstOrDefault(h => h.Name == pidName);
			if(pid != null)
			{
				// Arguments evaluate left to right, so with commandIndex 20 this command takes 20
				// and its jump target is 21 + 2 = 23, the index just after the three commands
				// added here.
				commandList.Add(ZeusEsp32Message.CANReceiveTransmitSaveTemporaryOrJump(commandIndex++, pid.GetCANID(ConnectedPritatiaType), new byte[0], 0, 132, (byte)(commandIndex + 2)));
				commandList.Add(ZeusEsp32Message.PerformMathOperation(commandIndex++, pid.Multiplier, pid.Offset));
				// Emits the scaled value with %f under a tag that carries the port number.
				commandList.Add(ZeusEsp32Message.SerialSendFormattedString(commandIndex++, $"$GDS{port}, ,%f, "));

				success = true;
			}

			return (success, commandIndex);
		}

		/// <summary>
		/// Always null here; a subclass can override it to supply a frame per PID.
		/// </summary>
		public virtual CANMessage GetDAQCANMessage(string pidName)
		{
			return null;
		}

        /// <summary>
        /// Read as (start bit, width), the fields tile all 32 bits: Flags 29–31, Command 28,
        /// TargetId 25–27, TargetSerial 14–24, SourceId 11–13, SourceSerial 0–10.
        /// </summary>
        [BitFieldNumberOfBits(32)]
        public struct PritatiaCANID : IBitField
        {
            [BitFieldInfo(29, 3)]
            public byte Flags { get; set; }

            [BitFieldInfo(28, 1)]
            public byte Command { get; set; }

            [BitFieldInfo(25, 3)]
            public byte TargetId { get; set; }

            [BitFieldInfo(14, 11)]
            public ushort TargetSerial { get; set; }
            
            [BitFieldInfo(11, 3)]
            public byte SourceId { get; set; }
            
            [BitFieldInfo(0, 11)]
            public ushort SourceSerial { get; set; }
        }

        /// <summary>
        /// Ignores obdiiPidList and decodes every table channel present on the current variant.
        /// Uses the bridge stored by Identify and depends on Identify's callback still being
        /// installed. The handler is set before traffic opens so the first frames are not lost.
        /// </summary>
        public async Task<bool> StartCANDaqing(List<SAEPid> obdiiPidList, Func<ZeusDevice.ZeusPID, Task> onData)
		{
            // Each PID's frame carries its raw value big-endian in the first four data bytes.
            _processDAQMessage = (canMessage) =>
            {
                // First match wins; Boost-Vac precedes Boost and has the same CAN ID, so that
                // frame is reported under Boost-Vac.
                var pid = PritatiaPIDs.FirstOrDefault(p => p.GetIndex(ConnectedPritatiaType) > 0 && p.GetCANID(ConnectedPritatiaType) == (uint)canMessage.ID);
                if (pid != null && canMessage.DataLength >= 4 && onData != null)
                {
                    // Reads the first four data bytes as a signed big-endian integer, e.g. 00 00
                    // 0B B8 gives 3000, then applies the PID's multiplier and offset.
                    float value = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(canMessage.Data) * pid.Multiplier + pid.Offset;
                    onData(new ZeusDevice.ZeusPID() { ID = pid.Name, InputValue = value, OutputValue = value });
                }
            };
            await _zeusDevice.OpenBlockCAN(true);
            _isDaqing = true;

            return true;
		}

		public async Task<bool> StopCANDaqing()
		{
            bool success = false;

			// Returns true whether or not DAQ was running.
			if(_isDaqing)
			{
				// Traffic is blocked before the handler is cleared, so no frame arrives
				// mid-change.
				await _zeusDevice.OpenBlockCAN(false);
				_processDAQMessage = null;
				_isDaqing = false;
				success = true;

                await Task.Delay(200);
            }
			else
				success = true;

			return success;
        }

        /// <summary>
        /// Always completes with null; this vehicle does no request/response exchange.
        /// </summary>
        public Task<CANMessage> SendReceiveAsync(CANMessage sendMessage, int timeout_ms = 0, bool blockUntilCallback = true, int responsePacketCount = 1)
		{
			return Task.FromResult<CANMessage>(null);
		}

		public class PritatiaPID
		{
			public string ID { get; set; }
			public string Name { get; set; }
			public Dictionary<PritatiaType, (UInt16 index, byte sourceid)> IndexDictionary { get; set; }
			public float Multiplier { get; set; }
			public float Offset { get; set; }
			public double Minimum { get; set; }
			public double Maximum { get; set; }

			/// <summary>
			/// Reads IndexDictionary[type] directly, so a variant missing from the dictionary
			/// throws, unlike GetIndex which returns 0. An index of 0 yields CAN ID 0.
			/// </summary>
			public uint GetCANID(PritatiaType type)
			{
				uint can_id = 0;
				
				if (IndexDictionary[type].index > 0)
				{
                    // With the layout above, Speedometer on Terminator (index 96, source id 2)
                    // gives 0x10000000 + 0x0E000000 + 0x180000 + 0x1000 + 0x1F5 = 0x1E1811F5.
                    can_id = new PritatiaCANID()
					{
						Flags = 0,
						Command = 1,
						TargetId = 7,
						TargetSerial = IndexDictionary[type].index,
						SourceId = IndexDictionary[type].sourceid,
						SourceSerial = 501
					}.ToUInt32();
				}

                return can_id;
			}

			/// <summary>
			/// Returns 0 both for a missing variant and for a stored index of 0; callers treat both
			/// as absent.
			/// </summary>
			public UInt16 GetIndex(PritatiaType type)
			{
				UInt16 result = 0;

				if ((IndexDictionary.ContainsKey(type)) && (IndexDictionary[type].index > 0))
					result = IndexDictionary[type].index;

				return result;
			}
		}
	}
}
