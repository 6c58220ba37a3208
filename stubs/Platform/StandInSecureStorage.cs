// Stands in for Android's keystore-backed SecureStorage (ISecureStorage): values kept in a file of
// their own in app data, apart from the preferences.
using Microsoft.Maui.Storage;

namespace Platform;

class StandInSecureStorage : ISecureStorage
{
  readonly FilePreferences _values;

  public StandInSecureStorage(string path) => _values = new FilePreferences(path);

  public Task<string> GetAsync(string key) => Task.FromResult(_values.Get<string>(key, null));

  public Task SetAsync(string key, string value)
  {
    _values.Set(key, value);
    return Task.CompletedTask;
  }

  public bool Remove(string key)
  {
    bool held = _values.ContainsKey(key);
    _values.Remove(key);
    return held;
  }

  public void RemoveAll() => _values.Clear();
}
