// The library example: a console program that, as a caller of DrasaRio and PhaserBootloaderLibrary
// would, runs the calls no screen of the app reaches and prints each result. It puts the stand-in
// ZEUS gauge link and PLX module (stubs/PlxDevice) in range of the in-process radio
// (stubs/Shiny.BluetoothLE) and connects BleCentral to them:
//   - ZEUS: Identify, gauge settings read / set / read back / save, a gauge's input, live data,
//     the SAE VIN read and PID check, the start-up command lists of the vehicle classes written
//     to the device (SAE with its GM overrides, AmpereEV, Pritatia, SensorOnly, Demo), Pritatia's
//     CAN data; MockQuickFeatures, SecurityCryptography (seed to key) and the bit fields.
//   - PLX through PCPDevice: PhaserBootloader PingDevice, VerifyEeprom, Upload + Image.SaveToFile,
//     WaitForReboot across a key off / on, ResetFPGA.
// Run: dotnet run --project stubs/LibraryExample
using System.Buffers.Binary;
using System.Text;
using CANDeviceLibrary;
using DrasaRio.Interfaces;
using DrasaRio.Models;
using DrasaRio.Services;
using PhaserBootloaderLibrary;
using PlxDevice;
using Shiny.BluetoothLE;
using static CANDeviceLibrary.Phaser_Types;
using Image = PhaserBootloaderLibrary.Image;

// The libraries' own console logging is left out; the results go to the console as it was.
var console = Console.Out;
Console.SetOut(TextWriter.Null);
var zeusLink = new ZeusPeripheral();
var plx = new PlxPeripheral();
BleRadio.PutInRange(zeusLink, -55);
BleRadio.PutInRange(plx, -50);

static async Task<IPeripheral> Connect(BleCentral central, IUUIDValues uuids)
{
    central.BleManager = new BleManager();
    await central.Initialize(uuids);
    var until = DateTime.UtcNow.AddSeconds(10);
    return await central.GetConnectedDevice(null, _ => DateTime.UtcNow < until);
}

static string Hex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", " ");

// ZEUS gauge link
var central = BleCentral.Instance;
console.WriteLine($"Connected to {(await Connect(central, new ZeusUUIDValues()))?.Name}");
var zeus = new ZeusDevice(central);
console.WriteLine($"ZeusDevice.Identify: {await zeus.Identify()} (software {zeus.SoftwareVersion}.{zeus.SoftwareRevision}.{zeus.SoftwareFix}.{zeus.SoftwareSubFix}, ESP32 {zeus.EspFirmwareVersion})");
void PrintGauge(ZeusDevice.ZeusGaugeCalibration gauge) =>
    console.WriteLine($"  gauge {(int)gauge.GaugeIndex} {gauge.Name}: mode {gauge.Mode}, map {gauge.MapInput(0)} -> {gauge.MapOutput(0)} .. {gauge.MapInput(gauge.MapSize - 1)} -> {gauge.MapOutput(gauge.MapSize - 1)}, preset {gauge.PresetNumber} {gauge.PresetName}");
console.WriteLine("ReadGaugeCalibrations:");
(await zeus.ReadGaugeCalibrations()).ForEach(PrintGauge);
console.WriteLine($"SetGaugeMode(Temperature, SetInput): {await zeus.SetGaugeMode(ZeusMessage.GaugeIndexes.Temperature, ZeusMessage.GaugeModes.SetInput)}");
console.WriteLine("ReadGaugeCalibrations after the change:");
PrintGauge((await zeus.ReadGaugeCalibrations())[(int)ZeusMessage.GaugeIndexes.Temperature]);
console.WriteLine($"SaveDeviceCalibration: {await zeus.SaveDeviceCalibration()}");
await zeus.SendDataToGauge(new ZeusDevice.ZeusPID() { ID = "3", InputValue = 90 }, pid => console.WriteLine($"SendDataToGauge: {pid}"));

zeusLink.Vehicle.VehicleSpeed = 88;
zeusLink.Vehicle.EngineRpm = 2400;
var live = new Dictionary<ZeusMessage.GaugeIndexes, ZeusDevice.ZeusGaugeData>();
await zeus.StartLiveData(data => { lock (live) live[data.GaugeIndex] = data; });
await Task.Delay(800);
await zeus.StopLiveData();
console.WriteLine("StartLiveData / StopLiveData, last values:");
foreach (var (index, data) in live.OrderBy(l => l.Key))
    console.WriteLine($"  {index}: ok {data.InputOK}, input {data.InputValue}, output {data.OutputValue}");

