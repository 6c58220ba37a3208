/*
 * Handles a text line protocol made of "$", a two-letter identifier, a command letter, a gauge
 * digit, comma-separated fields and CRLF. Parse turns received text or bytes into the three codes
 * and a field list. The conversion helpers map each code to and from its wire text, with fixed
 * fallbacks for unknown input. The Data getter rebuilds the line from these properties unless
 * RawStringData is set. Assigning Data strips the "$", reparses and copies the result in, and
 * Append uses that path to join a line that arrived split across several messages.
 */
namespace DrasaRio.Models
{
    public class ZeusMessage : ValueMessage
    {
        #region Enums

        public enum Identifiers
        {
            DeviceData,
            DeviceCalibration,
            GaugeData,
            GaugeCalibration,
            AnalogInputData,
            AnalogInputCalibration,
            VGaugeCalibration,
            LightsCalibration,
            Debug
        }

        public enum Commands
        {
            Get,
            Data,
            Set,
            Ok,
            Fail
        }

        public enum GaugeIndexes
        {
            Speedo,
            Tacho,
            FuelLevel,
            Temperature,
            Volts,
            OilPressure,
            Aux1,
            Aux2
        }

        #endregion

        #region Variables

        public Identifiers Identifier;
        public Commands Command;
        public GaugeIndexes GaugeIndex;
        /// <summary>
        /// Null until Parse finds a field. A null or empty list is sent as a single space.
        /// </summary>
        public List<string> FieldDataList;
        /// <summary>
        /// When non-null, Data returns these bytes instead of building a line.
        /// </summary>
        public string RawStringData;
        /// <summary>
        /// The '$' byte that starts every built line; the Data setter and the ValueMessage
        /// constructor strip it before parsing.
        /// </summary>
        public const byte MessageStart = 0x24;

        #endregion

        #region Parsing

        /// <summary>
        /// Expects a line without the leading "$". Text starting with "Unknown" becomes an
        /// error-only message, and text shorter than six characters returns null. Otherwise
        /// characters 0-1, 2 and 3 give the identifier, command and gauge index, and unrecognized
        /// codes fall back to Debug, Fail and Speedo. Example: "GDD3,12.5,1\r\n" gives GaugeData,
        /// Data, Temperature and the fields "12.5" and "1".
        /// </summary>
        public static ZeusMessage Parse(string dataString)
        {
            ZeusMessage message = null;
            if (dataString.StartsWith("Unknown"))
            {
                message = new ZeusMessage()
                {
                    Error = dataString
                };
            }
            else if (dataString.Length >= 6)
            {
                message = new ZeusMessage()
                {
                    Identifier = ParseIdentifier(dataString.Substring(0, 2)),
                    Command = ParseCommand(dataString.Substring(2, 1)),
                    GaugeIndex = ParseGaugeIndex(dataString.Substring(3, 1)),
                };
                // Only text before the first CRLF is used, and anything after it is dropped. The
                // header before the first comma is skipped, so a line with no comma leaves
                // FieldDataList null, while empty fields between commas are kept as empty strings
                // so positions stay aligned.
                var messageArray = dataString.Split("\r\n");
                if (messageArray != null && messageArray.Length > 0)
                {
                    var fieldArray = messageArray[0].Replace("\r\n", "").Split(",");
                    if (fieldArray != null && fieldArray.Length >= 2)
                    {
                        for (int i = 1; i < fieldArray.Length; i++)
                        {
                            var field = fieldArray[i];
                            if (message.FieldDataList == null)
                            {
                                message.FieldDataList = new List<string>();
                            }
                            message.FieldDataList.Add(field);
                        }
                    }
                }
            }
            return message;
        }

        /// <summary>
        /// Null input, or bytes that decode to an empty string, returns null. OriginalBytesHadCRLF
        /// is set from the last two raw bytes, including for an "Unknown" error message.
        /// </summary>
        public static ZeusMessage Parse(byte[] data)
        {
            ZeusMessage message = null;
            if (data != null)
            {
                var dataString = System.Text.Encoding.UTF8.GetString(data);
                if (!string.IsNullOrEmpty(dataString))
                {
                    message = Parse(dataString);
                    if (data.Length >= 2 && message != null)
                    {
                        message.OriginalBytesHadCRLF = data[data.Length - 2] == (byte)'\r' && data[data.Length - 1] == (byte)'\n';
                    }
                }
            }
            return message;
        }

        #endregion

        #region Conversions


