/*
 * Keeps the chosen temperature unit under the key in PreferenceName. LoadPreference reads it, a
 * changed CurrentType writes it back, and ToString and FromString map units to labels.
 */
using TelviRen.Services;

namespace TelviRen.Models;

public class Temperature
{
	public static Temperature.Types Default = Types.F;
	public enum Types
	{
		C,
		F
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
			case Types.C:
				return "°C";
			case Types.F:
				return "°F";
			default:
				return "N/A";
		}
	}

	/// <summary>
	/// Labels carry the degree sign, so "C" without it, or null, returns Default, F.
	/// </summary>
	public static Types FromString(string? value)
	{
		switch (value)
		{
			case "°C":
				return Types.C;
			case "°F":
				return Types.F;
		}

		return Default;
	}
}
