/*
 * Drives the program through a HostSession as a user would: Send types commands that tap, type or
 * change the vehicle ("speed", "rpm", "key off", "wait"), and Expect waits for text on the printed
 * screen and returns that screen for further asserts. Diagnostics and Gauges open the two starting
 * screens, Customize opens a gauge's panel, and ChartNewest reads the graph's newest point from
 * its printed line. Each test disposes its own session, and the persistence test restarts by
 * copying Preferences.json from one session's data folder into a second one.
 */
using Microsoft.Maui.Storage;
using Xunit;

namespace App.Tests;

/// <summary>
/// Diagnostics and gauges, each from the program's start in the host example, typed as
/// a user would, over the stand-in PLX module and its vehicle.
/// </summary>
public class DiagnosticsJobTests
{
    static HostSession Diagnostics()
    {
        // Each Expect waits for its text before the next Send, so every tap lands on a screen that
        // is already drawn.
        var host = new HostSession(HostSession.ReturningUser());
        host.Expect("[ Diagnostics ]");
        host.Send("tap Diagnostics");
        host.Expect("[ CHECK EMISSIONS READINESS ]");
        return host;
    }

    static HostSession Gauges(string dataFolder)
    {
        // The trailing arguments reach the program's command line; the DINANPCU brand's home
        // screen is the one expected to offer the GAUGES tile.
        var host = new HostSession(dataFolder, true, "--brand", "DINANPCU");
        host.Expect("[ GAUGES ]");
        host.Send("tap GAUGES");
        host.Expect("[ RECORD ]");
        return host;
    }

    [Fact]
    public void ReadTroubleCodesListsTheHeldCodesUnderTheirGroup()
    {
        using var host = Diagnostics();
        host.Send("tap READ TROUBLE CODES");
        // The returned screen is the one that showed P0420, so the group heading and the second
        // code are checked on that same screen.
        var screen = host.Expect("P0420 - Catalyst System Efficiency Below Threshold (Bank 1)");
        Assert.Contains("Current Trouble Codes", screen);
        Assert.Contains("P0128 - ", screen);
    }

    [Fact]
    public void ReadTroubleCodesWithTheModuleUnpoweredShowsTheError()
    {
        using var host = Diagnostics();
        // With the module unpowered, the read must end in the error message and list no code with
        // it.
        host.Send("key off");
        host.Send("tap READ TROUBLE CODES");
        Assert.DoesNotContain("P0420", host.Expect("The module did not answer."));
    }

    [Fact]
    public void ClearTroubleCodesEmptiesTheList()
    {
        using var host = Diagnostics();
        host.Send("tap CLEAR TROUBLE CODES");
        host.Expect("do you wish to continue?");
        host.Send("tap YES");
        host.Expect("All DTCs have been cleared");
        host.Send("tap OK");
        host.Expect("[ READ TROUBLE CODES ]");
        host.Send("tap READ TROUBLE CODES");
        // A fresh read after the clear finds nothing, so the clear reached the module and did not
        // just empty the list.
        host.Expect("No Trouble Codes Found");
    }

    [Fact]
    public void EmissionsReadinessShowsEachMonitorsState_AndAClearMakesTheSupportedOnesNotReady()
    {
        using var host = Diagnostics();
        host.Send("tap CHECK EMISSIONS READINESS");
        var screen = host.Expect("EGR and/or VVT System");
        // Each monitor's state is printed on the line after its name, hence the newlines inside
        // the matched text.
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
        // "\nReady\n" cannot match "Not Ready\n", because a space precedes Ready there, so this
        // proves no monitor reads Ready after the clear.
        Assert.DoesNotContain("\nReady\n", screen);
        Assert.Contains("Secondary Air System\nNot Supported\n", screen);
    }

    [Fact]
    public void ATroubleCodeOpensItsWebHelp()
    {
        using var host = Diagnostics();
        host.Send("tap READ TROUBLE CODES");
        host.Expect("P0420 - ");
        // Tapping a code prints the web page the app opens for it, a search on that code.
        host.Send("tap P0420");
        host.Expect("(web page: https://www.google.com/search?q=automotive+diagnostic+trouble+code+P0420)");
    }

    // The customize panel of the n-th gauge.
    static void Customize(HostSession host, int n)
    {
        host.Send("tap EDIT");
        host.Expect("Customize");
        // The "#n" suffix picks the n-th element bearing editicon.png; the panel counts as open
        // once "Display Type" shows.
        host.Send($"tap editicon.png#{n}");
        host.Expect("Display Type");
    }

    // The newest x of the printed chart line whose newest point has the value given.
    static int ChartNewest(HostSession host, string value)
    {
        // Expect first waits for ", value])", then the regex takes x from a line such as "(chart:
        // 40 points, newest [123, 2400])", giving 123.
        var chart = System.Text.RegularExpressions.Regex.Match(host.Expect($", {value}])"), @"\(chart: \d+ points, newest \[(\d+), " + value);
        Assert.True(chart.Success);
        return int.Parse(chart.Groups[1].Value);
    }

