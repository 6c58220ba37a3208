/*
 * Drives the host program through HostSession to check the info menu, a help topic, mailing the
 * app logs and buffering analytics. Each test starts its own host process on its own data folder
 * and types commands, then waits with Expect for a screen showing a given text. Effects that show
 * no screen, such as the email line or the analytics file, are checked with WaitFor, which polls a
 * condition. Most tests start from ReturningUser, so the app opens on the home tiles.
 */
using Xunit;

namespace App.Tests;

/// <summary>
/// The info menu, its help and the analytics, from the program's start in the host example.
/// </summary>
public class InfoJobTests
{
    [Fact]
    public void InfoMenuShowsTheModulesVinAndFirmwareAndKeepsAUnitAcrossARestart()
    {
        // This only builds a path; the folders are made while copying below. The copy must happen
        // inside the first using block, because that session's Dispose deletes its own data
        // folder.
        string copy = HostSession.NewDataFolder();
        using (var host = new HostSession(HostSession.ReturningUser()))
        {
            host.Expect("[ Tire Size ]");
            host.Send("tap menu_icon_white.png");
            var screen = host.Expect("[ CHECK FOR UPDATES ]");
            Assert.Contains("1M8GDM9AXKP042788", screen);
            Assert.Contains("Firmware Version: 6.12", screen);
            host.Send("type Pressure KPA");
            host.Expect("<Pressure: KPA>");
            // The app's data as this run leaves it, for the restart.
            foreach (var file in Directory.GetFiles(host.DataFolder, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(copy, Path.GetRelativePath(host.DataFolder, file));
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                File.Copy(file, to);
            }
        }
        // This second host reads the copied data. It shows KPA without KPA being typed again, so
        // the unit was stored by the first run.
        using (var host = new HostSession(copy))
        {
            host.Expect("[ Tire Size ]");
            host.Send("tap menu_icon_white.png");
            host.Expect("<Pressure: KPA>");
        }
    }

    [Fact]
    public void AScreensHelpTopicOpensAndCloses()
    {
        using var host = new HostSession(HostSession.ReturningUser());
        host.Expect("[ Turbo Timer ]");
        host.Send("tap Turbo Timer");
        host.Expect("[ UPDATE TURBO TIMER ]");
        host.Send("tap ?");
        var screen = host.Expect("Keeps the engine running after the key is turned off");
        Assert.DoesNotContain("[ UPDATE TURBO TIMER ]", screen);
        host.Send("tap CLOSE");
        host.Expect("[ UPDATE TURBO TIMER ]");
    }

    [Fact]
    public void AppLogsAreSentByEmailAndCleared()
    {
        using var host = new HostSession(HostSession.ReturningUser());
        host.Expect("[ Tire Size ]");
        host.Send("tap menu_icon_white.png");
        host.Send("tap APP LOGS");
        host.Expect("- CanSendCommands");
        host.Send("tap Send");
        host.Expect("Please enter a valid email address");
        host.Send("tap OK");
        host.Send("type Email: me@example.com");
        host.Send("tap Send");
        // The email line is printed outside any screen, so it is polled in Output rather than
        // matched with Expect.
        Assert.True(WaitFor(() => host.Output.Contains("(email to me@example.com: App Logs)")));
        host.Send("tap Clear");
        Assert.DoesNotContain("- CanSendCommands", host.Expect("Close"));
    }

    [Fact]
    public void EventsArePostedAndTheBufferEmptied_KeptWhileTheServerAnswersAnError()
    {
        using var host = new HostSession(HostSession.NewDataFolder(), deviceInRange: false);
        string buffer = Path.Combine(host.DataFolder, ".local", "share", "AnalyticsEvents.txt");
        host.Expect("[ DECLINE ]");
        // The host's analytics server now answers 503, so the decline is only buffered in the file
        // and no "(analytics: ...)" line is printed.
        host.Send("analytics 503");
        host.Send("tap DECLINE");
        host.Expect("In order to use this application");
        Assert.True(WaitFor(() => File.Exists(buffer) && File.ReadAllText(buffer).Contains("\"License Declined\"")));
        Assert.DoesNotContain("(analytics: License Declined)", host.Output);

        host.Send("tap OK");
        host.Expect("[ ACCEPT ]");
        host.Send("analytics 200");
        host.Send("tap DECLINE");
        Assert.True(WaitFor(() => File.ReadAllText(buffer) == ""));
        // Splitting on the marker gives one more piece than it has matches, so Length - 1 counts
        // the posts. For example, "a X b X c" splits into 3 pieces, so 2 posts: once the server
        // answers 200, the buffered decline and the new one are both sent.
        Assert.Equal(2, host.Output.Split("(analytics: License Declined)").Length - 1);
    }

    static bool WaitFor(Func<bool> done, int seconds = 10)
    {
        // Polls every 100 ms until done returns true or the time runs out. False means the
        // condition never held in that time, and each caller asserts on the result.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(100))
            if (done())
                return true;
        return false;
    }
}
