// The host example's console: starts the app (AppHost) and runs its UI thread, printing the
// page's visible text whenever it changes and taking typed (or piped) commands:
//   tap <text>            tap the button (or tappable element, list row) showing <text>;
//                         a picture shows (and is tapped) by its file name, a switch as "switch"
//   type <entry> <text>   type <text> into the entry whose placeholder is <entry>, or the one
//                         shown after the text <entry> ("..." for spaces)
//   wait <seconds>        let the app run
//   show                  print the page again
//   quit                  end (so does the end of piped input)
// Options: --data <folder>  where the app's data lives (default: a new folder, i.e. a new user);
//          --no-device      no PLX device in range.
//          --aux            the PLX has an aux station.
using System.Collections.Concurrent;
using System.Diagnostics;
using Host;

string dataFolder = Path.Combine(Path.GetTempPath(), "plx-host-" + Guid.NewGuid().ToString("N"));
bool deviceInRange = true;
bool hasAux = false;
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
        default:
            Console.Error.WriteLine("usage: Host [--data <folder>] [--no-device] [--aux]");
            return 2;
    }
}

Console.WriteLine($"app data: {dataFolder}; PLX device {(deviceInRange ? "in range" : "not in range")}");
var host = AppHost.Start(dataFolder, deviceInRange, hasAux);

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
        case "wait":
            Watch(TimeSpan.FromSeconds(double.Parse(rest, System.Globalization.CultureInfo.InvariantCulture)));
            continue;
        case "show":
            Print(host.Screen());
            continue;
        case "quit":
            return 0;
        default:
            error = "commands: tap <text> | type <entry> <text> | wait <seconds> | show | quit";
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
