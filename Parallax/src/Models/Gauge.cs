/*
 * Describes one on-screen readout of a vehicle data item, shown as a digital value, a dial gauge
 * or a graph, and turns raw response bytes into a scaled, clamped display value. Assigning OBD_PID
 * (directly, or by name through PIDName and the static PIDs catalogue) builds the request byte
 * arrays, takes the byte width and signedness from the PID's data type, adopts its first
 * conversion for limits, scale and format, and then rounds the range to tidy tick marks. Incoming
 * messages pass through CompareResponse and ProcessMessage, which decode one or two data bytes,
 * apply Multiplier and Offset, and round to Decimals before storing CurrentValue. Graph gauges
 * forward values and colour changes to an attached WebChart. Colours are stored as hex strings for
 * serialization, and notifications are posted to the main thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;
using System.Xml.Serialization;
using System.Text.Json.Serialization;

using DrasaRio.Models;

using Parallax.Views;

namespace Parallax.Models
{
    public class Gauge : INotifyPropertyChanged
    {
        public enum Types
        {
            DIGITAL,
            GAUGE,
            GRAPH,
        }

        /// <summary>
        /// Shared catalogue that PIDName searches by name; while it is null, setting PIDName has no
        /// effect.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public static OBD_Basic_PIDs PIDs;

        /// <summary>
        /// Both request arrays are rebuilt whenever a non-null PID is assigned to OBD_PID.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public byte[] StartRequestBytes;

        [XmlIgnore]
        [JsonIgnore]
        public byte[] StopRequestBytes;

        private PID _obd_PID;

        private Types _gaugeType;

        private Color _labelColor;
        private Color _dataColor;
        private List<Color> _dataColorList;
        private Color _backgroundColor;

		/// <summary>
		/// Builds a 13-byte request; a null PID yields 13 zero bytes, and byte 12 carries the
		/// fast-mode flag value, which GenerateStopRequestBytes replaces.
		/// </summary>
		public static byte[] GenerateStartRequestBytes(PID pid, bool fastMode = true)
		{
			byte[] bytes = new byte[13];
            if (pid != null)
            {
                byte mode0 = 0x07;
                byte mode1 = 0xE0;
                byte length = 0x02;
                byte id = pid.IDByte;
                byte highByte = 0x00;

                // When the PID names a CAN value, its first two bytes replace the default header
                // bytes, and an ID string longer than four characters switches to a length of 3
                // with two ID bytes.
                if ((pid.CAN != null) && !String.IsNullOrEmpty(pid.CAN.ValueString))
                {
                    mode0 = pid.CAN.ValueByteArray[0];
                    mode1 = pid.CAN.ValueByteArray[1];
                    if (pid.ID.Length > 4)
                    {
                        length = 0x03;
                        id = pid.IDBytes[0];
                        highByte = pid.IDBytes[1];
                    }
                }

                // Layout: two zero bytes, the two header bytes, the length, the PID's mode byte,
                // the ID byte or bytes (byte 7 stays zero for one-byte IDs), four zero bytes and
                // the final flag.
                bytes = [0x00, 0x00, mode0, mode1, length, pid.Mode.ValueByte, id, highByte, 0x00, 0x00, 0x00, 0x00, fastMode ? (byte)0x06 : (byte)0x02];
            }

            return bytes;
		}

        public static byte[] GenerateStopRequestBytes(PID pid)
        {
            byte[] bytes = GenerateStartRequestBytes(pid, true);
            // Same request as the fast-mode start form, differing only in the last byte.
            bytes[12] = 0x04;
            return bytes;
        }

        [JsonIgnore]
        public PID OBD_PID
        {
            get => _obd_PID;
            set
            {
                _obd_PID = value;
                if (_obd_PID != null)
                {
                    StartRequestBytes = GenerateStartRequestBytes(value);
                    StopRequestBytes = GenerateStopRequestBytes(value);

                    // 8-bit types expect at least 4 response bytes and 16-bit types at least 5;
                    // any other data type leaves the previous length and Signed values in place.
                    switch (value.Datatype.DataType)
                    {
                        case DrasaRio.Models.DataTypes.int8:
                        case DrasaRio.Models.DataTypes.uint8:
                            CompareRequiredLength = 4;
                            Signed = (value.Datatype.DataType == DrasaRio.Models.DataTypes.int8);
                            break;

                        case DrasaRio.Models.DataTypes.int16:
                        case DrasaRio.Models.DataTypes.uint16:
                            CompareRequiredLength = 5;
                            Signed = (value.Datatype.DataType == DrasaRio.Models.DataTypes.int16);
                            break;
                    }

                    // The first conversion sets Minimum/Maximum, Multiplier, Offset and the
                    // format; CalculateTickCount must run after it because it reads and rewrites
                    // that range.
                    if ((value.Conversions != null) && (value.Conversions.Count > 0))
                    {
                        CurrentConversion = value.Conversions[0];
                    }
                    else
                    {
                        CurrentConversion = null;
                    }

                    CalculateTickCount();

                    SafePropertyChanged(nameof(OBD_PID));
                    SafePropertyChanged(nameof(Gauge));
                    SafePropertyChanged(nameof(GaugeType));
                    SafePropertyChanged(nameof(InitialScale));
                    SafePropertyChanged(nameof(HeightRequested));
                    SafePropertyChanged(nameof(Name));
                    SafePropertyChanged(nameof(ShortName));
                    SafePropertyChanged(nameof(ChartName));
                    SafePropertyChanged(nameof(ChartIndex));
                    SafePropertyChanged(nameof(MinimumValue));
                    SafePropertyChanged(nameof(MaximumValue));
                    SafePropertyChanged(nameof(SpanValue));
                    SafePropertyChanged(nameof(Multiplier));
                    SafePropertyChanged(nameof(Offset));
                    SafePropertyChanged(nameof(Decimals));
                    SafePropertyChanged(nameof(Signed));
                    SafePropertyChanged(nameof(FormatString));
                    SafePropertyChanged(nameof(MajorTickCount));
                    SafePropertyChanged(nameof(MinorTickCount));
                    SafePropertyChanged(nameof(MajorTickStep));
                    SafePropertyChanged(nameof(SpanAngle));

                    if (WebChart != null)
                    {
                        WebChart.RefreshChartHTMLString();
                    }
                    // Resets the reading for the new PID; the setter clamps 0 into the new range,
                    // so a range starting above 0 shows its minimum. If the value is already 0 no
                    // notification is raised.
                    CurrentValue = 0;
                }
            }
        }
        public string PIDName
        {
            get
            {
                if (OBD_PID == null)
                {
                    return "";
                }
                return OBD_PID.Name;
            }
            set
            {
                // OBD_PID is excluded from JSON, so a JSON round trip restores the PID through
                // this name; an empty name, a missing catalogue or an unknown name leaves the
                // current PID unchanged.
                if ((PIDs != null) && !String.IsNullOrEmpty(value))
                {
                    PID pid = PIDs.GetPID(value);
                    if (pid != null)
                    {
                        OBD_PID = pid;
                    }
                }
            }
        }

        public Types GaugeType
        {
            get => _gaugeType;
            set
            {
                if (_gaugeType != value)
                {
                    _gaugeType = value;
                    SafePropertyChanged(nameof(GaugeType));
                    SafePropertyChanged(nameof(IsDigital));
                    SafePropertyChanged(nameof(IsGauge));
                    SafePropertyChanged(nameof(IsGraph));
                }
            }
        }
        [XmlIgnore]
        [JsonIgnore]
        public bool IsDigital => (GaugeType == Types.DIGITAL);
        [XmlIgnore]
        [JsonIgnore]
        public bool IsGauge => (GaugeType == Types.GAUGE);
        [XmlIgnore]
        [JsonIgnore]
        public bool IsGraph => (GaugeType == Types.GRAPH);
        [XmlIgnore]
        [JsonIgnore]
        public string GaugeTypeString
        {
            get
            {
                string gaugeTypeString = "NONE";

                switch (GaugeType)
                {
                    case Types.DIGITAL:
                        gaugeTypeString = "DIGITAL";
                        break;
                    case Types.GRAPH:
                        gaugeTypeString = "GRAPH";
                        break;
                    case Types.GAUGE:
                        gaugeTypeString = "GAUGE";
                        break;
                }

                return gaugeTypeString;
            }
            set
            {
                // Any string other than the three names leaves GaugeType as it was.
                switch (value)
                 {
                    case "DIGITAL":
                        GaugeType = Types.DIGITAL;
                        break;
                    case "GAUGE":
                        GaugeType = Types.GAUGE;
                        break;
                    case "GRAPH":
                        GaugeType = Types.GRAPH;
                        break;
                }
            }
        }
        [XmlIgnore]
        [JsonIgnore]
        public WebChartView WebChart { get; set; }

        [XmlIgnore]
        [JsonIgnore]
        public string InitialScale
        {
            get
            {
                // Display width in pixels picks the chart scale: up to 640 gives 0.6, up to 1170
                // gives 0.7, anything wider gives 0.8.
                if (DeviceDisplay.MainDisplayInfo.Width <= 640)
                {
                    return "0.6";
                }
                else if (DeviceDisplay.MainDisplayInfo.Width <= 1170)
                {
                    return "0.7";
                }
                else if (DeviceDisplay.MainDisplayInfo.Width > 1170)
                {
                    return "0.8";
                }

                // Reached only when none of the width comparisons hold, as with a NaN width.
                return "0.5";
            }
        }
        [XmlIgnore]
        [JsonIgnore]
        public int HeightRequested
        {
            get
            {
                if (DeviceDisplay.MainDisplayInfo.Width <= 640)
                {
                    return 280;
                }

                return 330;
            }
        }
        [XmlIgnore]
        [JsonIgnore]
        public string Name => _obd_PID.Name;
        [XmlIgnore]
        [JsonIgnore]
        public string ShortName => _obd_PID.ShortName.Text;
        [XmlIgnore]
        [JsonIgnore]
        public Color LabelColor
        {
            get => _labelColor;
            set
            {
                if (_labelColor != value)
                {
                    _labelColor = value;
                    SafePropertyChanged(nameof(LabelColor));

                    // Only graph gauges with an attached chart push the new colour to the chart
                    // and rebuild its HTML.
                    if (IsGraph && (WebChart != null))
                    {
                        WebChart.LabelColor = value.ToHex();
                        WebChart.RefreshChartHTMLString();
                    }
                }
            }
        }
        /// <summary>
        /// Hex-string form used for serialization, since the Color property itself is excluded from
        /// XML and JSON.
        /// </summary>
        public string LabelColorString
        {
            get => LabelColor.ToHex();
            set => LabelColor = Color.FromArgb(value);
        }
        [XmlIgnore]
        [JsonIgnore]
        public Color DataColor
        {
            get => _dataColor;
            set
            {
                if (_dataColor != value)
                {
                    _dataColor = value;
                    SafePropertyChanged(nameof(DataColor));

                    if (IsGraph && (WebChart != null))
                    {
                        WebChart.DataColor = value.ToHex();
                        WebChart.RefreshChartHTMLString();
                    }
                }
            }
        }
        public string DataColorString
        {
            get => DataColor.ToHex();
            set => DataColor = Color.FromArgb(value);
        }
        public List<Color> DataColorList
        {
            get => _dataColorList;
            set
            {
                if (_dataColorList != value)
                {
                    _dataColorList = value;
                    SafePropertyChanged(nameof(DataColorList));
                    if (IsGraph && (WebChart != null))
                    {
                        WebChart.DataColorList = _dataColorList;
                        WebChart.RefreshChartHTMLString();
                    }
                }
            }
        }
        [XmlIgnore]
        [JsonIgnore]
        public Color BackgroundColor
        {
            get => _backgroundColor;
            set
            {
                if (_backgroundColor != value)
                {
                    _backgroundColor = value;
                    SafePropertyChanged(nameof(BackgroundColor));
                }
            }
        }
        public string BackgroundColorString
        {
            get => BackgroundColor.ToHex();
            set => BackgroundColor = Color.FromArgb(value);
        }
        public string ChartName { get; set; }
        public int ChartIndex { get; set; }
        [XmlIgnore]
        [JsonIgnore]
        public int CompareRequiredLength { get; set; }
        Conversion _currentConversion;
        [XmlIgnore]
        [JsonIgnore]
        public Conversion CurrentConversion
        {
            get => _currentConversion;

            set
            {
                _currentConversion = value;

                if (value != null)
                {
                    MinimumValue = value.LowerLimit.ValueFloat;
                    MaximumValue = value.UpperLimit.ValueFloat;
                    Multiplier = value.M.ValueFloat;
                    Offset = value.B.ValueFloat;

                    FormatString = "{0}";
                    // The format text has its percent signs removed and is split at the dot; for
                    // example "%5.2" becomes ["5", "2"], giving Decimals 2 and, with unit "kPa",
                    // the format "{0:N2} kPa". Without exactly one dot, Decimals keeps its
                    // previous value.
                    string[] split = value.Format.Text.Replace("%", "").Split('.');
                    if ((split != null) && (split.Length == 2))
                    {
                        Decimals = int.Parse(split[1]);
                    }
                    FormatString = "{0:N" + Decimals.ToString() + "} " + value.Unit.Text;
                }
                else
                {
                    // Clearing the conversion zeroes range and scaling but keeps the last
                    // FormatString and Decimals.
                    MinimumValue = 0;
                    MaximumValue = 0;
                    Multiplier = 0;
                    Offset = 0;
                }
                SafePropertyChanged(nameof(CurrentConversion));
                SafePropertyChanged(nameof(CurrentConversionType));

                SafePropertyChanged(nameof(CurrentValueFormated));
            }
        }
        [XmlIgnore]
        public string CurrentConversionType
        {
            get
            {
                if ((CurrentConversion != null) && (CurrentConversion.Type != null))
                {
                    return CurrentConversion.Type.Text;
                }
                return "";
            }
            set
            {
                // Acts only when a typed conversion is already selected and the requested type
                // differs; the PID's conversions are searched by type text, and with no match the
                // selection stays.
                if ((CurrentConversion != null) &&
                    (CurrentConversion.Type != null) &&
                    !CurrentConversion.Type.Text.Equals(value))
                {
                    if ((OBD_PID != null) &&
                        (OBD_PID.Conversions != null) && 
                        (OBD_PID.Conversions.Count > 0))
                    {
                        foreach (Conversion conversion in OBD_PID.Conversions)
                        {
                            if (conversion.Type.Text.Equals(value))
                            {
                                CurrentConversion = conversion;
                                return;
                            }
                        }
                    }
                }
            }
        }
        public float MinimumValue { get; set; }
        public float MaximumValue { get; set; }
        [XmlIgnore]
        [JsonIgnore]
        public float SpanValue => MaximumValue - MinimumValue;
        public float Multiplier { get; set; }
        public float Offset { get; set; }
        public int Decimals { get; set; }
        public bool Signed { get; set; }
        public string FormatString { get; set; }
        public int MajorTickCount { get; set; }
        public int MinorTickCount { get; set; }
        public float MajorTickStep { get; set; }
        public float SpanAngle { get; set; }

        double _currentValue;
        [XmlIgnore]
        [JsonIgnore]
        public double CurrentValue
        {
            get => _currentValue;
            set
            {
                if (_currentValue != value)
                {
                    _currentValue = value;
                    // The stored value is clamped to [MinimumValue, MaximumValue]; for example,
                    // with range 0 to 300, setting 320 stores 300.
                    if (_currentValue < MinimumValue)
                    {
                        _currentValue = MinimumValue;
                    }
                    else if (_currentValue > MaximumValue)
                    {
                        _currentValue = MaximumValue;
                    }
                    SafePropertyChanged(nameof(CurrentValue));
                    SafePropertyChanged(nameof(CurrentValueFormated));
                    SafePropertyChanged(nameof(Progress));
                }
            }
        }
        [XmlIgnore]
        [JsonIgnore]
        public string CurrentValueFormated => String.Format(FormatString, CurrentValue);
        [XmlIgnore]
        [JsonIgnore]
        public double Progress => ((CurrentValue - MinimumValue) / SpanValue) * (SpanAngle / 360) * 100;

        public bool CompareResponse(byte[] bytes)
        {
            bool match = false;

            // A response matches when it is long enough and its mode byte equals the request mode
            // with bit 0x40 set, so mode 0x01 expects 0x41 at byte 5.
            if ((bytes.Length >= CompareRequiredLength) &&
                 (bytes[5] == (0x40 | OBD_PID.Mode.ValueByte)))
            {
                if (OBD_PID.ID.Length > 4)
                {
                    // Two-byte IDs, chosen by the same length test as the request builder, must
                    // match at both bytes 6 and 7.
                    match = (bytes[6] == OBD_PID.IDBytes[0]) && (bytes[7] == OBD_PID.IDBytes[1]);
                }
                else
                {
                    match = (bytes[6] == OBD_PID.IDByte);
                }
            }
            return match;
        }

        public bool ProcessFloatValue(float value)
        {
            CurrentValue = MathF.Round((value * Multiplier) + Offset, Decimals);

            if (IsGraph && (WebChart != null))
            {
                WebChart.LoadGraphValue(ChartIndex++, (float)CurrentValue);
            }

            return true;
        }

        public bool ProcessMessage(PIDMessage pidMessage)
        {
            if (CompareResponse(pidMessage.Data))
            {
                float data;
                // A required length of 4 means one data byte at index 7; every other length,
                // including the default 0, is decoded as a 16-bit value.
                if (CompareRequiredLength == 4)
                {
                    if (Signed)
                    {
                        data = (sbyte)pidMessage.Data[7];
                    }
                    else
                    {
                        data = pidMessage.Data[7];
                    }
                }
                else
                {
                    if (Signed)
                    {
                        // Big-endian 16-bit value from bytes 7 and 8: 0x1A, 0xF8 gives 6904
                        // unsigned, while 0xFF, 0x38 reinterpreted as short gives -200.
                        data = (short)((pidMessage.Data[7] << 8) + pidMessage.Data[8]);
                    }
                    else
                    {
                        data = (ushort)((pidMessage.Data[7] << 8) + pidMessage.Data[8]);
                    }
                }
                // Linear scaling then rounding: raw 6904 with Multiplier 0.25 and Offset 0 gives
                // 1726. MathF.Round accepts only 0 to 6 decimal places.
                CurrentValue = MathF.Round((data * Multiplier) + Offset, Decimals);

                if (IsGraph && (WebChart != null))
                {
                    // The chart receives the clamped value at the current index, and the
                    // post-increment moves ChartIndex on by one for each stored point.
                    WebChart.LoadGraphValue(ChartIndex++, (float)CurrentValue);
                }
                return true;
            }

            return false;
        }

        int _valueCount = 1;
        public int ValueCount
        {
            get => _valueCount;
            set
            {
                if (_valueCount != value)
                {
                    _valueCount = value;
                    SafePropertyChanged(nameof(ValueCount));
                }
            }
        }

        /// <summary>
        /// Passes both values to the chart unscaled and unclamped, and advances ChartIndex by one
        /// for the pair.
        /// </summary>
        public void LoadGraphValue(float value1, float value2)
        {
            if (WebChart != null)
            {
                WebChart.LoadGraphValue(ChartIndex++, value1, value2);
            }
        }

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
		protected void SafePropertyChanged(string name)
		{
			// Posted without awaiting, so bindings update on the UI thread after the setter has
			// returned.
			MainThread.InvokeOnMainThreadAsync(() => { OnPropertyChanged(name); });
		}
        public void CalculateTickCount()
        {
            float MinValue = MinimumValue;
            float MaxValue = MaximumValue;

            // Sweeps narrower than 90 degrees get a single major tick and keep the range as it is,
            // so SpanAngle must be set before this runs for any rounding to happen.
            if (Math.Abs(SpanAngle) < 90)
            {
                MajorTickCount = 1;
                return;
            }

            // The base step is one power of ten below the span's magnitude, so span / step lies
            // from 10 up to just under 100; for example, span 255 gives log10 about 2.41, floor 2,
            // minus 1, step 10 and 25 steps.
            float span = MaxValue - MinValue;
            float step = (float)Math.Log10(span);
            step = (float)Math.Floor(step);
            step--;
            step = (float)Math.Pow(10, step);

            int steps = (int)(span / step);
            // More than 10 base steps are widened by 2.5, 5, 10 or 15 depending on the count; 25
            // steps falls in the 5 band, so step 10 becomes 50.
            if (steps > 10)
            {
                if (steps <= 15)
                {
                    step *= (float)2.5;
                }
                else if (steps <= 40)
                {
                    step *= 5;
                }
                else if (steps < 70)
                {
                    step *= 10;
                }
                else
                {
                    step *= 15;
                }
            }

            // The minimum is rounded down to a multiple of step and the maximum derived from the
            // step count; range 0 to 255 with step 50 gives ceil(5.1) = 6 steps, minimum 0 and
            // maximum 300.
            int steps2 = (int)Math.Ceiling(span / step);
            float newMin = MinValue / step;
            newMin = (float)Math.Floor(newMin);
            newMin *= step;

            float newMax = (steps2 * step) + newMin;
            // Rounding the minimum down can leave the top short, so one more step is added; range
            // 30 to 280 gives 5 steps of 50 from 0, which ends at 250, so it grows to 6 steps
            // ending at 300.
            if (newMax < MaxValue)
            {
                steps2++;
                newMax += step;
            }

            span = newMax - newMin;

            // Narrow sweeps keep at most 5 ticks and sweeps up to 180 degrees at most 8, retrying
            // with the largest divisor that splits the span evenly; range 0 to 1000 at 90 degrees
            // goes from 10 ticks to 4 of 250.
            if (Math.Abs(SpanAngle) <= 90)
            {
                if (steps2 > 5)
                {
                    for (int i = 4; i > 0; i--)
                    {
                        if ((span % i) == 0)
                        {
                            steps2 = i;
                            step = span / i;
                            break;
                        }
                    }
                }
            }
            else if (Math.Abs(SpanAngle) <= 180)
            {
                if (steps2 > 8)
                {
                    for (int i = 7; i > 0; i--)
                    {
                        if ((span % i) == 0)
                        {
                            steps2 = i;
                            step = span / i;
                            break;
                        }
                    }
                }
            }

            // The rounded range replaces the conversion's limits, so CurrentValue clamping and
            // Progress use these widened bounds.
            MinimumValue = newMin;
            MaximumValue = newMax;
            MajorTickCount = steps2;
            MajorTickStep = step;
        }
    }
}
