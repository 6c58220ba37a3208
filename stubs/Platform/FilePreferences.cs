// Stands in for Android's shared preferences behind MAUI's Preferences (IPreferences): values kept per
// shared name in one JSON file, written on every change and read when installed.
using System.Globalization;
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace Platform;

/// <summary>
/// Keeps every value as text, in one dictionary per shared name, where a null name maps to the
/// empty key. The values load from the JSON file when the instance is built, and Save rewrites the
/// whole file after each change. Get converts the text back with the invariant culture and gives
/// the default when it cannot.
/// </summary>
class FilePreferences : IPreferences
{
  readonly string _path;
  readonly Dictionary<string, Dictionary<string, string>> _values;

  public FilePreferences(string path)
  {
    _path = path;
    _values = File.Exists(path)
      ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path))
      : new();
  }

  public bool ContainsKey(string key, string sharedName = null)
  {
    lock (_values)
      return _values.TryGetValue(sharedName ?? "", out var values) && values.ContainsKey(key);
  }

  public void Remove(string key, string sharedName = null)
  {
    lock (_values)
    {
      if (_values.TryGetValue(sharedName ?? "", out var values) && values.Remove(key))
        Save();
    }
  }

  public void Clear(string sharedName = null)
  {
    lock (_values)
    {
      if (_values.Remove(sharedName ?? ""))
        Save();
    }
  }

  public void Set<T>(string key, T value, string sharedName = null)
  {
    // As MAUI does, setting null removes the key.
    if (value == null)
    {
      Remove(key, sharedName);
      return;
    }
    string text = value switch
    {
      DateTime dateTime => dateTime.ToString("O", CultureInfo.InvariantCulture),
      DateTimeOffset dateTimeOffset => dateTimeOffset.ToString("O", CultureInfo.InvariantCulture),
      _ => Convert.ToString(value, CultureInfo.InvariantCulture)
    };
    lock (_values)
    {
      if (!_values.TryGetValue(sharedName ?? "", out var values))
        _values[sharedName ?? ""] = values = new();
      values[key] = text;
      Save();
    }
  }

  public T Get<T>(string key, T defaultValue, string sharedName = null)
  {
    string text;
    lock (_values)
    {
      if (!_values.TryGetValue(sharedName ?? "", out var values) || !values.TryGetValue(key, out text))
        return defaultValue;
    }
    try
    {
      if (typeof(T) == typeof(DateTime))
        return (T)(object)DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
      if (typeof(T) == typeof(DateTimeOffset))
        return (T)(object)DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
      return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
    }
    catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
    {
      // Stored as another type: the default, as a read of a missing key gives.
      return defaultValue;
    }
  }

  void Save()
  {
    Directory.CreateDirectory(Path.GetDirectoryName(_path));
    File.WriteAllText(_path, JsonSerializer.Serialize(_values));
  }
}
