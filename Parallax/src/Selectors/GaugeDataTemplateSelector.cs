namespace Parallax.Selectors;

using Microsoft.Maui.Graphics;
using Parallax.Models;

/// <summary>
/// A data template selector that chooses the layout for a gauge
/// </summary>
public class GaugeDataTemplateSelector : DataTemplateSelector
{
    /// <summary>
    /// The data template for digital gauges
    /// </summary>
    public DataTemplate DigitalTemplate { get; set; }

    /// <summary>
    /// The data template for dial gauges
    /// </summary>
    public DataTemplate GaugeTemplate { get; set; }

    /// <summary>
    /// The data template for graph gauges
    /// </summary>
    public DataTemplate GraphTemplate { get; set; }

    /// <summary>
    /// Selects the data template matching the gauge type of the item.
    /// </summary>
    /// <param name="item">The object informaiton associated with this select event</param>
    /// <param name="container">The container this extension is attached to.</param>
    protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
    {
        // Non-gauge items and gauges of any other type fall back to the digital template.
        DataTemplate result = this.DigitalTemplate;

        if (item is Gauge)
        {
            // A template that was never set returns null for its gauge type.
            switch ((item as Gauge).GaugeType)
            {
                case Gauge.Types.GAUGE:
                    result = GaugeTemplate;
                    break;

                case Gauge.Types.GRAPH:
                    result = GraphTemplate;
                    break;

                default:
                    break;
            }
        }

        return result;
    }
}
