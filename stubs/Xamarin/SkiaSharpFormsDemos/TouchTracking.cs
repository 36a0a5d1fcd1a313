// Stands in for the touch-tracking and finger-paint types of the Xamarin "SkiaSharpFormsDemos" sample
// (TouchTracking.TouchEffect, TouchActionEventArgs, TouchActionType and FingerPaintPolyline), which the app
// carried in its own namespace. Written from DynamicPage's use of them: the XAML attaches a TouchEffect to the
// drawing Grid, and the platform (here the host) reports each finger through OnTouchAction.
using SkiaSharp;
using Xamarin.Forms;

namespace CalvoVia
{
    public enum TouchActionType
    {
        Entered,
        Pressed,
        Moved,
        Released,
        Exited,
        Cancelled
    }

    public class TouchActionEventArgs : System.EventArgs
    {
        public TouchActionEventArgs(long id, TouchActionType type, Point location, bool isInContact)
        {
            Id = id;
            Type = type;
            Location = location;
            IsInContact = isInContact;
        }

        public long Id { get; private set; }
        public TouchActionType Type { get; private set; }
        public Point Location { get; private set; }
        public bool IsInContact { get; private set; }
    }

    public delegate void TouchActionEventHandler(object sender, TouchActionEventArgs args);

    public class TouchEffect : RoutingEffect
    {
        public event TouchActionEventHandler TouchAction;

        public TouchEffect() : base("CalvoVia.TouchEffect")
        {
        }

        /// <summary>
        /// Capture does nothing here; in the sample the platform effects read it to keep tracking a
        /// finger that leaves the element.
        /// </summary>
        public bool Capture { set; get; }

        // called by the platform for each touch on the element the effect is attached to
        public void OnTouchAction(Element element, TouchActionEventArgs args)
        {
            TouchAction?.Invoke(element, args);
        }
    }

    public class FingerPaintPolyline
    {
        public FingerPaintPolyline()
        {
            Path = new SKPath();
        }

        public SKPath Path { set; get; }
        public Color StrokeColor { set; get; }
        public float StrokeWidth { set; get; }
    }
}
