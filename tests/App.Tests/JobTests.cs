/*
 * Checks the app's start paths and home controls by running the host program through HostSession.
 * A new data folder gives a first start, ReturningUser gives a saved device, and deviceInRange
 * false gives no device nearby. Each test types commands, waits with Expect for a screen and
 * asserts what that screen shows or lacks. When the effect is stored rather than shown, InAppData
 * reads the session's data folder through the same Preferences and FileSystem the host uses. This
 * happens before the session is disposed, since Dispose deletes that folder.
 */
using Microsoft.Maui.Storage;
using Xunit;

namespace App.Tests;

/// <summary>
/// The app's start, its home screen and its common controls, each from the program's start in the host example, typed as a user would.
/// </summary>
public class JobTests
{
    [Fact]
    public void FirstStartShowsTheLicence()
    {
        using var host = new HostSession(HostSession.NewDataFolder());
        var screen = host.Expect("[ ACCEPT ]");
        Assert.Contains("[ DECLINE ]", screen);
    }

    [Fact]
    public void AcceptStoresItAndStartsTheSearch()
    {
        using (var host = new HostSession(HostSession.NewDataFolder(), deviceInRange: false))
        {
            host.Expect("[ ACCEPT ]");
            host.Send("tap ACCEPT");
            Assert.DoesNotContain("[ ACCEPT ]", host.Expect("Searching for module"));
            // The flag is read back with a default of false, so a key that was never stored fails
            // the test.
            HostSession.InAppData(host.DataFolder, () => Assert.True(Preferences.Get("LicenseAccepted", false)));
        }
    }

    [Fact]
    public void FirstConnectionSavesTheDeviceAndOffersTheUpdate()
    {
        using var host = new HostSession(HostSession.NewDataFolder());
        host.Expect("[ ACCEPT ]");
        host.Send("tap ACCEPT");
        host.Expect("first time connecting to this module");
        host.Send("tap Cancel");
        host.Expect("Please close the app until you are able");
        // The device name is stored even though the update offer was cancelled. The null default
        // makes a name that was never saved fail the Equal.
        HostSession.InAppData(host.DataFolder, () => Assert.Equal("PLX11241966", Preferences.Get("SavedDeviceName", (string)null)));
    }

    [Fact]
    public void ReturningUserReadsTheDeviceTemplateAndListsTheTiles()
    {
        using var host = new HostSession(HostSession.ReturningUser());
        var screen = host.Expect("[ Tire Size ]");
        Assert.DoesNotContain("[ ACCEPT ]", screen);
        foreach (var tile in new[] { "Power Level", "Gear Ratio", "Turbo Timer", "Transfer Case Ratio", "Diagnostics", "Button Recall" })
            Assert.Contains($"[ {tile} ]", screen);
        // ReturningUser wrote the template one version lower than the device's. Finding
        // Version="3" here shows that this start read the device's template again and rewrote the
        // file.
        HostSession.InAppData(host.DataFolder, () =>
            Assert.Contains("Version=\"3\"", File.ReadAllText(Path.Combine(FileSystem.AppDataDirectory, "parallax_template.xml"))));
    }

    [Fact]
    public void NoDeviceScreen_ForgetDeviceThenDemoModeListsEveryTile()
    {
        using var host = new HostSession(HostSession.ReturningUser(), deviceInRange: false);
        // Expect waits up to 30 s here instead of its default 20 s.
        host.Expect("[ FORGET DEVICE ]", 30);
        host.Send("tap FORGET DEVICE");
        host.Expect("Are you sure you wish to clear the device you have saved?");
        host.Send("tap Yes");
        host.Expect("[ DEMO MODE ]");
        // Forgetting the device clears both the saved name and the stored template file.
        HostSession.InAppData(host.DataFolder, () =>
        {
            Assert.Null(Preferences.Get("SavedDeviceName", (string)null));
            Assert.False(File.Exists(Path.Combine(FileSystem.AppDataDirectory, "parallax_template.xml")));
        });

        host.Send("tap DEMO MODE");
        var screen = host.Expect("Demo Mode displays all available features");
        foreach (var tile in new[] { "Power Level", "Tire Size", "Gear Ratio", "TPMS", "Turbo Timer", "Max Cruise", "Speed Limiter", "Fog/Hi Beams", "ECT Protect",
            "Display Gear", "Sway Bar", "Axle Lock", "TC Kill", "MDS", "Auto SS", "Honk Warning", "BMS", "Fan Control", "PW Status", "DPF Regen", "Diagnostics", "High Idle",
            "Transfer Case Ratio", "Lighting Options", "Remote Start Duration" })
            Assert.Contains($"[ {tile} ]", screen);
    }

    [Fact]
    public void HeaderMenuOpensAndClosesTheInfoMenu()
    {
        using var host = new HostSession(HostSession.ReturningUser());
        // On a returning user's home screen, the Bluetooth icon shows its "on" image.
        Assert.Contains("(bluetooth_status_on.png)", host.Expect("[ Tire Size ]"));
        host.Send("tap menu_icon_white.png");
        host.Expect("[ CHECK FOR UPDATES ]");
        host.Send("tap menu_icon_white.png");
        Assert.DoesNotContain("CHECK FOR UPDATES", host.Expect("[ Tire Size ]"));
    }

    [Fact]
    public void TileOpensItsScreenAndBackReturnsHome()
    {
        using var host = new HostSession(HostSession.ReturningUser());
        host.Expect("[ Gear Ratio ]");
        host.Send("tap Gear Ratio");
        host.Expect("You must physically install the gears on your vehicle");
        host.Send("tap CONTINUE");
        // Gear Ratio first shows the installation warning; only after CONTINUE does its screen
        // with the back arrow appear.
        var screen = host.Expect("[ arrow_left_button.png ]");
        Assert.DoesNotContain("[ Gear Ratio ]", screen);
        host.Send("tap arrow_left_button.png");
        host.Expect("[ Gear Ratio ]");
    }

    [Fact]
    public void MessageBoxClosesWithOk()
    {
        using var host = new HostSession(HostSession.NewDataFolder());
        host.Expect("[ DECLINE ]");
        host.Send("tap DECLINE");
        host.Expect("In order to use this application you must accept the license agreement");
        host.Send("tap OK");
        Assert.DoesNotContain("In order to use this application", host.Expect("[ ACCEPT ]"));
    }

    [Fact]
    public void FirstStartAfterAnAppUpgradeOffersTheModuleUpdateDespiteAGoodTemplate()
    {
        // Expect matches on the update notice. The home tiles must be absent from that same
        // screen.
        using var host = new HostSession(HostSession.ReturningUser(appVersion: "0.9.0"));
        var screen = host.Expect("We have detected that your device is out of date.");
        Assert.DoesNotContain("[ Tire Size ]", screen);
    }

    [Fact]
    public void ForgetDeviceAnsweredNoKeepsTheSavedDevice()
    {
        using var host = new HostSession(HostSession.ReturningUser());
        host.Expect("[ Tire Size ]");
        host.Send("tap menu_icon_white.png");
        host.Expect("[ FORGET DEVICE ]");
        host.Send("tap FORGET DEVICE");
        // Before asking, the confirmation panel shows the serial number of the saved device.
        host.Expect("Serial Number: 11241966");
        host.Send("tap No");
        Assert.DoesNotContain("Are you sure", host.Expect("[ FORGET DEVICE ]"));
        // Answering No leaves the stored device name as ReturningUser wrote it.
        HostSession.InAppData(host.DataFolder, () => Assert.Equal("PLX11241966", Preferences.Get("SavedDeviceName", (string)null)));
    }
}
