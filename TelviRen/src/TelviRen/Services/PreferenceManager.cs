/*
 * Wraps MAUI Preferences for int, bool and string values. It records each key it sets, or reads
 * while the key is stored, in a static list, and that list lets ClearAll remove keys by prefix.
 * Clear and ClearAll queue their removals to the main thread, while Get and Set run on the
 * caller's thread.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;

namespace TelviRen.Services;

public class PreferenceManager
{

	static List<string> _preferenceList = new();

	public static void Clear(string name)
	{
		MainThread.BeginInvokeOnMainThread(() =>
		{
			Preferences.Remove(name);
			_preferenceList.Remove(name);
		});
	}

	/// <summary>
	/// Clear all preferences that start with the string given.
	/// If no string is given, all preferences are deleted.
	/// </summary>
	public static void ClearAll(string? startsWith = null)
	{
		MainThread.BeginInvokeOnMainThread(() =>
		{
			if (string.IsNullOrEmpty(startsWith))
			{
				Preferences.Clear();
				_preferenceList.Clear();
			}
			else
			{
				// Matches are gathered first because Clear, called here on the main thread, runs
				// at once and removes from _preferenceList, which would break the enumeration.
				var toRemove = new List<string>();
				foreach (var item in _preferenceList)
				{
					if (item.StartsWith(startsWith!))
						toRemove.Add(item);
				}
				if (toRemove.Count > 0)
				{
					foreach (var item in toRemove)
					{
						Clear(item);
					}
				}
			}
		});
	}

	public static int Get(string name, int defaultValue)
	{
		// Only keys already stored are recorded. Set records every key, so the list can hold a
		// name more than once.
		if (Preferences.ContainsKey(name))
			_preferenceList.Add(name);
		return Preferences.Get(name, defaultValue);
	}

	public static bool Get(string name, bool defaultValue)
	{
		if (Preferences.ContainsKey(name))
			_preferenceList.Add(name);
		return Preferences.Get(name, defaultValue);
	}

	public static string Get(string name, string defaultValue)
	{
		if (Preferences.ContainsKey(name))
			_preferenceList.Add(name);
		return Preferences.Get(name, defaultValue);
	}

	public static void Set(string name, int value)
	{
		_preferenceList.Add(name);
		Preferences.Set(name, value);
	}

	public static void Set(string name, bool value)
	{
		_preferenceList.Add(name);
		Preferences.Set(name, value);
	}

	public static void Set(string name, string value)
	{
		_preferenceList.Add(name);
		Preferences.Set(name, value);
	}
}
