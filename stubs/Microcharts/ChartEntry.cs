// Stands in for Microcharts.ChartEntry (Microcharts package, not served here): one chart point,
// with only the members the app calls.
using SkiaSharp;

namespace Microcharts
{
    /// <summary>
    /// One value of a chart with its label, value label and colour.
    /// </summary>
    public class ChartEntry
    {
        public ChartEntry(float? value)
        {
            Value = value;
        }

        public float? Value { get; }

        public string Label { get; set; }

        public string ValueLabel { get; set; }

        public SKColor Color { get; set; } = SKColors.Black;
    }
}
