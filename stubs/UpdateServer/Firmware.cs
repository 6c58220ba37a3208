// Stand-in for the update server's firmware store: the files it offers, one per kind, each built
// in the text format PhaserBootloaderLibrary's Image.Parse reads (a part letter and version line,
// "@address" lines, hex bytes, "q"). The app fills in the headers and CRCs; the module checks
// them and reports as its version the version word the image carries. The BLE chip's '.ble'
// (kind 'B') is the Nordic DFU package of PlxDevice.DfuTarget.
using System.Text;

namespace UpdateServer;

/// <summary>
/// A file the server offers: its path (the device state's key), kind (first letter of the image;
/// 'B' the BLE chip's DFU package, 'T' a text that is no image) and version.
/// </summary>
public record FirmwareFile(string Path, char Kind, int Version);

public static class Firmware
{
    /// <summary>
    /// What the server offers; the page installs those the device state shows older.
    /// </summary>
    public static List<FirmwareFile> Files { get; } = new()
    {
        new("/module.XMC", 'X', 7),
        new("/Aux/module.XMC", 'X', 5),
        new("/pulsar3.FPGA", 'F', 4),
        new("/module.CAL", 'E', 13),
        new("/module.PIC1", 'D', 6),
        new("/module.PIC2", 'd', 3),
        new("/module.ble", 'B', 2),
        new("/ReleaseNotes.txt", 'T', 1),
    };

    /// <summary>
    /// The file's bytes, built for its kind and version.
    /// </summary>
    public static byte[] Content(FirmwareFile file)
    {
        var text = new StringBuilder($"{file.Kind}{file.Version}.0.0\n");
        switch (file.Kind)
        {
            case 'X':
                // vector table (512 bytes), then the application: 12 header bytes the app fills,
                // the version word, code
                Segment(text, 0x08004000, Pattern(512, file.Version));
                Segment(text, 0x08004200, new byte[12].Concat(BitConverter.GetBytes(file.Version)).Concat(Pattern(240, file.Version)).ToArray());
                break;
            case 'F':
                Segment(text, 0x1000, BitConverter.GetBytes(file.Version).Concat(Pattern(252, file.Version)).ToArray());
                Segment(text, 0x2000, Pattern(256, file.Version + 1));
                break;
            case 'E':
                // header (the CRC at 36 and length at 40 are filled by the app), then the
                // calibration from 64: the version word first
                Segment(text, 0, Pattern(32, file.Version));
                Segment(text, 36, new byte[4]);
                Segment(text, 40, new byte[24]);
                Segment(text, 64, BitConverter.GetBytes(file.Version).Concat(Pattern(124, file.Version)).ToArray());
                break;
            case 'D':
            case 'd':
                // code (the version word first), then the 32-byte header the app fills and more code
                Segment(text, 0x3004, BitConverter.GetBytes(file.Version).Concat(Pattern(60, file.Version)).ToArray());
                Segment(text, 0x3330, new byte[32].Concat(Pattern(32, file.Version)).ToArray());
                break;
            case 'B':
                // the BLE chip's Nordic DFU package
                return PlxDevice.DfuTarget.Package(file.Version);
            default:
                return Encoding.UTF8.GetBytes("Release notes\nThis update improves the module's firmware, logic and calibration.\n");
        }
        text.Append("q\n");
        return Encoding.ASCII.GetBytes(text.ToString());
    }

    static byte[] Pattern(int count, int seed)
    {
        return Enumerable.Range(0, count).Select(i => (byte)(i * 7 + seed * 13)).ToArray();
    }

    static void Segment(StringBuilder text, uint address, byte[] data)
    {
        text.Append($"@{address:X8}\n");
        foreach (var line in data.Chunk(16))
        {
            text.Append(string.Join(" ", line.Select(b => b.ToString("X2")))).Append('\n');
        }
    }
}
