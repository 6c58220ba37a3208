/*
 * Checks that a temperature unit picked by the user is persisted. Setting CurrentType on one
 * Temperature, then installing the platform services again over the same root and loading a new
 * Temperature with the same PreferenceName, must give back °C rather than the default.
 */
using Platform;
using TelviRen.Models;
using Xunit;

namespace Platform.Tests;

public class UnitSettingTests : IDisposable
{
  readonly string _root = Directory.CreateTempSubdirectory("platform-tests-").FullName;

  public void Dispose() => Directory.Delete(_root, true);

  [Fact]
  public void UnitSettingSurvivesAReloadOfThePreferences()
  {
    StandIns.Install(_root, _root);
    // As MainPageViewModel does: create, load (the default, °F), then the user picks °C.
    var temperature = new Temperature { PreferenceName = "TemperatureSetting" };
    temperature.LoadPreference();
    temperature.CurrentType = Temperature.Types.C;

    // The second Install over the same root plays the part of an app restart before the preference
    // is read again.
    StandIns.Install(_root, _root);
    var reloaded = new Temperature { PreferenceName = "TemperatureSetting" };
    reloaded.LoadPreference();

    Assert.Equal("°C", reloaded.ToString());
  }
}
