/*
 * Plain data holder for one readiness row: an id, a main text and a detail text, each text with
 * its own MAUI Color.
 */
using Microsoft.Maui.Graphics;


namespace DrasaRio.Models
{
    public class ReadinessItem
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public Color TextColor { get; set; }
        public string DetailText { get; set; }
        public Color DetailTextColor { get; set; }
    }
}
