// Stands in for SkiaSharp.Views.Maui.SKPaintSurfaceEventArgs and the Color.ToSKColor extension
// (SkiaSharp.Views.Maui.Core package, not served here).
namespace SkiaSharp.Views.Maui
{
    /// <summary>
    /// The surface to draw on and its size, for one paint of an SKCanvasView.
    /// </summary>
    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
        {
            Surface = surface;
            Info = info;
        }

        public SKSurface Surface { get; }

        public SKImageInfo Info { get; }
    }

    public static class Extensions
    {
        /// <summary>
        /// The same colour as SkiaSharp's 8-bit ARGB colour.
        /// </summary>
        public static SKColor ToSKColor(this Color color)
        {
            return new SKColor((byte)(color.Red * 255), (byte)(color.Green * 255), (byte)(color.Blue * 255), (byte)(color.Alpha * 255));
        }
    }
}
