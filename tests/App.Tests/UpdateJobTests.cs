using Xunit;

namespace App.Tests;

/// <summary>
/// The module update (job 41) from the host example: the web engine loads the stand-in update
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
}