        /// <summary>
        /// Inverse of ParseGaugeIndex; an out-of-range enum value is written as "0".
        /// </summary>
        public static string GaugeIndexString(GaugeIndexes gaugeIndex)
        {
            switch (gaugeIndex)
            {
                case GaugeIndexes.Speedo:
                    return "0";
                case GaugeIndexes.Tacho:
                    return "1";
                case GaugeIndexes.FuelLevel:
                    return "2";
                case GaugeIndexes.Temperature:
                    return "3";
                case GaugeIndexes.Volts:
                    return "4";
                case GaugeIndexes.OilPressure:
                    return "5";
                case GaugeIndexes.Aux1:
                    return "6";
                case GaugeIndexes.Aux2:
                    return "7";
                default:
                    return "0";
            }
        }

        /// <summary>
        /// Maps display names to gauge numbers 0-7 by exact, case-sensitive match; any other name
        /// gives 999.
        /// </summary>
        public static int GetGaugeIndex(string name)
        {
            switch (name)
            {
                case "Speedometer":
                    return 0;
                case "Tachometer":
                    return 1;
                case "Fuel":
                    return 2;
                case "Coolant Temperature":
                    return 3;
                case "Voltage":
                    return 4;
                case "Oil Pressure":
                    return 5;
                case "Aux 1":
                    return 6;
                case "Aux 2":
                    return 7;
                default:
                    break;
            }
            return 999;
        }

        /// <summary>
        /// Any text other than "0" to "7" reads as Speedo, so an unknown digit can't be told apart
        /// from gauge 0.
        /// </summary>
        public static GaugeIndexes ParseGaugeIndex(string gaugeIndexString)
        {
            switch (gaugeIndexString)
            {
                case "0":
                    return GaugeIndexes.Speedo;
                case "1":
                    return GaugeIndexes.Tacho;
                case "2":
                    return GaugeIndexes.FuelLevel;
                case "3":
                    return GaugeIndexes.Temperature;
                case "4":
                    return GaugeIndexes.Volts;
                case "5":
                    return GaugeIndexes.OilPressure;
                case "6":
                    return GaugeIndexes.Aux1;
                case "7":
                    return GaugeIndexes.Aux2;
                default:
                    return GaugeIndexes.Speedo;
            }
        }

        /// <summary>
        /// Matches the GaugeIndexes member names exactly, as ToString() produces them. Unknown
        /// names give 0, the same as Speedo.
        /// </summary>
        public static byte ParseGaugeIndexToByte(string gaugeIndexString)
        {
            switch (gaugeIndexString)
            {
                case "Speedo":
                    return 0;
                case "Tacho":
                    return 1;
                case "FuelLevel":
                    return 2;
                case "Temperature":
                    return 3;
                case "Volts":
                    return 4;
                case "OilPressure":
                    return 5;
                case "Aux1":
                    return 6;
                case "Aux2":
                    return 7;
                default:
                    return 0;
            }
        }

        public enum GaugeModes
        {
            Analog,
            J1939,
            OBD,
            SetInput,
            SetOutput
        }

        /// <summary>
        /// Inverse of ParseGaugeMode; both directions fall back to Analog and "0".
        /// </summary>
        public static string GaugeModeString(GaugeModes gaugeMode)
        {
            switch (gaugeMode)
            {
                case GaugeModes.Analog:
                    return "0";
                case GaugeModes.J1939:
                    return "1";
                case GaugeModes.OBD:
                    return "2";
                case GaugeModes.SetInput:
                    return "3";
                case GaugeModes.SetOutput:
                    return "4";
                default:
                    return "0";
            }
        }

        public static GaugeModes ParseGaugeMode(string gaugeModeString)
        {
            switch (gaugeModeString)
            {
                case "0":
                    return GaugeModes.Analog;
                case "1":
                    return GaugeModes.J1939;
                case "2":
                    return GaugeModes.OBD;
                case "3":
                    return GaugeModes.SetInput;
                case "4":
                    return GaugeModes.SetOutput;
                default:
                    return GaugeModes.Analog;
            }
        }

        /// <summary>
        /// Inverse of ParseCommand; an unknown value is written as "F".
        /// </summary>
        public static string CommandString(Commands command)
        {
            switch (command)
            {
                case Commands.Get:
                    return "G";
                case Commands.Data:
                    return "D";
                case Commands.Set:
                    return "S";
                case Commands.Ok:
                    return "O";
                case Commands.Fail:
                    return "F";
                default:
                    return "F";
            }
        }

        /// <summary>
        /// Unknown letters read as Fail, so a garbled command letter looks the same as a failure
        /// reply.
        /// </summary>
        public static Commands ParseCommand(string commandString)
        {
            switch (commandString)
            {
                case "G":
                    return Commands.Get;
                case "D":
                    return Commands.Data;
                case "S":
                    return Commands.Set;
                case "O":
                    return Commands.Ok;
                case "F":
                    return Commands.Fail;
                default:
                    return Commands.Fail;
            }
        }

