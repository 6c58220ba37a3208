using Xunit;

namespace App.Tests;

/// <summary>
/// The auto tire-size wizard, from the program's start in the host example: the vehicle's
/// speed comes from the stand-in vehicle's speed PID, the GPS speed from the phone's GPS stand-in.
/// </summary>
public class TireWizardJobTests
{
    static HostSession OpenWizard(int vehicleKmh)
    {
        var host = new HostSession(HostSession.ReturningUser());
        host.Expect("[ Tire Size ]");
        host.Send($"speed {vehicleKmh}");
        host.Send("tap MORE");
        host.Send("tap TIRE OPTIONS");
        host.Send("tap TIRE SIZE WIZARD");
        host.Expect("[ START CALIBRATION ]");
        host.Send("tap START CALIBRATION");
        host.Expect("After hitting OK drive at least 25MPH");
        return host;
    }

    [Fact]
    public void WizardComputesTheSizeFromVehicleAndGpsSpeedsAndWritesIt()
    {
        // 64 km/h reads 40 MPH; the GPS moves at 66 km/h (41.01 MPH): 2.525 % faster.
        using var host = OpenWizard(64);
        host.Send("gps 66");
        host.Send("tap OK");
        Assert.Contains("-2.525%", host.Expect("After hitting OK the button below will change", 60));
        host.Send("tap OK");
        host.Send("tap WRITE TIRE SIZE");
        host.Send("tap Yes");
        host.Expect("Stop the vehicle in a safe location");
        host.Send("tap OK");
        host.Expect("Modification Was Successful");
        host.Send("tap OK");
        host.Send("tap HOME");
        host.Send("tap Tire Size");
        // 33.0 in read at the start, times 1.02525.
        host.Expect("33.8 in");
    }

    [Fact]
    public void BelowTheMinimumSpeedTheWizardWaitsAndCancelReturns()
    {
        using var host = OpenWizard(30);
        host.Send("tap OK");
        host.Expect("Waiting for minimum vehicle speed of 25 MPH");
        host.Send("tap CANCEL");
        Assert.DoesNotContain("Waiting for", host.Expect("[ START CALIBRATION ]"));
    }
}
