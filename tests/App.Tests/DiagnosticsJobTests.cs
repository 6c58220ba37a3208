using Microsoft.Maui.Storage;
using Xunit;

namespace App.Tests;

/// <summary>
/// Jobs 30-36 (diagnostics and gauges), each from the program's start in the host example, typed as
/// a user would, over the stand-in PLX module and its vehicle.
/// </summary>
public class DiagnosticsJobTests
{
    static HostSession Diagnostics()
    {
        var host = new HostSession(HostSession.ReturningUser());
        host.Expect("[ Diagnostics ]");
        host.Send("tap Diagnostics");
        host.Expect("[ CHECK EMISSIONS READINESS ]");
        return host;
    }

    static HostSession Gauges(string dataFolder)
    {
        var host = new HostSession(dataFolder, true, "--brand", "DINANPCU");
        host.Expect("[ GAUGES ]");
        host.Send("tap GAUGES");
        host.Expect("[ RECORD ]");
        return host;
    }

    [Fact]
    public void Job30_ReadTroubleCodesListsTheHeldCodesUnderTheirGroup()
    {
        using var host = Diagnostics();
        host.Send("tap READ TROUBLE CODES");
        var screen = host.Expect("P0420 - Catalyst System Efficiency Below Threshold (Bank 1)");
        Assert.Contains("Current Trouble Codes", screen);
        Assert.Contains("P0128 - ", screen);
    }

    [Fact]
    public void ReadTroubleCodesWithTheModuleUnpoweredShowsTheError()
    {
        using var host = Diagnostics();
        host.Send("key off");
        host.Send("tap READ TROUBLE CODES");
        Assert.DoesNotContain("P0420", host.Expect("The module did not answer."));
    }

    [Fact]
    public void Job31_ClearTroubleCodesEmptiesTheList()
    {
        using var host = Diagnostics();
        host.Send("tap CLEAR TROUBLE CODES");
        host.Expect("do you wish to continue?");
        host.Send("tap YES");
        host.Expect("All DTCs have been cleared");
        host.Send("tap OK");
        host.Expect("[ READ TROUBLE CODES ]");
        host.Send("tap READ TROUBLE CODES");
        host.Expect("No Trouble Codes Found");
    }

    [Fact]
    public void Job32_EmissionsReadinessShowsEachMonitorsState_AndAClearMakesTheSupportedOnesNotReady()
    {
        using var host = Diagnostics();
        host.Send("tap CHECK EMISSIONS READINESS");
        var screen = host.Expect("EGR and/or VVT System");
        Assert.Contains("Misfire\nReady\n", screen);
        Assert.Contains("Catalyst\nNot Ready\n", screen);
        Assert.Contains("Secondary Air System\nNot Supported\n", screen);
        host.Send("tap arrow_left_button.png");
        host.Expect("[ CLEAR TROUBLE CODES ]");
        host.Send("tap CLEAR TROUBLE CODES");
        host.Expect("do you wish to continue?");
        host.Send("tap YES");
        host.Expect("All DTCs have been cleared");
        host.Send("tap OK");
        host.Expect("[ CHECK EMISSIONS READINESS ]");
        host.Send("tap CHECK EMISSIONS READINESS");
        screen = host.Expect("Misfire\nNot Ready\n");
        Assert.DoesNotContain("\nReady\n", screen);
        Assert.Contains("Secondary Air System\nNot Supported\n", screen);
    }

    [Fact]
    public void Job33_ATroubleCodeOpensItsWebHelp()
    {
        using var host = Diagnostics();
        host.Send("tap READ TROUBLE CODES");
        host.Expect("P0420 - ");
        host.Send("tap P0420");
        host.Expect("(web page: https://www.google.com/search?q=automotive+diagnostic+trouble+code+P0420)");
    }

    [Fact]
    public void Job34_GaugesShowTheVehiclesSpeedAndRpm()
    {
        using var host = Gauges(HostSession.ReturningUser());
        host.Send("speed 100");
        host.Expect("62 MPH");
        host.Send("rpm 3000");
        host.Expect("3,000 RPM");
    }

    [Fact]
    public void Job35_UnitsChangedAndAGaugeDeletedAreKeptAcrossARestart()
    {
        string restart = HostSession.ReturningUser();
        using (var host = Gauges(HostSession.ReturningUser()))
        {
            host.Send("tap EDIT");
            host.Expect("Customize");
            host.Send("tap editicon.png#1");
            host.Expect("[ KPH ]");
            host.Send("tap KPH");
            host.Send("tap DONE");
            host.Expect("0 KPH");
            host.Send("tap EDIT");
            host.Expect("Customize");
            host.Send("tap trash.png");
            host.Expect("Are you sure you want to delete this gauge?");
            host.Send("tap Yes");
            host.Send("tap DONE");
            Assert.DoesNotContain("Eng Coolant Temp", host.Expect("[ EDIT ]"));
            File.Copy(Path.Combine(host.DataFolder, "AppData", "Preferences.json"), Path.Combine(restart, "AppData", "Preferences.json"), true);
        }

        using var restarted = Gauges(restart);
        var screen = restarted.Expect("0 KPH");
        Assert.DoesNotContain("Eng Coolant Temp", screen);
    }

    [Fact]
    public void Job36_RecordTwiceWritesTheDataLogAndSendMailsIt()
    {
        using var host = Gauges(HostSession.ReturningUser());
        host.Send("tap RECORD");
        host.Send("wait 1");
        host.Send("tap RECORD");
        host.Expect("Send Data Log");
        HostSession.InAppData(host.DataFolder, () =>
        {
            var log = Directory.GetFiles(FileSystem.AppDataDirectory, "DataLog_*.csv").Single();
            var lines = File.ReadAllLines(log);
            Assert.Equal("Timestamp,Vehicle Speed,Engine RPM,Engine RPM,Eng Coolant Temp", lines[0]);
            Assert.Equal("0,750,750,90", lines[1][(lines[1].IndexOf(',') + 1)..]);
        });
        host.Send("tap SEND");
        host.Expect("Please enter a valid email address");
        host.Send("tap OK");
        host.Send("type Email me@example.com");
        // The mail app's line changes no screen: "show" prints one after it.
        host.Send("tap SEND\nshow");
        host.Expect("(email to me@example.com: Data Logs)");
    }
}