    [Fact]
    public void GaugesShowTheVehiclesSpeedAndRpm_TheGraphItsNewestPoint()
    {
        using var host = Gauges(HostSession.ReturningUser());
        host.Send("speed 100");
        // The reading 100 is shown as 62 MPH, as a km/h to mph conversion gives (100 × 0.6214 ≈
        // 62.1).
        host.Expect("62 MPH");
        host.Send("rpm 2400");
        host.Expect("2,400 RPM");
        int at2400 = ChartNewest(host, "2400");
        // The RPM dial's canvas draws its ticks, labels and arc.
        using (var dial = SkiaSharp.SKBitmap.Decode(Path.Combine(host.DataFolder, "AppData", "CircularProgressBar-1.png")))
            Assert.Contains(dial.Pixels, pixel => pixel.Alpha != 0);
        host.Send("rpm 1700");
        // A newer point has a larger x, so a rising x shows that the graph advanced.
        Assert.True(ChartNewest(host, "1700") > at2400);
    }

    [Fact]
    public void AGraphTakesAnotherParameter_ADialTurnsDigitalAtOnce_ItsColourAndADeletionAreKeptAcrossARestart()
    {
        // A second folder receives the first session's preferences before the restart.
        string restart = HostSession.ReturningUser();
        using (var host = Gauges(HostSession.ReturningUser()))
        {
            // The RPM graph follows the vehicle's speed once its parameter is Vehicle Speed.
            Customize(host, 3);
            host.Send("tap RPM#1");
            host.Expect("[ Vehicle Speed ]");
            host.Send("tap Vehicle Speed");
            host.Send("speed 100");
            // Once the graph follows Vehicle Speed, its newest point is the 62 MPH reading.
            ChartNewest(host, "62");
            // The RPM dial turned digital, with a yellow reading, shows so at once.
            Customize(host, 2);
            host.Send("tap DIGITAL");
            host.Send("tap Data Color");
            host.Send("tap Yellow");
            host.Expect("(*) Yellow");
            host.Send("tap DONE");
            // Right after DONE, the dial already reads "750 RPM" as a digital line.
            Assert.Contains("Engine RPM\n750 RPM\n", host.Expect("[ EDIT ]"));
            host.Send("tap EDIT");
            host.Expect("Customize");
            host.Send("tap trash.png");
            host.Expect("Are you sure you want to delete this gauge?");
            host.Send("tap Yes");
            host.Send("tap DONE");
            Assert.DoesNotContain("Eng Coolant Temp", host.Expect("[ EDIT ]"));
            // The copy runs inside the using block, while the first session still holds its
            // folder, and overwrites any Preferences.json already there.
            File.Copy(Path.Combine(host.DataFolder, "AppData", "Preferences.json"), Path.Combine(restart, "AppData", "Preferences.json"), true);
        }

        using var restarted = Gauges(restart);
        // The restarted screen shows the digital RPM reading and no coolant gauge, so both changes
        // survived.
        Assert.DoesNotContain("Eng Coolant Temp", restarted.Expect("Engine RPM\n750 RPM\n"));
        Customize(restarted, 2);
        restarted.Send("tap Data Color");
        restarted.Expect("(*) Yellow");
    }

    [Fact]
    public void RecordTwiceWritesTheDataLogAndSendMailsIt()
    {
        using var host = Gauges(HostSession.ReturningUser());
        host.Send("tap RECORD");
        host.Send("wait 1");
        // The wait between the two RECORD taps lets at least one row be logged; the second tap
        // stops recording and offers to send.
        host.Send("tap RECORD");
        host.Expect("Send Data Log");
        // The lambda runs with the session's data folder behind FileSystem.AppDataDirectory, which
        // is where the log was written.
        HostSession.InAppData(host.DataFolder, () =>
        {
            var log = Directory.GetFiles(FileSystem.AppDataDirectory, "DataLog_*.csv").Single();
            var lines = File.ReadAllLines(log);
            // Engine RPM appears twice because both the dial and the graph show it.
            Assert.Equal("Timestamp,Vehicle Speed,Engine RPM,Engine RPM,Eng Coolant Temp", lines[0]);
            // The timestamp column is cut at the first comma and the rest are the idle readings:
            // speed 0, 750 RPM twice and coolant 90.
            Assert.Equal("0,750,750,90", lines[1][(lines[1].IndexOf(',') + 1)..]);
        });
        host.Send("tap SEND");
        // SEND with no email address is refused.
        host.Expect("Please enter a valid email address");
        host.Send("tap OK");
        host.Send("type Email me@example.com");
        // The mail app's line changes no screen: "show" prints one after it.
        host.Send("tap SEND\nshow");
        host.Expect("(email to me@example.com: Data Logs)");
    }
}
