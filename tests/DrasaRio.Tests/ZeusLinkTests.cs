using System.Buffers.Binary;
using System.Text;
using DrasaRio.Models;
using DrasaRio.Services;
using PlxDevice;
using Shiny.BluetoothLE;
using Xunit;

namespace DrasaRio.Tests;

// The ZEUS gauge link and the vehicle classes over BleCentral and the stand-in ZEUS on the radio.
public class ZeusLinkTests : IDisposable
{
    readonly BleCentral central = new() { BleManager = new BleManager(), InitialScanDelay = 200 };
    readonly ZeusPeripheral zeusLink = new();
    readonly ZeusDevice zeus;

    public ZeusLinkTests()
    {
        BleRadio.Clear();
        BleRadio.PutInRange(zeusLink, -55);
        central.Initialize(new ZeusUUIDValues());
        var until = DateTime.UtcNow.AddSeconds(3);
        // A constructor cannot await, so the connection is awaited synchronously. A null device
        // after the 3 s window fails the test before its body runs.
        Assert.NotNull(central.GetConnectedDevice(null, _ => DateTime.UtcNow < until).GetAwaiter().GetResult());
        zeus = new ZeusDevice(central);
    }

    public void Dispose()
    {
        central.Disconnect(true);
        BleRadio.Clear();
    }

    /// <summary>
    /// Startup list used by the tests: Setup puts gauge 0 on an OBD PID, and Running polls only the
    /// Speedometer (request 0x7E0, reply 0x7E8, PID 0x0D).
    /// </summary>
    static Task Setup(Func<int, int, float, int, Task> obd, Func<int, int, int, int, float, Task> analog) => obd(0, 1, 0f, 0);

    static async Task Running(Func<string, uint, uint, byte, byte, float, float, int, int, Task> pid, Func<int, Task> port) =>
        await pid("Speedometer", 0x7E0, 0x7E8, 0x0D, 1, 1f, 0f, 0, 0);

    [Fact]
    public async Task Identify_ReadsTheSerial_AndAGaugeModeSetIsReadBack()
    {
        Assert.Equal("Zeus Link:10023", await zeus.Identify());

        Assert.True(await zeus.SetGaugeMode(ZeusMessage.GaugeIndexes.Temperature, ZeusMessage.GaugeModes.SetInput));

        // Index 3 is the Temperature gauge. Its mode reads back as SetInput, with name Coolant
        // Temperature and preset Stock.
        var gauge = (await zeus.ReadGaugeCalibrations())[3];
        Assert.Equal(("Coolant Temperature", ZeusMessage.GaugeModes.SetInput, "Stock"), (gauge.Name, gauge.Mode, gauge.PresetName));
    }

    [Fact]
    public async Task LiveData_ShowsTheVehiclesSpeedOnTheSpeedometer()
    {
        zeusLink.Vehicle.VehicleSpeed = 88;
        var speeds = new List<float>();

        // Callbacks can run off the test thread, so the list is locked. Only Speedo frames are
        // kept.
        await zeus.StartLiveData(data => { if (data.GaugeIndex == ZeusMessage.GaugeIndexes.Speedo) lock (speeds) speeds.Add(data.InputValue); });
        await Task.Delay(600);
        await zeus.StopLiveData();

        Assert.NotEmpty(speeds);
        Assert.All(speeds, speed => Assert.Equal(88, speed));
    }

    [Fact]
    public async Task SaeVehicle_ReadsTheVinOverCan_AndWritesAStartupListThatComparesIt()
    {
        var sae = new SAEVehicle(central);

        Assert.Equal("1M8GDM9AXKP042788", await sae.Identify(zeus));

        await zeus.SendStartupConfiguration(sae, Setup, Running);
        Assert.True(zeusLink.RunAtStartup);
        // The written list must compare the VIN: some CompareAndJump command holds it as ASCII
        // from byte 17 to its end.
        Assert.Contains(zeusLink.Flash, command => command[0] == (byte)ZeusEsp32Message.CommandTypes.CompareAndJump &&
            Encoding.ASCII.GetString(command, 17, command.Length - 17) == "1M8GDM9AXKP042788");
    }

    [Fact]
    public async Task ALineTheControllerDoesNotKnow_ComesBackAsAnError_AndAStartupListThatCannotBeMadeThrows()
    {
        var reply = await zeus.SendReceiveAsync(new ZeusMessage() { RawStringData = "bogus" }, 500);
        Assert.StartsWith("Unknown command", reply.Error);

        // The gauge list names a value the Pritatia EFI does not send.
        var pritatia = new PritatiaVehicle(central);
        await Assert.ThrowsAnyAsync<Exception>(() => zeus.SendStartupConfiguration(pritatia, Setup,
            (pid, port) => pid("Fuel Level", 0x7E0, 0x7E8, 0x2F, 1, 1f, 0f, 2, 0)));
        // A list that fails to build must leave the device not set to run a list at start-up.
        Assert.False(zeusLink.RunAtStartup);
    }

    [Fact]
    public async Task SaeVehicle_WithoutAnOemVehicle_ChecksThePidAsGiven()
    {
        // This SAEVehicle is never identified, so it has no OEM vehicle. The test opens the block
        // CAN itself, then expects 1 for the Tachometer check.
        await zeus.OpenBlockCAN(true);

        Assert.Equal(1, await new SAEVehicle(central).VerifyVehicleHasPid("Tachometer", 0x7E0, 0x7E8, 0x01, new byte[] { 0x00, 0x0C }));
    }

    [Fact]
    public async Task PritatiaVehicle_HandsTheControllersCanValuesToOnData()
    {
        var pritatia = new PritatiaVehicle(central);
        var tachometer = pritatia.PritatiaPIDs.First(p => p.Name == "Tachometer");
        zeusLink.Broadcasts[503321077] = new byte[8];
        // Two frames are broadcast: eight zero bytes on 503321077, and a Tachometer frame whose
        // bytes 09 60, read big-endian, give 0x0960 = 2400, the value asserted below.
        zeusLink.Broadcasts[tachometer.GetCANID(pritatia.ConnectedPritatiaType)] = new byte[] { 0x00, 0x00, 0x09, 0x60, 0, 0, 0, 0 };
        Assert.Equal("PritatiaDevice", await pritatia.Identify(zeus));
        var values = new List<ZeusDevice.ZeusPID>();

        await pritatia.StartCANDaqing(null, pid => { lock (values) values.Add(pid); return Task.CompletedTask; });
        await Task.Delay(300);
        await pritatia.StopCANDaqing();

        Assert.NotEmpty(values);
        Assert.All(values, pid => Assert.Equal(("Tachometer", 2400f), (pid.ID, pid.InputValue)));
    }

    [Fact]
    public async Task AmpereEVVehicle_ReadsTheSpeedometerFromItsOwnFrame()
    {
        var ampere = await AmpereEVVehicle.Identify("1G1FZ6S02L4100000", zeus);
        var commands = new List<ZeusEsp32Message>();

        // From index 0 the override adds four commands and returns 4 as the next index. The second
        // command listens on frame 0x323.
        Assert.Equal((true, (byte)4), await ampere.OverrideStartupPidConfiguration(commands, 0, "Speedometer", 0));

        Assert.Equal(0x323u, commands[1].RxCANId);
        Assert.Equal("$GDS0, ,%f, \r\n", Encoding.ASCII.GetString(commands[3].CommandData));
    }
}
