/*
 * Backs a lighting options screen that reads vehicle lighting settings from a DRL object, lets the
 * user toggle them, and writes them back. When the screen is shown, the handler creates the DRL
 * once and reads each supported setting on a background task into string states:
 * "ENABLED"/"DISABLED", or a number for DRL type. It then raises change notifications for every
 * bound property. Toggle commands set those strings, and each setter also notifies the paired
 * button color properties. UpdateCommand goes through the same supported settings in the same
 * order and writes the chosen values. Demo mode skips all device reads and writes.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;

using Parallax.Models;

namespace Parallax.ViewModels;

public class LightingOptionsViewModel : BaseViewModel
{
	/// <summary>
	/// Only subscribes to the show event. All device access waits until the first show, when the
	/// handler creates _drl.
	/// </summary>
	public LightingOptionsViewModel()
	{
		Title = "Lighting Options";
		OnShowEvent += LightingOptionsViewModel_OnShowEvent;
	}

	/// <summary>
	/// Null until the first show event creates it. UpdateCommand returns early without a
	/// confirmation while it is still null.
	/// </summary>
	DRL _drl;

	/// <summary>
	/// Keys looked up in Feature.FeatureList by FeatureInfoMessage. The text of each key, e.g.
	/// "FogsAndBeams", is what must match the list, not the property name.
	/// </summary>
	public string FogsAndBeamsFeatureName { get { return "FogsAndBeams"; } }
	public string DRLLocationFeatureName { get { return "DRLLocation"; } }
	public string DRLDropoutFeatureName { get { return "DRLDropout"; } }
	public string LicenseDropoutFeatureName { get { return "LicenseDropout"; } }
	public string DarkModeFeatureName { get { return "DarkMode"; } }
	public string HeadlampSwitchFeatureName { get { return "HeadlampSwitch"; } }
	public string DRLTypeFeatureName { get { return "DRLType"; } }
	public string DRLAmberFeatureName { get { return "DRLAmber"; } }

	/// <summary>
	/// These read DRL's static support flags on every get and raise no notifications of their own.
	/// The view only sees a changed flag when the show handler re-raises these names.
	/// </summary>
	public bool DRLLocationLabelVisible { get { return DRL.DRLLocationSupported; } }
	public bool DRLLocationVisible { get { return DRL.DRLLocationSupported; } }
	public bool TurnSignalDropoutVisible { get { return DRL.DRLDropoutSupported; } }
	public bool LicensePlateDropoutVisible { get { return DRL.LicensePlateDropoutSupported; } }
	public bool FogAndHighBeamsDropoutVisible { get { return DRL.FogAndHighBeamsDropoutSupported; } }
	public bool DarkModeVisible { get { return DRL.DarkModeSupported; } }
	public bool HeadlampSwitchVisible { get { return DRL.HeadlampSwitchSupported; } }
	public bool DRLTypeVisible { get { return DRL.DRLTypeSupported; } }
	public bool DRLAmberVisible { get { return DRL.DRLAmberSupported; } }

	/// <summary>
	/// An unsupported feature gets a height of 0, which collapses its grid row. Supported rows get
	/// 38 units for the location label, a star share for the location control, and 80 units for
	/// each toggle row.
	/// </summary>
	public GridLength DRLLocationLabelHeight { get 	{ return DRL.DRLLocationSupported ? new GridLength(38) : new GridLength(0); } }
	public GridLength DRLLocationHeight { get 	{ return DRL.DRLLocationSupported ? new GridLength(1.0, GridUnitType.Star) : new GridLength(0); } }
	public GridLength TurnSignalDropoutHeight { get 	{ return DRL.DRLDropoutSupported ? new GridLength(80) : new GridLength(0); } }
	public GridLength LicensePlateDropoutHeight { get 	{ return DRL.LicensePlateDropoutSupported ? new GridLength(80) : new GridLength(0); } }
	public GridLength FogAndHighBeamsDropoutHeight { get 	{ return DRL.FogAndHighBeamsDropoutSupported ? new GridLength(80) : new GridLength(0); } }
	public GridLength DarkModeHeight { get 	{ return DRL.DarkModeSupported ? new GridLength(80) : new GridLength(0); } }
	public GridLength HeadlampSwitchHeight { get { return DRL.HeadlampSwitchSupported ? new GridLength(80) : new GridLength(0); } }
	public GridLength DRLTypeHeight { get { return DRL.DRLTypeSupported ? new GridLength(80) : new GridLength(0); } }
	public GridLength DRLAmberHeight { get { return DRL.DRLAmberSupported ? new GridLength(80) : new GridLength(0); } }

	/// <summary>
	/// Each get calls FeatureInfoMessage again, so the result follows demo mode and the feature
	/// list at the moment of reading. In demo mode every one is true, because the demo message is
	/// never empty.
	/// </summary>
	public bool FogsAndBeamsHasInfoMessage { get { return !string.IsNullOrEmpty(FeatureInfoMessage(FogsAndBeamsFeatureName)); } }
	public bool DRLLocationHasInfoMessage { get { return !string.IsNullOrEmpty(FeatureInfoMessage(DRLLocationFeatureName)); } }
	public bool DRLDropoutHasInfoMessage { get { return !string.IsNullOrEmpty(FeatureInfoMessage(DRLDropoutFeatureName)); } }
	public bool LicenseDropoutHasInfoMessage { get { return !string.IsNullOrEmpty(FeatureInfoMessage(LicenseDropoutFeatureName)); } }
	public bool DarkModeHasInfoMessage { get { return !string.IsNullOrEmpty(FeatureInfoMessage(DarkModeFeatureName)); } }
	public bool HeadlampSwitchHasInfoMessage { get { return !string.IsNullOrEmpty(FeatureInfoMessage(HeadlampSwitchFeatureName)); } }
	public bool DRLTypeHasInfoMessage { get { return !string.IsNullOrEmpty(FeatureInfoMessage(DRLTypeFeatureName)); } }
	public bool DRLAmberHasInfoMessage { get { return !string.IsNullOrEmpty(FeatureInfoMessage(DRLAmberFeatureName)); } }


	/// <summary>
	/// Holds the location string from ReadDRLLocation, which UpdateCommand passes unchanged to
	/// WriteDRLLocation. In demo mode it is set to a fixed placeholder text instead.
	/// </summary>
	string _DRLSelection;
	public string DRLSelection
	{
		get { return _DRLSelection; }
		set { if (_DRLSelection != value) { _DRLSelection = value; SafePropertyChanged("DRLSelection"); } }
	}

	/// <summary>
	/// Starts as "DISABLED". The setter notifies only when the string actually changes, and it also
	/// notifies the four color properties derived from it. UpdateCommand writes 1 only for exactly
	/// "ENABLED"; any other string writes 0.
	/// </summary>
	string _turnSignalDropout = "DISABLED";
	public string TurnSignalDropout
	{
		get { return _turnSignalDropout; }
		set 
		{ 
			if (_turnSignalDropout != value) 
			{ 
				_turnSignalDropout = value; 
				SafePropertyChanged("TurnSignalDropout"); 
				SafePropertyChanged("TurnSignalEnabledColor"); 
				SafePropertyChanged("TurnSignalDisabledColor");
				SafePropertyChanged("TurnSignalEnabledTextColor"); 
				SafePropertyChanged("TurnSignalDisabledTextColor");
			} 
		}
	}

	/// <summary>
	/// Same pattern as TurnSignalDropout, read and written through the DRL license plate dropout
	/// calls.
	/// </summary>
	string _licensePlateDropout = "DISABLED";
	public string LicensePlateDropout
	{
		get { return _licensePlateDropout; }
		set 
		{ 
			if (_licensePlateDropout != value) 
			{
				_licensePlateDropout = value; 
				SafePropertyChanged("LicensePlateDropout"); 
				SafePropertyChanged("LicensePlateEnabledColor"); 
				SafePropertyChanged("LicensePlateDisabledColor"); 
				SafePropertyChanged("LicensePlateEnabledTextColor"); 
				SafePropertyChanged("LicensePlateDisabledTextColor"); 
			} 
		}
	}

	/// <summary>
	/// Same pattern as TurnSignalDropout, read and written through the DRL fog and high beams
	/// dropout calls.
	/// </summary>
	string _fogAndHighBeamsDropout = "DISABLED";
	public string FogAndHighBeamsDropout
	{
		get { return _fogAndHighBeamsDropout; }
		set 
		{ 
			if (_fogAndHighBeamsDropout != value)
			{
				_fogAndHighBeamsDropout = value; 
				SafePropertyChanged("FogAndHighBeamsDropout"); 
				SafePropertyChanged("FogAndHighBeamsEnabledColor"); 
				SafePropertyChanged("FogAndHighBeamsDisabledColor");
				SafePropertyChanged("FogAndHighBeamsEnabledTextColor"); 
				SafePropertyChanged("FogAndHighBeamsDisabledTextColor");
			} 
		}
	}

	/// <summary>
	/// Same pattern as TurnSignalDropout, read and written through the DRL dark mode calls.
	/// </summary>
	string _darkMode = "DISABLED";
	public string DarkMode
	{
		get { return _darkMode; }
		set 
		{ 
			if (_darkMode != value)
			{
				_darkMode = value; 
				SafePropertyChanged("DarkMode"); 
				SafePropertyChanged("DarkModeEnabledColor"); 
				SafePropertyChanged("DarkModeDisabledColor");
				SafePropertyChanged("DarkModeEnabledTextColor"); 
				SafePropertyChanged("DarkModeDisabledTextColor");
			} 
		}
	}

	/// <summary>
	/// Same pattern as TurnSignalDropout, read and written through the DRL headlamp switch calls.
	/// </summary>
	string _headlampSwitch = "DISABLED";
	public string HeadlampSwitch
	{
		get { return _headlampSwitch; }
		set 
		{ 
			if (_headlampSwitch != value)
			{
				_headlampSwitch = value; 
				SafePropertyChanged("HeadlampSwitch"); 
				SafePropertyChanged("HeadlampSwitchEnabledColor"); 
				SafePropertyChanged("HeadlampSwitchDisabledColor");
				SafePropertyChanged("HeadlampSwitchEnabledTextColor"); 
				SafePropertyChanged("HeadlampSwitchDisabledTextColor");
			} 
		}
	}

	/// <summary>
	/// Holds either "DISABLED" or a decimal number string. This makes a three-way choice with the
	/// "1" and "2" buttons, so six color properties are notified instead of four. UpdateCommand
	/// runs Int32.Parse on any value other than "DISABLED", so the string must be numeric.
	/// </summary>
	string _drlType = "DISABLED";
	public string DRLType
	{
		get { return _drlType; }
		set 
		{
			if (_drlType != value)
			{
				_drlType = value;
				SafePropertyChanged("DRLType");
				SafePropertyChanged("DRLTypeDisabledColor");
				SafePropertyChanged("DRLType1Color");
				SafePropertyChanged("DRLType2Color");
				SafePropertyChanged("DRLTypeDisabledTextColor");
				SafePropertyChanged("DRLType1TextColor");
				SafePropertyChanged("DRLType2TextColor");
			}
		}
	}

	/// <summary>
	/// Same pattern as TurnSignalDropout, read and written through the DRL amber calls.
	/// </summary>
	string _drlAmber = "DISABLED";
	public string DRLAmber
	{
		get { return _drlAmber; }
		set 
		{ 
			if (_drlAmber != value)
			{
				_drlAmber = value; 
				SafePropertyChanged("DRLAmber"); 
				SafePropertyChanged("DRLAmberEnabledColor"); 
				SafePropertyChanged("DRLAmberDisabledColor");
				SafePropertyChanged("DRLAmberEnabledTextColor"); 
				SafePropertyChanged("DRLAmberDisabledTextColor");
			} 
		}
	}

	/// <summary>
	/// Returns the info text for a feature key, or null when there is none. Demo mode returns a
	/// made-up message so every info button has text. Otherwise it looks the key up in
	/// Feature.FeatureList and asks that entry for its SKU-specific info message. It stays null
	/// when the list is null, the key is missing or the entry is null.
	/// </summary>
	protected string FeatureInfoMessage(string featureName)
	{
		string message = null;

			// A missing MainPageViewModel instance counts as not demo mode, thanks to the ??
			// false.
			if (MainPageViewModel.Instance?.IsDemoMode ?? false)
			{
				message = $"Demo mode feature: {featureName}";
			}
			else if (Feature.FeatureList != null)
			{
				if (Feature.FeatureList.ContainsKey(featureName))
				{
					var feature = Feature.FeatureList[featureName];
					if (feature != null)
					{
						// The message comes back through the out parameter. The method's return
						// value is not used, so whatever it leaves in message is returned.
						feature.GetSkuSpecificMessage(TemplateMessageTypes.info, out message);
					}
				}
			}

		return message;
	}

	/// <summary>
	/// Each get builds a new command. The command parameter is a feature key, and a null or empty
	/// message shows nothing.
	/// </summary>
	public ICommand InfoCommand
	{
		get
		{
			return new Command<string>(async (featureName) => 
			{ 
				string fMessage = FeatureInfoMessage(featureName);

				if (!string.IsNullOrEmpty(fMessage))
				{
					// Shows the feature's text in a dialog titled "Information" with an "OK"
					// label, using DarkOliveGreen.
					await MainPageViewModel.Instance.MessageBoxAsync(
						"Information",
						fMessage,
						"",
						"OK",
						0,
						false,
						Colors.DarkOliveGreen,
						null);
				}
			});
		}
	}

	/// <summary>
	/// Writes the screen's current values to the device, or in demo mode only waits. Then it shows
	/// a confirmation.
	/// </summary>
	public ICommand UpdateCommand
	{
		get
		{
			return new Command(async () =>
			{
				if (MainPageViewModel.Instance.IsDemoMode)
				{
            // Demo mode waits one second instead of touching the device, then falls through to the
            // same confirmation.
            await Task.Delay(1000);
        }
        else
        {
          // When ShowFeatureUpdateMessage returns true, the command stops here without writing
          // anything and without the confirmation.
          if (await MainPageViewModel.Instance.ShowFeatureUpdateMessage("LightingOptions"))
          {
            return;
          }
          
          if (_drl == null)
          {
            return;
          }

          try
          {
            // Busy is set before the first await. The finally block clears it even if a read or
            // write throws; in that case the confirmation below is not reached.
            MainPageViewModel.Instance.BusyIndicator = true;

            if (DRL.DRLLocationSupported)
            {
              // Each supported setting is read before it is written, and the read result is
              // discarded. Only the view model's current value is written. The order matches the
              // reads in the show handler.
              await _drl.ReadDRLLocation();
              await _drl.WriteDRLLocation(DRLSelection);
            }

            if (DRL.DRLDropoutSupported)
            {
              await _drl.ReadDRLDropout();
              // Maps the string to the device value. "ENABLED" gives 1, and anything else,
              // including "DISABLED", gives 0.
              await _drl.WriteDRLDropout(TurnSignalDropout.Equals("ENABLED") ? 1 : 0);
            }

            if (DRL.LicensePlateDropoutSupported)
            {
              await _drl.ReadLicensePlateDropout();
              await _drl.WriteLicensePlateDropout(LicensePlateDropout.Equals("ENABLED") ? 1 : 0);
            }

            if (DRL.FogAndHighBeamsDropoutSupported)
            {
              await _drl.ReadFogAndHighBeamsDropout();
              await _drl.WriteFogAndHighBeamsDropout(FogAndHighBeamsDropout.Equals("ENABLED") ? 1 : 0);
            }

            if (DRL.DarkModeSupported)
            {
              await _drl.ReadDarkMode();
              await _drl.WriteDarkMode(DarkMode.Equals("ENABLED") ? 1 : 0);
            }

            if (DRL.HeadlampSwitchSupported)
            {
              await _drl.ReadHeadlampSwitch();
              await _drl.WriteHeadlampSwitch(HeadlampSwitch.Equals("ENABLED") ? 1 : 0);
            }

            if (DRL.DRLTypeSupported)
            {
              await _drl.ReadDRLType();
              // Example: "DISABLED" writes 0 and "2" writes 2.
              await _drl.WriteDRLType(DRLType.Equals("DISABLED") ? 0 : Int32.Parse(DRLType));
            }

            if (DRL.DRLAmberSupported)
            {
              await _drl.ReadDRLAmber();
              await _drl.WriteDRLAmber(DRLAmber.Equals("ENABLED") ? 1 : 0);
            }
          }
          finally
          {
            MainPageViewModel.Instance.BusyIndicator = false;
          }
        }

        // Reached after the demo delay or after all writes succeed. It is not reached after the
        // early returns above.
        await MainPageViewModel.Instance.MessageBoxAsync(
				    "INFORMATION",
            "Lighting options have been updated.",
            "",
            "OK",
            0,
            false,
            Colors.DarkOliveGreen,
            null);
      });
		}
	}

	/// <summary>
	/// The command parameter's ToString becomes the state. It must be exactly "ENABLED" or
	/// "DISABLED" for the colors to select a button and for UpdateCommand to map it.
	/// </summary>
	public ICommand TurnSignalEnabledDisabledCommand
	{
		get
		{
			return new Command((value) => 
			{
				TurnSignalDropout = value.ToString();
			});
		}
	}

	public ICommand LicensePlateEnabledDisabledCommand
	{
		get
		{
			return new Command((value) => 
			{
				LicensePlateDropout = value.ToString();
			});
		}
	}

	public ICommand FogAndHighBeamsEnabledDisabledCommand
	{
		get
		{
			return new Command((value) => 
			{
				FogAndHighBeamsDropout = value.ToString();
			});
		}
	}

	public ICommand DarkModeEnabledDisabledCommand
	{
		get
		{
			return new Command((value) => 
			{
				DarkMode = value.ToString();
			});
		}
	}

	public ICommand HeadlampSwitchEnabledDisabledCommand
	{
		get
		{
			return new Command((value) => 
			{
				HeadlampSwitch = value.ToString();
			});
		}
	}

	/// <summary>
	/// For DRL type the parameter should be "DISABLED", "1" or "2" to light up a button. Any value
	/// other than "DISABLED" must also parse as an integer when updating.
	/// </summary>
	public ICommand DRLTypeEnabledDisabledCommand
	{
		get
		{
			return new Command((value) => 
			{
				DRLType = value.ToString();
			});
		}
	}

	public ICommand DRLAmberEnabledDisabledCommand
	{
		get
		{
			return new Command((value) => 
			{
				DRLAmber = value.ToString();
			});
		}
	}


	/// <summary>
	/// Each setting has a pair of buttons. The selected one gets a white background with
	/// brand-colored text, and the other gets the reverse. Example: with TurnSignalDropout
	/// "ENABLED", the enabled button is white with brand text and the disabled button is brand with
	/// white text. The brand color is looked up from resources on every get.
	/// </summary>
	public Color TurnSignalEnabledColor
	{
		get { return TurnSignalDropout.Equals("ENABLED") ? Colors.White : (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor"); }
	}

	public Color TurnSignalDisabledColor
	{
		get { return TurnSignalDropout.Equals("DISABLED") ? Colors.White : (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor"); }
	}

	public Color TurnSignalEnabledTextColor
	{
		get { return TurnSignalDropout.Equals("ENABLED") ? (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor") : Colors.White; }
	}

	public Color TurnSignalDisabledTextColor
	{
		get { return TurnSignalDropout.Equals("DISABLED") ? (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor") : Colors.White; }
	}

	public Color LicensePlateEnabledColor
	{
		get { return LicensePlateDropout.Equals("ENABLED") ? Colors.White : (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor"); }
	}

	public Color LicensePlateDisabledColor
	{
		get { return LicensePlateDropout.Equals("DISABLED") ? Colors.White : (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor"); }
	}

	public Color LicensePlateEnabledTextColor
	{
		get { return LicensePlateDropout.Equals("ENABLED") ? (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor") : Colors.White; }
	}

	public Color LicensePlateDisabledTextColor
	{
		get { return LicensePlateDropout.Equals("DISABLED") ? (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor") : Colors.White; }
	}

	public Color FogAndHighBeamsEnabledColor
	{
		get { return FogAndHighBeamsDropout.Equals("ENABLED") ? Colors.White : (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor"); }
	}

	public Color FogAndHighBeamsDisabledColor
	{
		get { return FogAndHighBeamsDropout.Equals("DISABLED") ? Colors.White : (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor"); }
	}

	public Color FogAndHighBeamsEnabledTextColor
	{
		get { return FogAndHighBeamsDropout.Equals("ENABLED") ? (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor") : Colors.White; }
	}

	public Color FogAndHighBeamsDisabledTextColor
	{
		get { return FogAndHighBeamsDropout.Equals("DISABLED") ? (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor") : Colors.White; }
	}

	public Color DarkModeEnabledColor
	{
		get { return DarkMode.Equals("ENABLED") ? Colors.White : (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor"); }
	}

	public Color DarkModeDisabledColor
	{
		get { return DarkMode.Equals("DISABLED") ? Colors.White : (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor"); }
	}

	public Color DarkModeEnabledTextColor
	{
		get { return DarkMode.Equals("ENABLED") ? (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor") : Colors.White; }
	}

	public Color DarkModeDisabledTextColor
	{
		get { return DarkMode.Equals("DISABLED") ? (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor") : Colors.White; }
	}

	public Color HeadlampSwitchEnabledColor
	{
		get { return HeadlampSwitch.Equals("ENABLED") ? Colors.White : (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor"); }
	}

	public Color HeadlampSwitchDisabledColor
	{
		get { return HeadlampSwitch.Equals("DISABLED") ? Colors.White : (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor"); }
	}

	public Color HeadlampSwitchEnabledTextColor
	{
		get { return HeadlampSwitch.Equals("ENABLED") ? (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor") : Colors.White; }
	}

	public Color HeadlampSwitchDisabledTextColor
	{
		get { return HeadlampSwitch.Equals("DISABLED") ? (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor") : Colors.White; }
	}

	/// <summary>
	/// Three buttons share one state. A value such as "3" matches none of them, so all three show
	/// the brand background.
	/// </summary>
	public Color DRLTypeDisabledColor
	{
		get { return DRLType.Equals("DISABLED") ? Colors.White : (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor"); }
	}

	public Color DRLType1Color
	{
		get { return DRLType.Equals("1") ? Colors.White : (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor"); }
	}

	public Color DRLType2Color
	{
		get { return DRLType.Equals("2") ? Colors.White : (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor"); }
	}

	public Color DRLTypeDisabledTextColor
	{
		get { return DRLType.Equals("DISABLED") ? (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor") : Colors.White; }
	}

	public Color DRLType1TextColor
	{
		get { return DRLType.Equals("1") ? (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor") : Colors.White; }
	}

	public Color DRLType2TextColor
	{
		get { return DRLType.Equals("2") ? (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor") : Colors.White; }
	}

	public Color DRLAmberEnabledColor
	{
		get { return DRLAmber.Equals("ENABLED") ? Colors.White : (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor"); }
	}

	public Color DRLAmberDisabledColor
	{
		get { return DRLAmber.Equals("DISABLED") ? Colors.White : (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor"); }
	}

	public Color DRLAmberEnabledTextColor
	{
		get { return DRLAmber.Equals("ENABLED") ? (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor") : Colors.White; }
	}

	public Color DRLAmberDisabledTextColor
	{
		get { return DRLAmber.Equals("DISABLED") ? (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor") : Colors.White; }
	}



	/// <summary>
	/// Runs for every show event, so the first event for any view creates _drl. Only a
	/// "LightingOptions" event with Showing set loads values and raises notifications.
	/// </summary>
	protected void LightingOptionsViewModel_OnShowEvent(object sender, ShowEventArgs showEventArgs)
	{
		if (_drl == null)
		{
			// The demo flag is taken once at creation. _drl is not rebuilt if demo mode changes
			// later.
			_drl = new DRL(Parallax, MainPageViewModel.Instance.IsDemoMode);
		}

		if (showEventArgs.ContentViewName.Equals("LightingOptions") && showEventArgs.Showing)
		{
			if (!MainPageViewModel.Instance.IsDemoMode && _drl != null)
			{
				// The reads run on a background task, and the handler does not wait for it. The
				// notifications below therefore first carry the old values. Each setter notifies
				// again when its value arrives.
				Task.Run(async () =>
        {
          try
          {
            MainPageViewModel.Instance.BusyIndicator = true;

            if (DRL.DRLLocationSupported)
            {
              // The reads go in the same order as UpdateCommand. Each one runs only when its DRL
              // support flag is set.
              DRLSelection = await _drl.ReadDRLLocation();
            }

            if (DRL.DRLDropoutSupported)
            {
              int val = await _drl.ReadDRLDropout();
              // Only 1 maps to "ENABLED". Any other value, e.g. 2, shows "DISABLED".
              TurnSignalDropout = val == 1 ? "ENABLED" : "DISABLED";
            }

            if (DRL.LicensePlateDropoutSupported)
            {
              int val = await _drl.ReadLicensePlateDropout();
              LicensePlateDropout = val == 1 ? "ENABLED" : "DISABLED";
            }

            if (DRL.FogAndHighBeamsDropoutSupported)
            {
              int val = await _drl.ReadFogAndHighBeamsDropout();
              FogAndHighBeamsDropout = val == 1 ? "ENABLED" : "DISABLED";
            }

            if (DRL.DarkModeSupported)
            {
              int val = await _drl.ReadDarkMode();
              DarkMode = val == 1 ? "ENABLED" : "DISABLED";
            }

            if (DRL.HeadlampSwitchSupported)
            {
              int val = await _drl.ReadHeadlampSwitch();
              HeadlampSwitch = val == 1 ? "ENABLED" : "DISABLED";
            }

            if (DRL.DRLTypeSupported)
            {
              int val = await _drl.ReadDRLType();
              // 0 maps to "DISABLED", and any other value to its decimal text. Example: 2 becomes
              // "2", which selects DRLType2Color.
              DRLType = val == 0 ? "DISABLED" : val.ToString();
            }

            if (DRL.DRLAmberSupported)
            {
              int val = await _drl.ReadDRLAmber();
              DRLAmber = val == 1 ? "ENABLED" : "DISABLED";
            }
          }
          finally
          {
            MainPageViewModel.Instance.BusyIndicator = false;
          }
        });
			}
			else
			{
				// Shown in demo mode. The other settings keep their current strings, which start
				// as "DISABLED".
				DRLSelection = "NO DAYTIME RUNNING LIGHTS";
			}

			// Re-raised because these getters read DRL's static support flags and have no other
			// way to notify the view.
			SafePropertyChanged("DRLLocationLabelVisible");
			SafePropertyChanged("DRLLocationVisible");
			SafePropertyChanged("TurnSignalDropoutVisible");
			SafePropertyChanged("LicensePlateDropoutVisible");
			SafePropertyChanged("FogAndHighBeamsDropoutVisible");
			SafePropertyChanged("DarkModeVisible");
			SafePropertyChanged("HeadlampSwitchVisible");
			SafePropertyChanged("DRLTypeVisible");
			SafePropertyChanged("DRLAmberVisible");

			SafePropertyChanged("DRLLocationLabelHeight");
			SafePropertyChanged("DRLLocationHeight");
			SafePropertyChanged("TurnSignalDropoutHeight");
			SafePropertyChanged("LicensePlateDropoutHeight");
			SafePropertyChanged("FogAndHighBeamsDropoutHeight");
			SafePropertyChanged("DarkModeHeight");
			SafePropertyChanged("HeadlampSwitchHeight");
			SafePropertyChanged("DRLTypeHeight");
			SafePropertyChanged("DRLAmberHeight");

			// Raised even though the values may be unchanged, so a newly shown view refreshes its
			// bindings. The background reads notify again when they finish.
			SafePropertyChanged("DRLSelection");
			SafePropertyChanged("TurnSignalDropout");
			SafePropertyChanged("LicensePlateDropout");
			SafePropertyChanged("FogAndHighBeamsDropout");
			SafePropertyChanged("DarkMode");
			SafePropertyChanged("HeadlampSwitch");
			SafePropertyChanged("DRLType");
			SafePropertyChanged("DRLAmber");

			// These refresh the info-button flags against the current demo mode and feature list.
			SafePropertyChanged("FogsAndBeamsHasInfoMessage");
			SafePropertyChanged("DRLLocationHasInfoMessage");
			SafePropertyChanged("DRLDropoutHasInfoMessage");
			SafePropertyChanged("LicenseDropoutHasInfoMessage");
			SafePropertyChanged("DarkModeHasInfoMessage");
			SafePropertyChanged("HeadlampSwitchHasInfoMessage");
			SafePropertyChanged("DRLTypeHasInfoMessage");
			SafePropertyChanged("DRLAmberHasInfoMessage");

			// Each show reassigns the main page's info command so that it opens this screen's
			// help.
			if (MainPageViewModel.Instance != null)
			{
				MainPageViewModel.Instance.InfoCommand = new Command(() =>
				{
					MainPageViewModel.Instance.ShowInformation(InfoHelpViewModel.Views.LightingOptions);
				});
			}
		}
	}
}
