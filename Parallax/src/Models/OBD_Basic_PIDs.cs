/*
 * Loads a table of PID entries, grouped by name, from an XML resource and can serialize such a
 * table back to a file. Parse builds the Group and PID object tree, then links each PID back to
 * its owning Group, a link kept out of both XML and JSON. The PID, ValueAttribute and IDAttribute
 * getters turn the attribute strings into bytes and numbers only when they are read, so bad text
 * fails at first use rather than at load. PIDList collects the PIDs of one group for display and
 * depends on that Group link being set.
 */
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using System.Text.Json.Serialization;
using Microsoft.Maui.ApplicationModel;
using Parallax.Helpers;
using DrasaRio.Models;
using System.ComponentModel;

namespace Parallax.Models
{
    [XmlRoot("OBD_Basic_PIDs")]
    public class OBD_Basic_PIDs
    {
        [XmlElement(ElementName = "Group")]
        public Group[]? Groups { get; set; }

        /// <summary>
        /// Returns null when the resource cannot be found and otherwise returns whatever
        /// XmlSerializer produced. The linking loops expect Groups and every group's PIDs array to
        /// be present.
        /// </summary>
        public static OBD_Basic_PIDs? Parse(string filename)
        {
            var stream = FileNameHelper.GetResourceFilename(filename);

            if (stream != null)
            {
                var serializer = new XmlSerializer(typeof(OBD_Basic_PIDs));
                var results = (OBD_Basic_PIDs?)serializer.Deserialize(stream);

                if (results != null)
                {
                    // Group is XmlIgnore, so it is never in the file and must be restored here.
                    // PIDList.AddPID reads pid.Group.Name.
                    foreach (var group in results.Groups!)
                    {
                        foreach (var pid in group.PIDs!)
                        {
                            pid.Group = group;
                        }
                    }
                }

                return results;
            }

            return null;
        }

        /// <summary>
        /// Any existing file is deleted first, so the output holds only this serialization.
        /// </summary>
        public static void Write(string filename, OBD_Basic_PIDs pids)
        {
            if (File.Exists(filename))
            {
                File.Delete(filename);
            }

            var serializer = new XmlSerializer(typeof(OBD_Basic_PIDs));

            using (FileStream filestream = new FileStream(filename, FileMode.Create))
            {
                serializer.Serialize(filestream, pids);
            }
        }

        /// <summary>
        /// Linear search in group order, then in file order within each group. The first exact,
        /// case-sensitive match on Name wins, and null means no PID has that name.
        /// </summary>
        public PID? GetPID(string name)
        {
            foreach (var group in Groups!)
            {
                foreach (var pid in group.PIDs!)
                {
                    if (pid.Name!.Equals(name))
                    {
                        return pid;
                    }
                }
            }

            return null;
        }
    }

    [XmlRoot(ElementName = "Group")]
    public class Group
    {
        [XmlAttribute(AttributeName = "Name")]
        public string? Name { get; set; }

        [XmlElement(ElementName = "PID")]
        public PID[]? PIDs { get; set; }
    }

    [XmlRoot(ElementName = "PID")]
    public class PID
    {
        /// <summary>
        /// Backing store for ID, created on the first set of ID. Reading ID, IDByte or IDBytes
        /// before ID has been assigned dereferences a null _id.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        private IDAttribute? _id;

        [XmlAttribute(AttributeName = "Name")]
        public string? Name { get; set; }

        [XmlIgnore]
        [JsonIgnore]
        public Group? Group { get; set; }

        [XmlAttribute(AttributeName = "ID")]
        public string? ID
        {
            set
            {
                if (_id == null)
                {
                    _id = new IDAttribute();
                }

                _id.IDString = value;
            }
            get
            {
                return _id!.IDString;
            }
        }

        /// <summary>
        /// Low byte of the two-byte ID; for example, "1A2B" yields 0x2B.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public byte IDByte
        {
            get
            {
                return _id!.IDByte;
            }
        }

        [XmlIgnore]
        [JsonIgnore]
        public byte[] IDBytes
        {
            get
            {
                return _id!.IDBytes;
            }
        }

        [XmlAttribute(AttributeName = "SupportedVehicles")]
        public string? SupportedVehicles { get; set; }

        /// <summary>
        /// Each of these child elements carries its value in a Value or Text attribute, which the
        /// typed getters parse on demand.
        /// </summary>
        public ValueAttribute? Mode { get; set; }
        public ValueAttribute? CAN { get; set; }
        public TextAttribute? ShortName { get; set; }
        public TextAttribute? Description { get; set; }
        public TextAttribute? Datatype { get; set; }
        public ValueAttribute? Offset { get; set; }
        public ValueAttribute? Mask { get; set; }
        public ValueAttribute? Rate { get; set; }
        [XmlArray]
        [XmlArrayItem(ElementName = "Conv")]
        public List<Conversion>? Conversions { get; set; }
    }