var sae = SAEVehicle.Instance;
console.WriteLine($"SAEVehicle.Identify (VIN over CAN): {await sae.Identify(zeus)}");
await zeus.VerifyVehicleHasPidSetup(sae);
console.WriteLine($"VerifyVehicleHasPid(Tachometer, 01 00 0C): {await zeus.VerifyVehicleHasPid(sae, "Tachometer", 0x7E0, 0x7E8, 0x01, new byte[] { 0x00, 0x0C })}");
console.WriteLine($"VerifyVehicleHasPid(Voltage): {await zeus.VerifyVehicleHasPid(sae, "Voltage", 0x7E0, 0x7E8, 0x01, new byte[] { 0x00, 0x42 })}");
await zeus.VerifyVehicleHasPidTeardown(sae);

// Gauges 0 and 1 on OBD PIDs, gauge 4 on an analog input; the running part polls the PIDs.
Func<Func<int, int, float, int, Task>, Func<int, int, int, int, float, Task>, Task> setup = async (obd, analog) =>
{
    await obd(0, 1, 0f, 0);
    await obd(1, 1, 0f, 1);
    await analog(4, 2, 1, 1, 0f);
};
Func<Func<string, uint, uint, byte, byte, float, float, int, int, Task>, Func<int, Task>, Task> running = async (pid, port) =>
{
    await pid("Speedometer", 0x7E0, 0x7E8, 0x0D, 1, 0.621371f, 0f, 0, 0);
    await pid("Tachometer", 0x7E0, 0x7E8, 0x0C, 2, 0.25f, 0f, 1, 0);
    await pid("Oil Pressure", 0x7E0, 0x7E8, 0x00, 2, 1f, 0f, 5, 0);
    await port(4);
};
async Task WriteStartupList(string name, IVehicle vehicle)
{
    await zeus.SendStartupConfiguration(vehicle, setup, running);
    console.WriteLine($"SendStartupConfiguration({name}): the device's flash holds {zeusLink.Flash.Count} commands, run at start-up {zeusLink.RunAtStartup}");
}
await WriteStartupList("SAE with GM overrides", sae);

var ampereList = new List<ZeusEsp32Message>();
var ampere = await AmpereEVVehicle.Identify("1G1FZ6S02L4100000", zeus);
var (ampereOk, ampereNext) = await ampere.OverrideStartupPidConfiguration(ampereList, 0, "Speedometer", 0);
console.WriteLine($"AmpereEVVehicle.OverrideStartupPidConfiguration(Speedometer): {ampereOk}, {ampereNext} commands, sends \"{Encoding.ASCII.GetString(ampereList.Last().CommandData).TrimEnd()}\"");

// A Pritatia EFI on the bus: its status frame and its RPM (Tachometer) frame, raw value big-endian.
var pritatia = new PritatiaVehicle(central);
var tachometerId = pritatia.PritatiaPIDs.First(p => p.Name == "Tachometer").GetCANID(pritatia.ConnectedPritatiaType);
zeusLink.Broadcasts[503321077] = new byte[8];
zeusLink.Broadcasts[tachometerId] = new byte[] { 0x00, 0x00, 0x09, 0x60, 0, 0, 0, 0 };
console.WriteLine($"PritatiaVehicle.Identify: {await pritatia.Identify(zeus)}");
await WriteStartupList("Pritatia", pritatia);
var pritatiaData = new List<ZeusDevice.ZeusPID>();
await pritatia.StartCANDaqing(null, pid => { lock (pritatiaData) pritatiaData.Add(pid); return Task.CompletedTask; });
await Task.Delay(300);
await pritatia.StopCANDaqing();
console.WriteLine($"PritatiaVehicle.StartCANDaqing: {pritatiaData.Count} values, last {pritatiaData.LastOrDefault()}");
zeusLink.Broadcasts.Clear();

await WriteStartupList("SensorOnly", SensorOnlyVehicle.Instance);
await WriteStartupList("Demo", DemoVehicle.Instance);
central.Disconnect(true);

