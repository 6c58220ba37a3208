// Stand-in data for the PLX module's template memory: the module of a real vehicle holds a template
// (its feature list, with EEPROM addresses and command ids) that the app reads at connection.
// DeviceTemplate.xml (copied next to the program) holds that template as the app parses it, and
// the words the template points at (the command ids of its "interfaces" entries, start values).
// LoadInto packs the template the way the module keeps it: an 8-byte big-endian header
// {u16 total size including the header, u16 version, u32 CRC-32 of the body} followed by the
// body, the template XML compressed as LZMA-alone (5 property bytes, u64 LE length, stream).
// The LZMA encoder and CRC-32 come from NuGet SharpCompress and System.IO.Hashing.
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using System.IO.Hashing;
using CANDeviceLibrary;
using SharpCompress.Compressors.LZMA;

namespace PlxDevice;

public static class DeviceTemplate
{
    public static string DataFile => Path.Combine(AppContext.BaseDirectory, "DeviceTemplate.xml");

    /// <summary>
    /// Loads the template of the module sold with the given brand of the app: DeviceTemplate.&lt;brand&gt;.xml
    /// where there is one, else DeviceTemplate.xml.
    /// </summary>
    public static void LoadInto(PcpModule module, string brand = null)
    {
        string brandFile = Path.Combine(AppContext.BaseDirectory, $"DeviceTemplate.{brand}.xml");
        var data = XDocument.Load(brand != null && File.Exists(brandFile) ? brandFile : DataFile).Root!;
        var template = data.Element("Template")!;
        module.SetMemory(Phaser_Types.ext.Template, 0, Pack(template));

        // Word addresses are given in bytes, as the template gives them; memory takes word indexes.
        foreach (var word in data.Elements("Word"))
        {
            var extension = Enum.Parse<Phaser_Types.ext>((string)word.Attribute("ext")!);
            uint address = uint.Parse((string)word.Attribute("address")!, NumberStyles.HexNumber) / 4;
            byte[] value = word.Attribute("float") is { } real
                ? BitConverter.GetBytes(float.Parse(real.Value, CultureInfo.InvariantCulture))
                : BitConverter.GetBytes(int.Parse((string)word.Attribute("int")!, CultureInfo.InvariantCulture));
            module.SetMemory(extension, address, value);
            if (extension == Phaser_Types.ext.WiFi_Socket)
            {
                module.SettingDefaults[address] = value;
            }
        }
    }

    static byte[] Pack(XElement template)
    {
        byte[] xml = Encoding.UTF8.GetBytes(template.ToString());
        var stream = new MemoryStream();
        byte[] properties;
        using (var lzma = new LzmaStream(new LzmaEncoderProperties(), false, stream))
        {
            lzma.Write(xml, 0, xml.Length);
            properties = lzma.Properties;
        }
        byte[] body = [.. properties, .. BitConverter.GetBytes((long)xml.Length), .. stream.ToArray()];
        uint crc = Crc32.HashToUInt32(body);

        var version = (string?)template.Attribute("Version") ?? (string)template.Element("Version")!;
        var header = new byte[8];
        BinaryPrimitives.WriteUInt16BigEndian(header, (ushort)(body.Length + header.Length));
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(2), ushort.Parse(version, CultureInfo.InvariantCulture));
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(4), crc);
        return [.. header, .. body];
    }
}