    /// <summary>
    /// ValueByte and ValueByteArray parse ValueString as hexadecimal. The int, short, uint and
    /// ushort getters parse it as decimal with the current culture, and ValueFloat uses the
    /// invariant culture, so the same text gives different numbers depending on the getter.
    /// </summary>
    public class ValueAttribute
    {
        [XmlAttribute(AttributeName = "Value")]
        public string? ValueString { get; set; }

        [XmlIgnore]
        [JsonIgnore]
        public byte ValueByte
        {
            get
            {
                return Convert.ToByte(ValueString, 16);
            }
        }

        [XmlIgnore]
        [JsonIgnore]
        public int ValueInt
        {
            get
            {
                return Convert.ToInt32(ValueString);
            }
        }

        [XmlIgnore]
        [JsonIgnore]
        public short ValueShort
        {
            get
            {
                return Convert.ToInt16(ValueString);
            }
        }

        [XmlIgnore]
        [JsonIgnore]
        public uint ValueUInt
        {
            get
            {
                return Convert.ToUInt32(ValueString);
            }
        }

        [XmlIgnore]
        [JsonIgnore]
        public ushort ValueUShort
        {
            get
            {
                return Convert.ToUInt16(ValueString);
            }
        }

        [XmlIgnore]
        [JsonIgnore]
        public float ValueFloat
        {
            get
            {
                return Convert.ToSingle(ValueString, System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        [XmlIgnore]
        [JsonIgnore]
        public byte[] ValueByteArray
        {
            get
            {
                // Big-endian split of a hexadecimal value up to FFFF: "1A2B" becomes { 0x1A, 0x2B
                // }. Larger values make Convert.ToUInt16 throw OverflowException.
                ushort value = Convert.ToUInt16(ValueString, 16);

                return new byte[] { (byte)((value & 0xff00) >> 8), (byte)(value & 0xff) };
            }
        }
    }

    public class IDAttribute
    {
        public string? IDString { get; set; }

        public byte IDByte
        {
            get
            {
                return IDBytes[1];
            }
        }

        public byte[] IDBytes
        {
            get
            {
                // Same big-endian split as ValueAttribute.ValueByteArray; IDByte takes index 1 of
                // this array.
                ushort value = Convert.ToUInt16(IDString, 16);

                return new byte[] { (byte)((value & 0xff00) >> 8), (byte)(value & 0xff) };
            }
        }
    }

    public class TextAttribute
    {
        [XmlAttribute(AttributeName = "Text")]
        public string? Text { get; set; }

        /// <summary>
        /// Enum.Parse is case-sensitive here and throws when Text is null or names no member of
        /// DataTypes. UnitType behaves the same way for UnitTypes.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public DataTypes DataType
        {
            get
            {
                return (DataTypes)Enum.Parse(typeof(DataTypes), Text!);
            }
        }

        [XmlIgnore]
        [JsonIgnore]
        public UnitTypes UnitType
        {
            get
            {
                return (UnitTypes)Enum.Parse(typeof(UnitTypes), Text!);
            }
        }
    }

    /// <summary>
    /// Mirrors one Conv element of a PID's Conversions list. Every field is optional and stays null
    /// when its element is absent.
    /// </summary>
    public class Conversion
    {
        public TextAttribute? Type { get; set; }
        public ValueAttribute? M { get; set; }
        public ValueAttribute? B { get; set; }
        public TextAttribute? Format { get; set; }
        public TextAttribute? Unit { get; set; }
        public ValueAttribute? LowerLimit { get; set; }
        public ValueAttribute? UpperLimit { get; set; }
        public ValueAttribute? AlertMin { get; set; }
        public ValueAttribute? AlertMax { get; set; }
    }

    /// <summary>
    /// Observable list of PIDs from a single group, with the group name as its Heading.
    /// </summary>
    public class PIDList : ObservableCollection<PID>
    {
        public string? Heading { get; set; }

        /// <summary>
        /// Exposes the list itself under a second property name, so bindings to either name see the
        /// same items.
        /// </summary>
        public ObservableCollection<PID> DiagnosticTroubleCodes
        {
            get
            {
                return this;
            }
        }

        public void AddPID(PID pid)
        {
            // The first PID added fixes Heading to its group's name. Later PIDs are added only if
            // their group name equals it, and others are dropped silently; for example, after an
            // Engine PID, a Fuel PID is ignored. If the first group name is null or empty, Heading
            // stays empty and the next PID is accepted the same way.
            if (String.IsNullOrEmpty(Heading) || Heading.Equals(pid.Group!.Name))
            {
                if (String.IsNullOrEmpty(Heading))
                {
                    Heading = pid.Group!.Name;

                    // The Heading change notification is posted to the main thread, while Add
                    // raises its collection events on the calling thread.
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        OnPropertyChanged(new PropertyChangedEventArgs("Heading"));
                    });
                }

                Add(pid);
            }
        }
    }
}
