// The host example's console: starts the app (AppHost) and runs its UI thread, printing the
// page's visible text whenever it changes and taking typed (or piped) commands:
//   tap <text>            tap the button (or tappable element, list row) showing <text>;
//                         a picture shows (and is tapped) by its file name, a switch as "switch"
//   tap <text>#<n>        tap the n-th (1-based, in screen order) of the elements showing <text>
//   type <entry> <text>   type <text> into the entry whose placeholder is <entry>, or the one
//                         shown after the text <entry> ("..." for spaces); the same for a picker
//                         (by its title or the text before it: <text> is the item to select) and a
//                         slider (the text before it: <text> is the value)
//   rpm <n>               the engine's RPM (0: the engine is off)
//   key on|off            the vehicle's key (which powers the PLX module)
//   speed <km/h>          the vehicle's speed
//   brake on|off          the brake pedal (pressed, it ends a manual DPF regen)
//   gps <km/h>|off        the phone's GPS speed over ground (off: no fix); by default the GPS
//                         follows the vehicle's speed
//   wait <seconds>        let the app run
//   show                  print the page again
//   quit                  end (so does the end of piped input)
// Options: --data <folder>  where the app's data lives (default: a new folder, i.e. a new user);
//          --no-device      no PLX device in range;
//          --aux            the PLX has an aux station;
//          --brand <name>   the brand the app is built for (one of App.BrandTypes: EZX, PulsarXT,
//                           COMP, APRPCU, EZ, DINANPCU; default PulsarXT); the PLX device holds
//                           that brand's template.
using System.Collections.Concurrent;
using System.Diagnostics;
using Host;
using Platform;

string dataFolder = Path.Combine(Path.GetTempPath(), "plx-host-" + Guid.NewGuid().ToString("N"));
bool deviceInRange = true;
bool hasAux = false;
string brand = "PulsarXT";
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--data":
            dataFolder = Path.GetFullPath(args[++i]);
            break;
        case "--no-device":
            deviceInRange = false;
            break;
        case "--aux":
            hasAux = true;
            break;
        case "--brand" when i + 1 < args.Length && Enum.IsDefined(typeof(ParallaxMAUI.App.BrandTypes), args[i + 1]):
            brand = args[++i];
            break;
        default:
            Console.Error.WriteLine("usage: Host [--data <folder>] [--no-device] [--aux] [--brand EZX|PulsarXT|COMP|APRPCU|EZ|DINANPCU]");
            return 2;
    }
}

Console.WriteLine($"app data: {dataFolder}; PLX device {(deviceInRange ? "in range" : "not in range")}; brand {brand}");
var host = AppHost.Start(dataFolder, deviceInRange, brand, hasAux);

var commands = new BlockingCollection<string>();
new Thread(() =>
{
    for (string? line; (line = Console.ReadLine()) != null;)
        commands.Add(line);
    commands.CompleteAdding();
}) { IsBackground = true }.Start();

string? printed = null;
var clock = Stopwatch.StartNew();

// Runs the app for the given time; a screen is printed once it has stayed the same for 300 ms.
void Watch(TimeSpan time, bool untilSettled = false)
{
    var end = clock.Elapsed + time;
    string last = host.Screen();
    var since = clock.Elapsed;
    while (clock.Elapsed < end)
    {
        host.Pump(TimeSpan.FromMilliseconds(20));
        string screen = host.Screen();
        if (screen != last)
        {
            last = screen;
            since = clock.Elapsed;
        }
        if (clock.Elapsed - since >= TimeSpan.FromMilliseconds(300))
        {
            if (last != printed)
                Print(last);
            if (untilSettled)
                return;
        }
    }
    if (last != printed)
        Print(last);
}

void Print(string screen)
{
    Console.WriteLine("----- screen -----");
    Console.WriteLine(screen);
    Console.WriteLine("------------------");
    printed = screen;
}

Watch(TimeSpan.FromSeconds(3), untilSettled: true);
while (!commands.IsCompleted)
{
    if (!commands.TryTake(out var line))
    {
        Watch(TimeSpan.FromMilliseconds(100));
        continue;
    }
    if (Console.IsInputRedirected)
        Console.WriteLine("> " + line);
    var (verb, rest) = Split(line);
    string? error = null;
    switch (verb)
    {
        case "":
            continue;
        case "tap":
            error = host.Tap(rest);
            break;
        case "type":
            var (entry, text) = Split(rest);
            error = host.Type(entry.Trim('"'), text);
            break;
        case "rpm":
            host.Vehicle.EngineRpm = int.Parse(rest);
            break;
        case "key" when rest is "on" or "off":
            host.Vehicle.KeyOn = rest == "on";
            break;
        case "speed":
            host.Vehicle.VehicleSpeed = int.Parse(rest);
            break;
        case "brake" when rest is "on" or "off":
            host.Vehicle.BrakePressed = rest == "on";
            break;
        case "gps":
            double gps = rest == "off" ? 0 : double.Parse(rest, System.Globalization.CultureInfo.InvariantCulture);
            StandIns.GpsSpeed = rest == "off" ? null : () => gps / 3.6;
            break;
        case "wait":
            Watch(TimeSpan.FromSeconds(double.Parse(rest, System.Globalization.CultureInfo.InvariantCulture)));
            continue;
        case "show":
            Print(host.Screen());
            continue;
        case "quit":
            return 0;
        default:
            error = "commands: tap <text>[#<n>] | type <entry|picker|slider> <text> | rpm <n> | key on|off | speed <km/h> | gps <km/h>|off | wait <seconds> | show | quit";
            break;
    }
    if (error != null)
        Console.WriteLine("! " + error);
    Watch(TimeSpan.FromSeconds(3), untilSettled: true);
}
return 0;

// Splits off the first word, or the first "quoted words".
static (string First, string Others) Split(string line)
{
    line = line.Trim();
    int end = line.StartsWith('"') ? line.IndexOf('"', 1) + 1 : line.IndexOf(' ');
    if (end <= 0)
        return (line, "");
    return (line[..end], line[end..].Trim());
}
