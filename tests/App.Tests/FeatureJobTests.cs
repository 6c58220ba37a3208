/*
 * Drives each feature screen through a HostSession with three helpers. Start waits for the home
 * screen of the default or given brand. Do sends one command and returns the screen once its
 * expected text appears. UpdateAndReopen writes, goes home and opens the tile again, so the screen
 * it returns holds values read back from the module. Each Do call's expected text gates the next
 * step. Commands other than tap and type change the vehicle: "rpm", "brake on" and "key off".
 */
using Xunit;

namespace App.Tests;

/// <summary>
/// The feature screens over the module's template features, each typed into the host
/// example as a returning user would: the screen reads the stand-in module's value, takes a change,
/// UPDATE writes it, and reopening reads the new value back; then the errors the code handles.
/// The app is one set of static view models per process (brand fixed at start), so each session is
/// a host process; jobs that one session can check together share it.
/// </summary>
public class FeatureJobTests
{
    /// <summary>
    /// The default home text is a tile the tested brands' home screens show; with no brand, the
    /// home is recognised by its Tire Size tile instead.
    /// </summary>
    static HostSession Start(string brand = null, string home = "[ POWER LEVEL 5 ]")
    {
        var host = brand == null
            ? new HostSession(HostSession.ReturningUser())
            : new HostSession(HostSession.ReturningUser(), true, "--brand", brand);
        // The first screen gets 30 seconds, more than Do's default of 20, because it waits on the
        // whole start-up.
        host.Expect(brand == null ? "[ Tire Size ]" : home, 30);
        return host;
    }

    static string Do(HostSession host, string command, string expect, int seconds = 20)
    {
        host.Send(command);
        return host.Expect(expect, seconds);
    }

    // UPDATE, its message closed, HOME, then the tile again: the screen reads the module anew.
    static string UpdateAndReopen(HostSession host, string update, string success, string home, string tile, string expect)
    {
        // The success message is a dialog; after OK the screen shows its update button again, and
        // HOME must show a tile named by the caller before the tile is reopened.
        Do(host, $"tap {update}", success);
        Do(host, "tap OK", $"[ {update} ]");
        Do(host, "tap HOME", home);
        return Do(host, $"tap {tile}", expect);
    }

    [Fact]
    public void TireSizeAxleAndTransferCaseReadBackTheirWrites()
    {
        using var host = Start();
        Do(host, "tap Tire Size", "33.0 in");
        // The screen snaps what it reads to a quarter inch: 33.5 in reads back as it is.
        for (int i = 1; i <= 5; i++)
            Do(host, "tap +", $"33.{i} in");
        // 33.5 is a multiple of a quarter inch, so the snapped read-back equals the written value.
        UpdateAndReopen(host, "UPDATE TIRE SIZE", "Modification Was Successful", "[ Gear Ratio ]", "Tire Size", "33.5 in");

        Do(host, "tap HOME", "[ Gear Ratio ]");
        Do(host, "tap Gear Ratio", "[ CONTINUE ]");
        // The current ratio, 3.73, opens the list from which 4.10:1 is chosen.
        Do(host, "tap CONTINUE", "[ 3.73 ]");
        Do(host, "tap 3.73", "[ 4.10:1 ]");
        Do(host, "tap 4.10:1", "[ 4.10 ]");
        UpdateAndReopen(host, "UPDATE AXLE GEAR RATIO", "Modification Was Successful", "[ Gear Ratio ]", "Gear Ratio", "[ CONTINUE ]");
        // After reopening, CONTINUE shows 4.10, the ratio just written.
        Do(host, "tap CONTINUE", "[ 4.10 ]");

        Do(host, "tap HOME", "[ Transfer Case Ratio ]");
        Do(host, "tap Transfer Case Ratio", "[ CONTINUE ]");
        Do(host, "tap CONTINUE", "[ 2.72:1 ]");
        Do(host, "tap 2.72:1", "[ Custom ]");
        Do(host, "tap Custom", "<Ratio: 2.72>");
        Do(host, "type Ratio 6.5", "Transfer Case Ratio value must be between 1 and 5");
        // After the range message is closed, the field holds 5, the top of the allowed range, in
        // place of 6.5.
        Do(host, "tap OK", "<Ratio: 5>");
        Do(host, "type Ratio 2.64", "<Ratio: 2.64>");
        Do(host, "tap OK", "[ 2.64:1 ]");
        UpdateAndReopen(host, "UPDATE TRANSFER CASE RATIO", "Modification Was Successful", "[ Transfer Case Ratio ]", "Transfer Case Ratio", "[ CONTINUE ]");
        Do(host, "tap CONTINUE", "[ 2.64:1 ]");
    }