        /// <summary>
        /// Inverse of ParseIdentifier; both directions fall back to Debug and "DB".
        /// </summary>
        public static string IdentifierString(Identifiers identifier)
        {
            switch (identifier)
            {
                case Identifiers.DeviceData:
                    return "DD";
                case Identifiers.DeviceCalibration:
                    return "DC";
                case Identifiers.GaugeData:
                    return "GD";
                case Identifiers.GaugeCalibration:
                    return "GC";
                case Identifiers.AnalogInputData:
                    return "AD";
                case Identifiers.AnalogInputCalibration:
                    return "AC";
                case Identifiers.VGaugeCalibration:
                    return "VC";
                case Identifiers.LightsCalibration:
                    return "LC";
                case Identifiers.Debug:
                    return "DB";
                default:
                    return "DB";
            }
        }

        public static Identifiers ParseIdentifier(string identifierString)
        {
            switch (identifierString)
            {
                case "DD":
                    return Identifiers.DeviceData;
                case "DC":
                    return Identifiers.DeviceCalibration;
                case "GD":
                    return Identifiers.GaugeData;
                case "GC":
                    return Identifiers.GaugeCalibration;
                case "AD":
                    return Identifiers.AnalogInputData;
                case "AC":
                    return Identifiers.AnalogInputCalibration;
                case "VC":
                    return Identifiers.VGaugeCalibration;
                case "LC":
                    return Identifiers.LightsCalibration;
                case "DB":
                    return Identifiers.Debug;
                default:
                    return Identifiers.Debug;
            }
        }

        #endregion

        #region Value Message
        /// <summary>
        /// Set by Parse(byte[]) from the last two raw bytes, then overwritten by Append with the
        /// newest fragment's value.
        /// </summary>
        public override bool OriginalBytesHadCRLF { get; set; }

        /// <summary>
        /// With no fields this returns a single space, so an empty message still has text after the
        /// header comma. Example: DeviceData, Get, Speedo with no fields is sent as "$DDG0, \r\n",
        /// which parses back with one field, " ".
        /// </summary>
        public string FieldDataString
        {
            get
            {
                if (FieldDataList != null && FieldDataList.Count > 0)
                {
                    return string.Join(",", FieldDataList);
                }
                return " ";
            }
        }

        /// <summary>
        /// If the index is out of range or the text does not parse, returns zero converted to T.
        /// For string this gives "0", not null. float parsing takes a dot as the decimal point
        /// whatever the phone's culture.
        /// </summary>
        public T FieldData<T>(int index)
        {
            if (index >= 0 && FieldDataList != null && index < FieldDataList.Count)
            {
                var valueString = FieldDataList[index];
                if (typeof(T) == typeof(int))
                {
                    int value = 0;
                    if (int.TryParse(valueString, out value))
                    {
                        return (T)Convert.ChangeType(value, typeof(T));
                    }
                }
                else if (typeof(T) == typeof(bool))
                {
                    // bool reads the text as an integer, so "0" is false and any other integer is
                    // true. Text such as "true" falls through to the zero default, which is false.
                    int value = 0;
                    if (int.TryParse(valueString, out value))
                    {
                        return (T)Convert.ChangeType(value != 0, typeof(T));
                    }
                }
                else if (typeof(T) == typeof(float))
                {
                    float value = 0;
                    if (float.TryParse(valueString, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value))
                    {
                        return (T)Convert.ChangeType(value, typeof(T));
                    }
                }
                else if (typeof(T) == typeof(string))
                {
                    return (T)Convert.ChangeType(valueString, typeof(T));
                }
            }
            // For any T other than int, bool, float or string, this is Convert.ChangeType of the
            // int 0. That works for numeric types such as double and throws InvalidCastException
            // for types with no conversion from int.
            return (T)Convert.ChangeType(0, typeof(T));
        }

        /// <summary>
        /// Built fresh on each read as "$", the identifier, command and gauge digit, a comma, the
        /// fields and CRLF. Example: GaugeData, Data, Tacho with fields 3000 and 1 gives
        /// "$GDD1,3000,1\r\n".
        /// </summary>
        public override byte[] Data
        {
            get
            {
                if (RawStringData != null)
                {
                    return System.Text.Encoding.UTF8.GetBytes(RawStringData);
                }
                else
                {
                    string commandString = $"{(char)ZeusMessage.MessageStart}{ZeusMessage.IdentifierString(Identifier)}{ZeusMessage.CommandString(Command)}{ZeusMessage.GaugeIndexString(GaugeIndex)},{FieldDataString}\r\n";
                    return System.Text.Encoding.UTF8.GetBytes(commandString);
                }
            }
            set
            {
                var byteStringValue = value;
                // A leading '$' is sliced off because Parse expects the identifier at position 0.
                // If Parse returns null, the current state is kept. After the copy, reading Data
                // rebuilds the line, so text after the first CRLF is lost and CRLF is always
                // present.
                if (value.Length > 0 && value[0] == ZeusMessage.MessageStart)
                {
                    Span<byte> span = value.AsSpan();
                    span = span.Slice(1);
                    byteStringValue = span.ToArray();
                }
                var message = ZeusMessage.Parse(byteStringValue);
                if (message != null)
                {
                    CopyFrom(message);
                }
            }
        }

