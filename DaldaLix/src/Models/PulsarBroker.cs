/*
 * Acts as the IDeviceBroker for a device reached through a PhaserBootloader. GetCombinedDeviceInfo
 * reads the bootloader's device info, flattens it into a JSON object keyed by component paths such
 * as "/pulsar.XMC", and caches it in static fields shared by every instance. DeviceStateCache
 * deserializes that JSON on first use. SerialNumber and Sku read from it and keep their values per
 * instance, and IsParallax is derived from Sku. InstallFile turns the item's file name into a
 * location, DFU flag and file name, then passes them with IsParallax to ProgramAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CANDeviceLibrary.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PhaserBootloaderLibrary;
using DaldaLix.Extensions;
using DaldaLix.Interfaces;

namespace DaldaLix.Models;
public class PulsarBroker : IDeviceBroker
{
	public bool GotToCleanup { get => _gotToCleanup; set => _gotToCleanup = value; }
	private bool _gotToCleanup = false;
	public bool IsExpectedToReconnect => false;

	private const string PULSAR_XMC = "/pulsar.XMC";
	private const string PULSAR_FPGA = "/pulsar.FPGA";
	/// <summary>
	/// Gets the FPGA type when device info is read; "/pulsar.FPGA" until GetCombinedDeviceInfo has
	/// run with a device present.
	/// </summary>
	private static string PULSAR_FPGA_WITH_VERSION = PULSAR_FPGA;
	private const string PULSAR_CAL = "/pulsar.CAL";

	private const string PARALLAX_XMC = "/module.XMC";
	private const string PARALLAX_FPGA = "/module.FPGA";
	private const string PARALLAX_CAL = "/module.CAL";
	private const string PARALLAX_BLE = "/module.ble"; // Actually, OTA BLE Bootloader
	private const string PARALLAX_PIC1 = "/module.PIC1";
	private const string PARALLAX_PIC2 = "/module.PIC2";

	/// <summary>
	/// Written as-is into the "/module.ble" entries of the combined info; it stays 0 unless a
	/// caller sets it.
	/// </summary>
	public int BleVersion;
	private IDictionary<string, JToken> _DeviceStateCache = null;
	private IDictionary<string, JToken> DeviceStateCache
	{
		get
		{
			if (_DeviceStateCache == null)
			{
				// Blocks on GetCombinedDeviceInfo, which reuses the static JSON unless it was
				// cleared. When no device info came back, that JSON is "{}" and key lookups in it
				// fail.
				var jsonDeviceState = GetCombinedDeviceInfo().Result.Item1;
				_DeviceStateCache = JsonConvert.DeserializeObject<IDictionary<string, JToken>>(jsonDeviceState);
			}
			return _DeviceStateCache;
		}
		set => _DeviceStateCache = value;
	}

	private string _SerialNumber = null;
	/// <summary>
	/// Returns latest SerialNumber of device
	/// </summary>
	/// <exception cref="Exception">Device serial number cannot be determined.</exception>
	public string SerialNumber
	{
		get
		{
			if (_SerialNumber == null)
			{
				string Result = null;
				try
				{
					// A missing key or any failure loading the cache is rethrown with the message
					// below; a JSON null value becomes "0".
					Result = DeviceStateCache["SerialNumber"].Value<string>();
					if (Result == null)
					{
						Result = "0";
					}
				}
				catch (Exception ex)
				{
					throw new Exception("Device serial number cannot be determined.", ex);
				}
				_SerialNumber = Result;
			}
			return _SerialNumber;
		}
	}

	private string _Sku = null;
	/// <summary>
	/// Returns latest Pulsar SKU of device (eg: 32451)
	/// </summary>
	/// <exception cref="Exception">Device sku cannot be determined.</exception>
	public string Sku
	{
		get
		{
			if (_Sku == null)
			{
				string Result = null;
				try
				{
					// Same lookup as SerialNumber, but ClearDeviceStateCache does not reset _Sku,
					// so the first value read stays for this instance.
					Result = DeviceStateCache["Sku"].Value<string>();
					if (Result == null)
					{
						Result = "0";
					}
				}
				catch (Exception ex)
				{
					throw new Exception("Device sku cannot be determined.", ex);
				}
				_Sku = Result;
			}
			return _Sku;
		}
	}

	public bool IsMobileApp { get; set; }

	public bool IsParallax
	{
		get
		{
			// IsMobileApp short-circuits before Sku is read, so no device lookup or exception
			// happens then; otherwise only the five listed SKUs count as Parallax.
			if (IsMobileApp) return true;

			bool Result = false;
			switch (Sku)
			{
				case "32710":
				case "32711":
				case "12710":
				case "12711":
				case "12712":
					Result = true;
					break;
			}
			return Result;
		}
	}

	public PhaserBootloader phaserBootloader { get; set; }

	private TaskCompletionSource<Exception> ResumeSignal { get; set; }
	public string Token { get; private set; }

	public Task Cleanup()
	{
		// Does no work and completes at once.
		return Task.FromResult(0);
	}

	public string VIN { get; set; } = string.Empty;

	private Func<Task<string>> TokenFactory = () => null;

	public PulsarBroker(PhaserBootloader phaserBootloader)
	{
		this.phaserBootloader = phaserBootloader;
	}

	private static string _combineDeviceInfo = null;		//	keeps device info in cache for faster access
	private static int _lastReadFirmwareVersion = -1;	//	xyz version number for xyz.x.x firmware versions. e.g 6 in 6.4.0
														//	'-1' when firmware number not available

	public void ClearCombinedDeviceInfo()
	{
		_combineDeviceInfo = null;
	}

    /// <summary>
    /// Rebuilds only when nothing is cached or forceUpdate is true, and returns the cached JSON
    /// together with the last firmware number.
    /// </summary>
    public async Task<(string, int)> GetCombinedDeviceInfo(bool forceUpdate = false)
	{
		if (_combineDeviceInfo == null || forceUpdate)
		{
			var result = new Dictionary<string, object>();
			var deviceInfo = await phaserBootloader.GetDeviceInfo();
			if (deviceInfo != null)
			{
				string fpgaType = deviceInfo.FPGAType.ToString();
				// For example, FPGA type "2" turns "/pulsar.FPGA" into "/pulsar2.FPGA"; the static
				// field keeps this name for the keys below and for later calls.
				PULSAR_FPGA_WITH_VERSION = PULSAR_FPGA.Replace("pulsar", "pulsar" + fpgaType);

				result["SerialNumber"] = deviceInfo.SerialNumber.ToString();
				// A Type longer than 7 characters is reported as SKU "32451"; a Type such as
				// "12710" is kept as is.
				if (deviceInfo.Type.Length > 7)
				{
					result["Sku"] = "32451";
				}
				else
				{
					result["Sku"] = deviceInfo.Type;
				}
				result["HardwareVersion"] = deviceInfo.HardwareVersion.ToString();
				result["BootloaderVersion"] = deviceInfo.BootloaderVersion.ToString();

				result[PULSAR_XMC] = deviceInfo.FirmwareVersion[0].ToString();
				result[PARALLAX_XMC] = deviceInfo.FirmwareVersion[0].ToString();

				result[PULSAR_FPGA_WITH_VERSION] = deviceInfo.FPGAVersion[0].ToString();
				result["FPGAType"] = fpgaType;
				result["FPGAVersion"] = deviceInfo.FPGAVersion;

				result[PULSAR_CAL] = deviceInfo.CalibrationVersion[0].ToString();
				result[PARALLAX_CAL] = deviceInfo.CalibrationVersion[0].ToString();
				result[PARALLAX_BLE] = BleVersion;

				// With an auxiliary unit, entries are repeated under "/Main" with index 0 and
				// "/Aux" with index 1; the FPGA has no "/Aux" entry.
				if (deviceInfo.HasAux)
				{
					result[$"/Main{PULSAR_XMC}"] = deviceInfo.FirmwareVersion[0].ToString();
					result[$"/Main{PARALLAX_XMC}"] = deviceInfo.FirmwareVersion[0].ToString();

					result[$"/Main{PULSAR_FPGA_WITH_VERSION}"] = deviceInfo.FPGAVersion[0].ToString();

					result[$"/Main{PULSAR_CAL}"] = deviceInfo.CalibrationVersion[0].ToString();
					result[$"/Main{PARALLAX_CAL}"] = deviceInfo.CalibrationVersion[0].ToString();
					result[$"/Main{PARALLAX_BLE}"] = BleVersion;

					result[$"/Aux{PULSAR_XMC}"] = deviceInfo.FirmwareVersion[1].ToString();
					result[$"/Aux{PARALLAX_XMC}"] = deviceInfo.FirmwareVersion[1].ToString();
					result[$"/Aux{PULSAR_CAL}"] = deviceInfo.CalibrationVersion[1].ToString();
					result[$"/Aux{PARALLAX_CAL}"] = deviceInfo.CalibrationVersion[1].ToString();
				}

				if (deviceInfo.HasDSPIC1)
				{
					result[PARALLAX_PIC1] = deviceInfo.dsPIC1Version.ToString();
				}

				if (deviceInfo.HasDSPIC2)
				{
					result[PARALLAX_PIC2] = deviceInfo.dsPIC2Version.ToString();
				}

				if (!string.IsNullOrWhiteSpace(VIN))
				{
					result["Last_Connected_VIN"] = VIN;
				}

				// Set only when device info was read. A forced refresh with no device leaves the
				// previous number while the cached JSON becomes "{}".
				_lastReadFirmwareVersion = deviceInfo.FirmwareVersion[0];
			}

			_combineDeviceInfo = JsonConvert.SerializeObject(result);
		}

		return (_combineDeviceInfo, _lastReadFirmwareVersion);
	}

	/// <summary>
	/// Resets only the per-instance caches; the static combined JSON stays, so the next read
	/// re-parses the same device info.
	/// </summary>
	public void ClearDeviceStateCache()
	{
		_DeviceStateCache = null;
		_SerialNumber = null;
	}

    public async Task<string> GetDeviceState()
	{
		ClearDeviceStateCache();
		// The lazily loading properties block on a task, so the whole build runs inside a started
		// task. The result has the keys Sku, SerialNumber and DeviceState, with the full
		// dictionary under DeviceState.
		string json = await Task.Factory.StartNew(() =>
		{
			var data = new Dictionary<string, object>();
			IDictionary<string, JToken> result = new Dictionary<string, JToken>();

			result = DeviceStateCache;

			data.Add("Sku", Sku);
			data.Add("SerialNumber", SerialNumber);
			data.Add("DeviceState", result);

			string State = JsonConvert.SerializeObject(data);
			return State;
		});
		return json;
	}

	public Task<string> UploadFile(UploadFile uploadFile, Action<int> progressAction)
	{
		return null;
	}

	public Task WriteFile(Stream stream, string fileName, int lenData)
	{
		return null;
	} 

    public async Task<bool> InstallFile(byte[] fileData, DownloadFile downloadFile, Action<int> progressAction, Action<string> progressMessageAction, string tempFileLocation = "")
	{
		bool result = false;
		int location = 0;
		string cScreenPath = downloadFile.Item.Metadata.Filename
												.Replace("/Main", "Main - ")
												.Replace("/Aux", "Aux - ")
												.Replace(PULSAR_XMC, "Main")
												.Replace(PULSAR_FPGA_WITH_VERSION, "Logic")
												.Replace(PULSAR_CAL, "Calibration");
		if (!string.IsNullOrEmpty(downloadFile.Item.Metadata.Filename))
		{
			// For example, "/Aux/pulsar.XMC" selects location 1; any other name selects 0.
			location = downloadFile.Item.Metadata.Filename.StartsWith("/Aux", StringComparison.Ordinal) ? 1 : 0;
		}
		string tempFileName = Path.Combine(tempFileLocation, "dfu.zip");
		// Names containing ".ble", such as "/module.ble", go to DFU with "dfu.zip" under
		// tempFileLocation. Names containing "PIC" are passed on as the file name, so ProgramAsync
		// can detect "PIC2".
		bool isDFU = downloadFile.Item.Metadata.Filename.Contains(".ble");
		if (downloadFile.Item.Metadata.Filename.Contains("PIC"))
		{
			tempFileName = downloadFile.Item.Metadata.Filename;
		}
		result = await phaserBootloader.ProgramAsync(fileData, progressAction, progressMessageAction, downloadFile.Item.Metadata.SetBootloaderMode, location, IsParallax, isDFU, tempFileName);

		if (!isDFU)
		{
			// Non-DFU installs wait 2 seconds before returning, whatever the result.
			await Task.Delay(2000);
		}
		return result;
	}

	public Task InstallFirmware(string networkUri)
	{
		throw new NotImplementedException();
	}

    public async Task RenewToken()
	{
		Token = await TokenFactory();
	}

    public async Task Resume()
	{
		try
		{
			ClearDeviceStateCache();
			// Completes ResumeSignal with null on success or with the caught exception, so a
			// waiter receives errors as a value.
			ResumeSignal.TrySetResult(null);
		}
		catch (Exception ex)
		{
			ResumeSignal.TrySetResult(ex);
		}
	}
}
