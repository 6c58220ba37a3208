/*
 * Keeps the chosen pressure unit under the key in PreferenceName. LoadPreference reads it, a
 * changed CurrentType writes it back, and ToString and FromString map units to labels.
 */
using TelviRen.Services;

namespace TelviRen.Models;

public class Pressure
{
	/// <summary>
	/// Default has no initializer, so it is PSI, the zero value of Types, and LoadPreference and
	/// FromString fall back to PSI.
	/// </summary>
	public static Pressure.Types Default;
	public enum Types
	{
		PSI,
		BAR,
		KPA
	}

	Types _currentType;

	public string PreferenceName { get; set; }
	public Types CurrentType
	{
		get => _currentType;
		set
		{
			if (_currentType != value)
			{
				_currentType = value;
				PreferenceManager.Set(PreferenceName, (int)value);
			}
		}
	}

	public void LoadPreference()
	{
		_currentType = (Types)PreferenceManager.Get(PreferenceName, (int)Default);
	}

	public override string ToString()
	{
		switch (CurrentType)
		{
			case Types.PSI:
				return "PSI";
			case Types.BAR:
				return "BAR";
			case Types.KPA:
				return "KPA";
			default:
				return "N/A";
		}
	}

	public static Types FromString(string value)
	{
		switch (value)
		{
			case "PSI":
				return Types.PSI;
			case "BAR":
				return Types.BAR;
			case "KPA":
				return Types.KPA;
		}

		return Default;
	}
}
