/*
 * Keeps the chosen liquid unit under the key in PreferenceName. LoadPreference reads it, a changed
 * CurrentType writes it back, and ToString and FromString map units to labels.
 */
using TelviRen.Services;

namespace TelviRen.Models;

public class Liquid
{
	public static Types Default = Types.GALQT;
	public enum Types
	{
		LML,
		GALQT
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
			case Types.LML:
				return "LML";
			case Types.GALQT:
				return "GALQT";
			default:
				return "N/A";
		}
	}

	public static Types FromString(string value)
	{
		switch (value)
		{
			case "LML":
				return Types.LML;
			case "GALQT":
				return Types.GALQT;
		}

		// Any label other than the two, null included, falls back to Default, GALQT.
		return Default;
	}
}
