using Xunit;

namespace App.Tests;

/// <summary>
/// The module update, and the settings restored after it, from the host example: the web engine loads the stand-in update
/// server's page and runs its scripts over the app's bridge.
/// </summary>
public class UpdateJobTests
{
    [Fact]
    public void CheckForUpdates_LoadsTheServersPage_WhichShowsTheUserAndTheModulesVersions()
    {
        using var host = new HostSession(HostSession.ReturningUser());
        host.Expect("[ Tire Size ]");
        host.Send("tap menu_icon_white.png");
        host.Expect("[ CHECK FOR UPDATES ]");
        host.Send("tap CHECK FOR UPDATES");

        var screen = host.Expect("Installing /module.XMC (version 7)");
        Assert.Matches(@"\(web page: http://127\.0\.0\.1:\d+/update\)", screen);
        Assert.Contains("Signed in as Dana Driver (dana.driver@example.com)", screen);
        Assert.Contains("Module 11241966 (SKU 32710): firmware 6, logic 3, calibration 12, dsPIC 5, dsPIC 2 2", screen);
    }

    // The new calibration puts the module's settings back to its defaults; Back writes the user's back.
    [Fact]
    public void SettingsChangedBeforeTheUpdate_AreBackAfterIt()
    {
        using var host = new HostSession(HostSession.ReturningUser(), true, "--aux");
        void Do(string command, string expect, int seconds = 20)
        {
            host.Send(command);
            host.Expect(expect, seconds);
        }
        host.Expect("[ Tire Size ]", 30);
        Do("tap Tire Size", "33.0 in");
        for (int tenths = 331; tenths <= 345; tenths++)
        {
            Do("tap +", $"{tenths / 10}.{tenths % 10} in");
        }
        Do("tap UPDATE TIRE SIZE", "Modification Was Successful");
        Do("tap OK", "[ UPDATE TIRE SIZE ]");
        Do("tap HOME", "[ Axle Lock ]");
        Do("tap Axle Lock", "WARNING");
        Do("tap OK", "[ DISABLED ] (selected)");
        Do("tap ENABLED", "[ Update ]");
        Do("tap Update", "[ Axle Lock ]");
        Do("tap menu_icon_white.png", "[ CHECK FOR UPDATES ]");

        Do("tap CHECK FOR UPDATES", "Turn the ignition off", 180);
        Do("key off", "Turn the ignition on", 30);
        Do("key on", "[ Back ]", 60);
        Do("tap Back", "[ Axle Lock ]", 60);

        Do("tap Tire Size", "34.5 in", 30);
        Do("tap HOME", "[ Axle Lock ]");
        Do("tap Axle Lock", "WARNING");
        Do("tap OK", "[ ENABLED ] (selected)", 30);
    }
}