    [Fact]
    public void MaxCruiseAndSpeedLimiterReadBackTheirWrites()
    {
        using var host = Start();
        Do(host, "tap Max Cruise", "<: 100>");
        for (int i = 1; i <= 5; i++)
            Do(host, "tap +", $"<: {100 + i}>");
        UpdateAndReopen(host, "UPDATE CRUISE CONTROL", "Modification Successful", "[ Speed Limiter ]", "Max Cruise", "<: 105>");

        Do(host, "tap HOME", "[ Speed Limiter ]");
        Do(host, "tap Speed Limiter", "<slider: 75>");
        // A quoted name targets the field with that label; here the slider moves from 75 to 90.
        Do(host, "type \"SPEED LIMITER THRESHOLD\" 90", "<slider: 90>");
        Assert.Contains("<slider: 90>", UpdateAndReopen(host, "UPDATE SPEED LIMITER", "Modification Successful", "[ Speed Limiter ]", "Speed Limiter", "SPEED LIMITER THRESHOLD"));
    }

    [Fact]
    public void TpmsEnabledWithItsThresholdsKeepsTheThresholdRow()
    {
        using var host = Start();
        var screen = Do(host, "tap TPMS", "PRESSURE THRESHOLD");
        Assert.Contains("TPMS SYSTEM\nDISABLED", screen.Replace("\r", ""));
        // Enabling TPMS shows both thresholds, 35 and 40 PSI; "#1" and "#2" pick the first and
        // second minus button.
        Assert.Contains("35 PSI", Do(host, "tap ENABLED#1", "40 PSI"));
        for (int psi = 34; psi >= 30; psi--)
            Do(host, "tap -#1", $"{psi} PSI");
        for (int psi = 39; psi >= 33; psi--)
            Do(host, "tap -#2", $"{psi} PSI");
        // The reopened screen holds both thresholds as written: 30 PSI after five taps from 35,
        // and 33 after seven from 40.
        screen = UpdateAndReopen(host, "UPDATE TIRE PRESSURE", "Modification Was Successful", "[ TPMS ]", "TPMS", "33 PSI");
        Assert.Contains("30 PSI", screen);
        Assert.Contains("TPMS SYSTEM\nENABLED", screen.Replace("\r", ""));
        Assert.Contains("PRESSURE THRESHOLD", screen);
    }

    [Fact]
    public void TurboTimerWritesBothModesAndRefusesATimeOutsideItsRange()
    {
        using var host = Start();
        Do(host, "tap Turbo Timer", "<Time Threshold: 5>");
        Do(host, "tap BOTH", "[ BOTH ] (selected)");
        for (int egt = 651; egt <= 653; egt++)
            Do(host, "tap +", $"{egt}");
        Do(host, "type \"Time Threshold\" 99", "Time Threshold value must be between 2 and 14");
        // A value above the range becomes 14, its top, once the message is closed.
        Do(host, "tap OK", "<Time Threshold: 14>");
        Do(host, "type \"Time Threshold\" 9", "<Time Threshold: 9>");
        var screen = UpdateAndReopen(host, "UPDATE TURBO TIMER", "Values updated successfully", "[ Turbo Timer ]", "Turbo Timer", "<Time Threshold: 9>");
        Assert.Contains("[ BOTH ] (selected)", screen);
        Assert.Contains("653", screen);
    }