// MockQuickFeatures, SecurityCryptography, bit fields
var quickFeatures = new MockQuickFeatures();
console.WriteLine($"MockQuickFeatures.ScanForDevice: {(await quickFeatures.ScanForDevice(_ => true))?.Name}");
console.WriteLine($"MockQuickFeatures.GetItemsAsync: {string.Join(", ", (await quickFeatures.GetItemsAsync(_ => true)).Select(i => i.Text))}");
await quickFeatures.GetTirePressure(_ => true, p => console.WriteLine($"MockQuickFeatures.GetTirePressure: front {p.Front}, rear {p.Rear}"));

byte[] secret = Encoding.ASCII.GetBytes("example16byteKey");
byte[] seed = Convert.FromHexString("0123456789ABCDEF0F1E2D3C4B5A6978");
byte[] key = SecurityCryptography.Encrypt(secret, seed);
console.WriteLine($"SecurityCryptography: seed {Hex(seed)} -> key {Hex(key)} (decrypts back: {SecurityCryptography.Decrypt(secret, key).SequenceEqual(seed)}; Test() {SecurityCryptography.Test()})");

var canId = new PritatiaVehicle.PritatiaCANID() { Command = 1, TargetId = 7, TargetSerial = 1, SourceId = 2, SourceSerial = 501 };
uint canIdValue = canId.ToUInt32();
console.WriteLine($"BitFieldExtentions: PritatiaCANID -> 0x{canIdValue:X8} = {canId.ToBinaryString()}; back: target serial {BitFieldExtentions.CreateBitField<PritatiaVehicle.PritatiaCANID>(canIdValue).TargetSerial}, source serial {BitFieldExtentions.CreateBitField<PritatiaVehicle.PritatiaCANID>(canIdValue).SourceSerial}");

// PhaserBootloader on the PLX module through PCPDevice, set up as the app sets it up
var plxCentral = new BleCentral() { ProximityScanDistance = -60 };
console.WriteLine($"Connected to {(await Connect(plxCentral, new ParallaxUUIDValues()))?.Name}");
var xt = new ParallaxDevice(plxCentral);
var pcp = new PCPDevice();
pcp.ClearTxAddresses();
pcp.ClearRxAddresses();
pcp.AddTxAddress((uint)xt.MainIDs[(int)PCPDevice.AddressIndex.Request]);
pcp.AddTxAddress((uint)xt.AuxIDs[(int)PCPDevice.AddressIndex.Request]);
pcp.AddRxAddress((uint)xt.MainIDs[(int)PCPDevice.AddressIndex.Response]);
pcp.AddRxAddress((uint)xt.AuxIDs[(int)PCPDevice.AddressIndex.Response]);
await pcp.InitializeAsync("", xt, null);
var bootloader = new PhaserBootloader(pcp);

console.WriteLine($"PingDevice: {await bootloader.PingDevice()}");
console.WriteLine($"VerifyEeprom: {await bootloader.VerifyEeprom(m => console.WriteLine($"  {m}"))}");
int word = await pcp.UploadInt(ext.EEPROM, 0x20);
await pcp.Download(ext.EEPROM, 0x20, word ^ 0xFF);
console.WriteLine($"Calibration byte at 128 changed from 0x{word & 0xFF:X2} to 0x{(word ^ 0xFF) & 0xFF:X2}");
console.WriteLine($"VerifyEeprom: {await bootloader.VerifyEeprom(m => console.WriteLine($"  {m}"))}");
await pcp.Download(ext.EEPROM, 0x20, word);

var image = new Image(new EEPROM(true), (byte)'E') { Version = "12" };
console.WriteLine($"Upload(calibration image): {await bootloader.Upload(image)}, {image.SegmentList.Count} segment(s), {image.TotalSize} bytes, CRC-32 0x{image.Checksum:X8}");
string file = Path.Combine(Path.GetTempPath(), "plx-calibration.txt");
console.WriteLine($"Image.SaveToFile({file}): {image.SaveToFile(File.Create(file))}, {File.ReadLines(file).Count()} lines, first: {string.Join(" | ", File.ReadLines(file).Take(3))}");

var started = DateTime.UtcNow;
var reboot = bootloader.WaitForReboot();
await Task.Delay(1500);
plx.Module.IgnitionOn = false;
console.WriteLine("Key off");
await Task.Delay(2500);
plx.Module.IgnitionOn = true;
console.WriteLine("Key on");
await reboot;
console.WriteLine($"WaitForReboot returned after {(DateTime.UtcNow - started).TotalSeconds:0.0} s");
console.WriteLine($"ResetFPGA: {await bootloader.ResetFPGA()}");
plxCentral.Disconnect(true);