        /// <summary>
        /// The field list is shared by reference with message, not duplicated. A null message makes
        /// the first access throw; the exception is caught and stored in Error instead of
        /// propagating.
        /// </summary>
        public void CopyFrom(ZeusMessage message)
        {
            try
            {
                Identifier = message.Identifier;
                Command = message.Command;
                GaugeIndex = message.GaugeIndex;
                FieldDataList = message.FieldDataList;
                OriginalBytesHadCRLF = message.OriginalBytesHadCRLF;
                // An error line keeps its text as the Error, which the rest of the line appended
                // after it does not clear.
                if (!string.IsNullOrEmpty(message.Error))
                {
                    Error = message.Error;
                }
            }
            catch (Exception e)
            {
                Error = "Copy From Zeus Message Exception: " + e.Message;
            }
        }

        public ZeusMessage() { }

        /// <summary>
        /// Copies the other message's Error as is and stops; otherwise it parses the other
        /// message's Data. If that Data is null or too short, Parse returns null and CopyFrom
        /// records the resulting exception in Error.
        /// </summary>
        public ZeusMessage(ValueMessage valueMessage)
        {
            if (!string.IsNullOrEmpty(valueMessage.Error))
            {
                Error = valueMessage.Error;
                return;
            }
            var data = valueMessage.Data;
            // As in the Data setter, the leading '$' is removed first.
            if (data != null && data.Length > 0 && data[0] == ZeusMessage.MessageStart)
            {
                data = data[1..];
            }
            var message = Parse(data);
            CopyFrom(message);
        }

        /// <summary>
        /// Joins a line that arrived in pieces. The current line, rebuilt by the Data getter, loses
        /// its trailing CRLF, the new bytes are added after it, and the result is assigned back to
        /// Data, which reparses it. The join point falls inside the last field. Example:
        /// "$GDD3,12\r\n" plus "5,1\r\n" becomes "$GDD3,125,1\r\n", with fields "125" and "1".
        /// </summary>
        public void Append(ValueMessage valueMessage)
        {
            if (Data == null)
            {
                var message = Parse(valueMessage.Data);
                CopyFrom(message);
            }
            else
            {
                // Remove CRLF from the existing data
                var length = Data.Length;
                if (Data[Data.Length - 2] == (byte)'\r' && Data[Data.Length - 1] == (byte)'\n')
                {
                    length -= 2;
                }
                byte[] newData = new byte[length + valueMessage.Data.Length];
                Array.Copy(Data, newData, length);
                valueMessage.Data.CopyTo(newData, length);
                Data = newData;
                // Taken from the fragment after the reparse, replacing the value that CopyFrom
                // set.
                OriginalBytesHadCRLF = valueMessage.OriginalBytesHadCRLF;
            }
        }

        #endregion

        #region PIC LED

        public enum PICLEDId { Data = 1, Comm = 2, Mil = 3 }
        public enum PICLEDState { Off, On }
        /// <summary>
        /// Builds a DeviceCalibration Set line of seven fields. The chosen LED field gets "2" for
        /// On or "1" for Off, and the other LED fields stay empty, unlike
        /// ZeusEsp32Message.SetPICLED, which writes 0 for them. The gauge digit is "0" because
        /// GaugeIndex keeps its default. Example: Comm On is sent as "$DCS0,,,,0,,2,\r\n".
        /// </summary>
        public static ZeusMessage SetPICLED(PICLEDState state, PICLEDId id)
        {
            string data = id == PICLEDId.Data ? (state == PICLEDState.On ? "2" : "1") : "";
            string comm = id == PICLEDId.Comm ? (state == PICLEDState.On ? "2" : "1") : "";
            string mil = id == PICLEDId.Mil ? (state == PICLEDState.On ? "2" : "1") : "";
            List<string> fields = new List<string>()
            {
                "",     // Gauge Index
                "",     // Gauge Mode
                "",     // Analog Input Mode
                "0",    // Analog Input
                data,   // PIC1LedData
                comm,   // PIC1LedComm
                mil     // PIC1LedMil
            };
            var message = new ZeusMessage()
            {
                Identifier = Identifiers.DeviceCalibration,
                Command = Commands.Set,
                FieldDataList = fields
            };
            return message;
        }

        #endregion
    }
}