    [Fact]
    public void LightingOptionsReadBackEachSetting()
    {
        using var host = Start();
        Do(host, "tap Lighting Options", "<: NO DAYTIME RUNNING LIGHTS>");
        Do(host, "type picker HIGH BEAMS", "<: HIGH BEAMS>");
        for (int row = 1; row <= 6; row++)
            host.Send($"tap ENABLED#{row}");
        Do(host, "tap 1", "[ 1 ] (selected)");
        var screen = UpdateAndReopen(host, "UPDATE", "Lighting options have been updated.", "[ Lighting Options ]", "Lighting Options", "<: HIGH BEAMS>");
        // Splitting on the marker and subtracting one counts its occurrences, so exactly six rows
        // must read back as enabled.
        Assert.Equal(6, screen.Split("[ ENABLED ] (selected)").Length - 1);
        Assert.Contains("[ 1 ] (selected)", screen);
    }

    [Fact]
    public void RegenRunsUntilTheBrakeAndThePowerLevelReadsBack()
    {
        using var host = Start();
        Do(host, "tap Power Level", "[ POWER LEVEL 3 ]");
        // The check mark sits on the line after the chosen level, in the platform's newline.
        Do(host, "tap POWER LEVEL 3", "[ POWER LEVEL 3 ]\n✓".Replace("\n", Environment.NewLine));
        Do(host, "tap HOME", "[ DPF Regen ]");
        // The wait is for the last level's text, so the whole list is drawn before the mark is
        // checked under level 3.
        Assert.Contains("[ POWER LEVEL 3 ]" + Environment.NewLine + "✓", Do(host, "tap Power Level", "[ POWER LEVEL 5 ]"));

        Do(host, "tap HOME", "[ DPF Regen ]");
        Do(host, "tap DPF Regen", "[ YES - CONTINUE ]");
        Do(host, "tap YES - CONTINUE", "[ START MANUAL REGEN ]");
        Do(host, "tap START MANUAL REGEN", "[ PRESS BRAKE PEDAL TO CANCEL ]");
        // The regen runs for a second; reopening then goes straight to the cancel prompt because
        // it is still running.
        Thread.Sleep(1000);
        Do(host, "tap HOME", "[ DPF Regen ]");
        Do(host, "tap DPF Regen", "[ YES - CONTINUE ]");
        Do(host, "tap YES - CONTINUE", "[ PRESS BRAKE PEDAL TO CANCEL ]");

        // While the module has the vehicle it refuses other commands, and the screen says so.
        Do(host, "tap HOME", "[ Max Cruise ]");
        // While the regen holds the vehicle, the module refuses the Max Cruise read with error 6.
        Do(host, "tap Max Cruise", "Device returned error number: 6");
        Do(host, "tap OK", "[ DPF Regen ]");

        // Pressing the brake ends the regen, so DPF Regen offers a new start.
        host.Send("brake on");
        Do(host, "tap DPF Regen", "[ YES - CONTINUE ]");
        Do(host, "tap YES - CONTINUE", "[ START MANUAL REGEN ]");
    }

    [Fact]
    public void BoostByGearOnTheDinanBrandReadsBackAGearsBoost()
    {
        using var host = Start("DINANPCU");
        // Waiting for Gear 8 ensures the whole gear list is drawn.
        Do(host, "tap BOOST BY GEAR", "[ Gear 8 ]");
        Do(host, "tap Gear 3", "Boost for Gear 3");
        Do(host, "type \"Boost for Gear 3\" 70", "<slider: 70>");
        // SAVE returns to the list, where gear 3 shows 70%.
        Do(host, "tap SAVE", "70%");
        Do(host, "tap UPDATE BOOST BY GEAR", "[ BOOST BY GEAR ]");
        var screen = Do(host, "tap BOOST BY GEAR", "[ Gear 8 ]");
        Assert.Contains("[ Gear 3 ]" + Environment.NewLine + "70%", screen);
    }

