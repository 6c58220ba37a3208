using System.Diagnostics;
using Xunit;

namespace App.Tests;

/// <summary>
/// The screens that send raw CAN to the vehicle's ECUs, and the local screens, each from the program's start
/// in the host example as a returning user, typed as a user would.
/// </summary>
public class RawCanJobTests
{
    static HostSession MoreMenu()
    {
        var host = new HostSession(HostSession.ReturningUser());
        host.Expect("[ Tire Size ]");
        host.Send("tap MORE");
        host.Expect("[ TIRE OPTIONS ]");
        return host;
    }

    [Fact]
    public void TpmsSwitchReadsTheVehicleATapChangesItAndAReReadAgrees()
    {
        using var host = MoreMenu();
        host.Send("tap TIRE OPTIONS");
        host.Expect("TPMS ON / OFF\n(on)");
        host.Send("tap switch");
        Assert.DoesNotContain("(busy)", host.Expect("TPMS ON / OFF\n(off)"));

        host.Send("tap TIRE OPTIONS");
        host.Expect("[ TIRE OPTIONS ]\n[ SPLASH SCREENS ]");
        host.Send("tap TIRE OPTIONS");
        host.Send("wait 1");
        host.Send("show");
        host.Expect("TPMS ON / OFF\n(off)");
    }

    [Fact]
    public void WithTheEngineOffTheTpmsSwitchRefusesAndGoesBack()
    {
        using var host = MoreMenu();
        host.Send("tap TIRE OPTIONS");
        host.Expect("TPMS ON / OFF\n(on)");
        host.Send("rpm 0");
        host.Send("tap switch");
        var screen = host.Expect("Engine must be on to set TPMS On / Off");
        Assert.Contains("TPMS ON / OFF\n(on)", screen);
        Assert.DoesNotContain("(busy)", screen);
    }

    [Fact]
    public void SplashScreenWrittenIsWhatTheNextReadShows()
    {
        using var host = MoreMenu();
        host.Send("tap SPLASH SCREENS");
        host.Expect("(*) Sport Screen");
        host.Send("tap Sahara Screen");
        host.Send("tap UPDATE SPLASH SCREEN");
        host.Expect("Modification Was Successful, Please Power Cycle Ignition");
        host.Send("tap OK");
        // Chosen but not written: the next read shows the vehicle's screen again.
        host.Send("tap Rubicon Screen");
        host.Expect("(*) Rubicon Screen");
        host.Send("tap arrow_left_button.png");
        host.Expect("[ MORE ]");
        host.Send("tap MORE");
        host.Send("tap SPLASH SCREENS");
        host.Expect("(*) Sahara Screen");
    }

    // The brake pedal relearn's start panel OK, with the engine at rpm.
    static HostSession StartBrakePedalRelearn(int rpm)
    {
        var host = MoreMenu();
        host.Send($"rpm {rpm}");
        host.Send("tap BRAKE PEDAL RELEARN");
        host.Expect("CALIBRATION will begin after pressing");
        host.Send("tap OK");
        return host;
    }

    [Fact]
    public void BrakePedalRelearnIsLearnedWithNoStepTimingOut()
    {
        using var host = StartBrakePedalRelearn(800);
        host.Expect("Do NOT Press Brake Pedal. Calibration Will Begin After Pressing OK.");
        host.Send("tap OK");
        host.Expect("Calibration in Progress. Do NOT Press Brake Pedal.");
        var clock = Stopwatch.StartNew();
        host.Send("tap OK");
        // 4.5 s and 5 s between the steps; a step waiting out its 5 s timeout would pass 14 s.
        host.Expect("Brake Pedal Has Been Learned Successfully", 25);
        Assert.InRange(clock.Elapsed.TotalSeconds, 9, 14);
        host.Expect("Brake Pedal CALIBRATION COMPLETED SUCCESSFULLY!");
    }

    [Fact]
    public void AStepLeftUnansweredEndsTheRelearnWithoutSayingItWasLearned()
    {
        using var host = StartBrakePedalRelearn(800);
        host.Expect("Do NOT Press Brake Pedal. Calibration Will Begin After Pressing OK.");
        host.Send("tap OK");
        host.Expect("Calibration in Progress. Do NOT Press Brake Pedal.");
        // With the key off the vehicle answers none of the calibration's reads.
        host.Send("key off");
        host.Send("tap OK");
        // The read waits out its 5 s timeout; the relearn then ends, back on its start panel.
        host.Send("wait 7");
        host.Send("show");
        var screen = host.Expect("CALIBRATION will begin after pressing");
        Assert.DoesNotContain("(busy)", screen);
        Assert.DoesNotContain("Successfully", screen, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void WithTheEngineOffTheRelearnRefusesAndKeepsItsStartPanel()
    {
        using var host = StartBrakePedalRelearn(0);
        var screen = host.Expect("Engine must be on to perform Brake Pedal Relearn");
        Assert.Contains("CALIBRATION will begin after pressing", screen);
        Assert.Contains("CANCEL", screen);
    }

    [Fact]
    public void EngineOptionsShowsTheStatesReadFromTheVehicle()
    {
        using var host = MoreMenu();
        host.Send("tap DRIVETRAIN");
        host.Expect("AUTO START / STOP\n(on)");
        // The Auto SS switch writes the start-stop state; ENGINE OPTIONS reads it back as disabled,
        // past the echo of its own request.
        host.Send("tap switch");
        host.Expect("AUTO START / STOP\n(off)");
        host.Send("tap ENGINE OPTIONS");
        host.Expect("AUTO START / STOP DISABLED\n(on)\nSTEERING PUMP\n(on)");
    }

    [Fact]
    public void AbsInitializationAndCamCrankSyncEachComplete()
    {
        using var host = MoreMenu();
        host.Send("tap ABS INITIALIZATION");
        host.Expect("ABS Initialization in progress.");
        host.Send("tap OK");
        host.Expect("ABS Initialization COMPLETED SUCCESSFULLY!");
        host.Send("tap OK");
        host.Expect("[ MORE ]");
        host.Send("tap MORE");
        host.Send("tap CAM/CRANK SYNC");
        host.Expect("CAM/CRANK SYNC will begin after pressing");
        host.Send("tap OK");
        host.Expect("CAM/CRANK SYNC COMPLETED SUCCESSFULLY!");
    }

    [Fact]
    public void PowerLevelsOpensTheThrottleCurvesAndUpdateConfirmsTheChosenOne()
    {
        using var host = new HostSession(HostSession.ReturningUser());
        host.Expect("[ Power Level ]");
        host.Send("tap Power Level");
        host.Expect("[ THROTTLE SENSITIVITY ]");
        host.Send("tap THROTTLE SENSITIVITY");
        host.Expect("SELECT DESIRED THROTTLE CURVE");
        host.Send("tap SPORT");
        host.Expect("SPORT\n(canvas: ThrottleSensitivityView-1.png)\n[ CHOOSE THROTTLE CURVE ]");
        Assert.True(File.Exists(Path.Combine(host.DataFolder, "AppData", "ThrottleSensitivityView-1.png")));
        host.Send("tap UPDATE THROTTLE CURVE");
        host.Expect("SPORT throttle curve has been updated.");
    }
}
