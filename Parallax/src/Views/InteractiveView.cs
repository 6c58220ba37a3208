using TouchTracking;

namespace Parallax.Views
{
    /// <summary>
    /// A content view that keeps one touch point per point a person can drag on it; the view that
    /// derives from it (ThrottleSensitivityView) fills touchPoints.
    /// </summary>
    public class InteractiveView : ContentView
    {
        protected TouchPoint[] touchPoints;
    }
}
