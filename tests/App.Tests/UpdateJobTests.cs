using Xunit;

namespace App.Tests;

/// <summary>
/// The module update (jobs 41, 47) from the host example: the web engine loads the stand-in update
/// server's page and runs its scripts over the app's bridge.
/// </summary>
public class UpdateJobTests
{
    [Fact]
    public void Job41_CheckForUpdates_LoadsTheServersPage_WhichShowsTheUserAndTheModulesVersions()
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
    public void Job47_SettingsChangedBeforeTheUpdate_AreBackAfterIt()
    {
        using var host = new HostSession(HostSession.ReturningUser(), true, "--aux");
        host.Expect("[ Tire Size ]", 30);
        host.Send("tap Tire Size");
        host.Expect("33.0 in");
        for (int tenths = 331; tenths <= 345; tenths++)
        {
            host.Send("tap +");
            host.Expect($"{tenths / 10}.{tenths % 10} in");
        }
        foreach (var (command, expect) in new[] { ("tap UPDATE TIRE SIZE", "Modification Was Successful"), ("tap OK", "[ UPDATE TIRE SIZE ]"), ("tap HOME", "[ Axle Lock ]"),
            ("tap Axle Lock", "WARNING"), ("tap OK", "[ DISABLED ] (selected)"), ("tap ENABLED", "[ Update ]"), ("tap Update", "[ Axle Lock ]"), ("tap menu_icon_white.png", "[ CHECK FOR UPDATES ]") })
        {
            host.Send(command);
            host.Expect(expect);
        }

        host.Send("tap CHECK FOR UPDATES");
        host.Expect("Turn the ignition off", 180);
        host.Send("key off");
        host.Expect("Turn the ignition on", 30);
        host.Send("key on");
        host.Expect("[ Back ]", 60);
        host.Send("tap Back");
        host.Expect("[ Axle Lock ]", 60);

        host.Send("tap Tire Size");
        host.Expect("34.5 in", 30);
        host.Send("tap HOME");
        host.Expect("[ Axle Lock ]");
        host.Send("tap Axle Lock");
        host.Expect("WARNING");
        host.Send("tap OK");
        host.Expect("[ ENABLED ] (selected)", 30);
    }
}