    [Fact]
    public void FuelSettingsPerLevelOnTheCompBrandReadBack()
    {
        using var host = Start("COMP");
        // EDIT of power level 2 (after the "Edit" labels of STOCK and levels 1 and 2, and level 1's EDIT).
        Do(host, "tap EDIT#5", "Power Level 2 Fuel Settings");
        Do(host, "tap Boost Fuel Setting", "<slider: 20>");
        Do(host, "type \"Boost Fuel Setting\" 28", "<slider: 28>");
        // Each UPDATE returns to the level's fuel screen, which then shows the new value, here 28
        // psi.
        Do(host, "tap UPDATE", "28 psi");
        Do(host, "tap Accelerator Pedal Position Based Fueling", "<slider: 2>");
        Do(host, "type \"Accelerator Pedal Position Based Fueling\" 4", "<slider: 4>");
        Do(host, "tap UPDATE", "Power Level 2 Fuel Settings");
        Do(host, "tap Timing Fuel Setting", "<slider: 2>");
        Do(host, "type \"Timing Fuel Setting\" 5", "<slider: 5>");
        Do(host, "tap UPDATE", "Power Level 2 Fuel Settings");
        Do(host, "tap arrow_left_button.png", "[ POWER LEVEL 5 ]");
        // Reopening the same EDIT reads all three settings back from the module.
        var screen = Do(host, "tap EDIT#5", "28 psi");
        Assert.Contains("[ Accelerator Pedal Position Based Fueling ]" + Environment.NewLine + "4", screen);
        Assert.Contains("[ Timing Fuel Setting ]" + Environment.NewLine + "5", screen);
    }

    [Fact]
    public void AToggleReadsBackAndTheStatusTilesReadTheModule()
    {
        using var host = Start();
        Do(host, "tap Sway Bar", "[ DISABLED ] (selected)");
        Do(host, "tap ENABLED", "[ Update ]");
        Do(host, "tap Update", "[ Sway Bar ]");
        Do(host, "tap Sway Bar", "[ ENABLED ] (selected)");
        // Button Recall sets the module's four recall bits, which share one word, in one write.
        Do(host, "tap Back", "[ Button Recall ]");
        Do(host, "tap Button Recall", "[ DISABLED ] (selected)");
        Do(host, "tap ENABLED", "[ Update ]");
        // After Update the feature list returns, recognised by its Remote Start Duration and MORE
        // buttons.
        Do(host, "tap Update", "[ Remote Start Duration ]" + Environment.NewLine + "[ MORE ]");
        // The screen shows its last value until the module's is read; then the button is Back.
        Do(host, "tap Button Recall", "ENABLED" + Environment.NewLine + "[ Back ]");
        Do(host, "tap Back", "[ PW Status ]");
        // The module reads the pump wire with the engine running only.
        host.Send("rpm 0");
        // With the engine stopped, the status tile shows a message and no result.
        Do(host, "tap PW Status", "Engine must be running to detect pump status.");
        Do(host, "tap OK", "[ ECT Protect ]");
        Do(host, "tap ECT Protect", "ECT Protect is a default safety feature");
        Do(host, "tap OK", "[ Power Level ]");
        host.Send("rpm 800");
        // At 800 RPM the engine counts as running, so the pump status reads.
        Do(host, "tap Power Level", "[ PUMP WIRE STATUS ]");
        Do(host, "tap PUMP WIRE STATUS", "Pump tapped correctly.");
    }

    [Fact]
    public void FogHiBeamsOnAModuleWithoutDrlFeaturesReadsBackItsInvertedWrite()
    {
        using var host = Start("EZX", "[ Fog/Hi Beams ]");
        // The EZX home has no Power Level tile, so Start waits for this tile instead; the feature
        // reads ENABLED at first.
        Do(host, "tap Fog/Hi Beams", "[ ENABLED ] (selected)");
        Do(host, "tap DISABLED", "[ Update ]");
        Do(host, "tap Update", "[ Fog/Hi Beams ]" + Environment.NewLine + "[ MORE ]");
        // The reopened screen shows DISABLED, the value written, after the module's read-back.
        Assert.Contains("[ DISABLED ] (selected)", Do(host, "tap Fog/Hi Beams", "[ Back ]"));
    }

    [Fact]
    public void AWriteTheUnpoweredModuleDoesNotTakeIsReported()
    {
        using var host = Start();
        Do(host, "tap Gear Ratio", "[ CONTINUE ]");
        Do(host, "tap CONTINUE", "[ 3.73 ]");
        Do(host, "tap 3.73", "[ 4.10:1 ]");
        Do(host, "tap 4.10:1", "[ 4.10 ]");
        // The module is unpowered only after the ratio is picked, so the failure comes from the
        // write itself; the message gets 30 seconds.
        host.Send("key off");
        Do(host, "tap UPDATE AXLE GEAR RATIO", "Axle Ratio Modification Was Not Successful", 30);
    }
}
