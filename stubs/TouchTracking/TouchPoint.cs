// Stands in for TouchTracking.TouchPoint (TouchTracking library, not served here). The app only
// creates one per chart point of the throttle curve (ThrottleSensitivityView) and keeps them in
// InteractiveView.touchPoints; no member of it is read.
namespace TouchTracking
{
    public class TouchPoint
    {
    }
}
