using System.Diagnostics;
using System.Text;
using System.Xml.Linq;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using Xunit;

namespace App.Tests;

/// <summary>
/// Runs the host example (stubs/Host) as a user would: in its own process, with commands typed into
/// it and the screens it prints read back. Each session has its own app data folder.
/// </summary>
sealed class HostSession : IDisposable
{
    readonly Process _process;
    readonly StringBuilder _output = new();
    int _mark;

    public HostSession(string dataFolder, bool deviceInRange = true, params string[] options)
    {
        DataFolder = dataFolder;
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
        start.ArgumentList.Add("--data");
        start.ArgumentList.Add(dataFolder);
        if (!deviceInRange)
            start.ArgumentList.Add("--no-device");
        foreach (var option in options)
            start.ArgumentList.Add(option);
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) => Append(e.Data);
        _process.ErrorDataReceived += (_, e) => Append(e.Data);
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public string DataFolder { get; }

    public static string NewDataFolder() => Path.Combine(Path.GetTempPath(), "app-tests", Guid.NewGuid().ToString("N"));

    /// <summary>Types a command; only what the host prints after it counts for Expect.</summary>
    public void Send(string command)
    {
        lock (_output)
            _mark = _output.Length;
        _process.StandardInput.WriteLine(command);
    }

    /// <summary>Waits for a printed screen showing <paramref name="text"/> and returns that screen.</summary>
    public string Expect(string text, int seconds = 20)
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            string output;
            lock (_output)
                output = _output.ToString(_mark, _output.Length - _mark);
            int at = output.IndexOf(text, StringComparison.Ordinal);
            if (at >= 0)
            {
                int from = output.LastIndexOf("----- screen -----", at, StringComparison.Ordinal);
                int to = output.IndexOf("------------------", at, StringComparison.Ordinal);
                if (to >= 0 || _process.HasExited)
                    return output[Math.Max(from, 0)..(to >= 0 ? to : output.Length)];
            }
            if (output.Contains("\n! ") || _process.HasExited || clock.Elapsed.TotalSeconds > seconds)
                Assert.Fail($"The host showed no \"{text}\". It printed:\n{output}");
            Thread.Sleep(50);
        }
    }

    public void Dispose()
    {
        if (!_process.HasExited)
        {
            _process.StandardInput.WriteLine("quit");
            if (!_process.WaitForExit(10000))
                _process.Kill(true);
        }
        _process.WaitForExit();
        Directory.Delete(DataFolder, true);
    }

    void Append(string? line)
    {
        if (line != null)
            lock (_output)
                _output.AppendLine(line);
    }

    /// <summary>
    /// Reads or writes the app's data in <paramref name="dataFolder"/> through the same platform
    /// stand-ins the host uses (Preferences, FileSystem).
    /// </summary>
    public static void InAppData(string dataFolder, Action action)
    {
        // The stand-ins are one per process, and the test classes run at the same time.
        lock (InAppDataLock)
        {
            var context = SynchronizationContext.Current;
            Platform.StandIns.Install(dataFolder, Host.AppHost.PackageFolder);
            SynchronizationContext.SetSynchronizationContext(context);
            action();
        }
    }

    static readonly object InAppDataLock = new();

    /// <summary>
    /// What an earlier run that connected to the stand-in PLX leaves: the licence accepted, the
    /// device's name, the app version, and the template it read then (one version older than the
    /// device's now, so that this start reads the device's template again). An app version other
    /// than this one's stands for an app upgraded since.
    /// </summary>
    public static string ReturningUser(string? appVersion = null)
    {
        string dataFolder = NewDataFolder();
        InAppData(dataFolder, () =>
        {
            Preferences.Set("LicenseAccepted", true);
            Preferences.Set("SavedDeviceName", "PLX11241966");
            Preferences.Set("AppVersion", appVersion ?? AppInfo.Version.ToString());
            var template = XDocument.Load(PlxDevice.DeviceTemplate.DataFile).Root!.Element("Template")!;
            template.SetAttributeValue("Version", (int)template.Attribute("Version")! - 1);
            template.Save(Path.Combine(FileSystem.AppDataDirectory, "parallax_template.xml"));
        });
        return dataFolder;
    }
}
