// Stands in for SkiaSharp.Views.Maui.Controls.SKCanvasView (SkiaSharp.Views.Maui.Controls package,
// not served here), with the members the app calls. It draws with the real SkiaSharp into an
// off-screen surface the size of the view.
namespace SkiaSharp.Views.Maui.Controls
{
    /// <summary>
    /// A view whose content is drawn by the PaintSurface handler on a SkiaSharp surface.
    /// </summary>
    public class SKCanvasView : View
    {
        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

        /// <summary>
        /// Redraws the view: a new surface of the view's size (its requested size until it is laid
        /// out) is handed to PaintSurface. A view without a size draws nothing.
        /// </summary>
        public void InvalidateSurface()
        {
            int width = (int)(Width > 0 ? Width : WidthRequest);
            int height = (int)(Height > 0 ? Height : HeightRequest);
            if (width <= 0 || height <= 0)
            {
                return;
            }

            var info = new SKImageInfo(width, height);
            using var surface = SKSurface.Create(info);
            PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
            surface.Canvas.Flush();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            InvalidateSurface();
        }
    }
}
