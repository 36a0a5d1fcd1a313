// Stand-in for SkiaSharp.Views.Forms SKCanvasView: a canvas the app paints in PaintSurface. InvalidateSurface
// (and a new size) raises PaintSurface on the UI loop with a real SKSurface of the served SkiaSharp, sized as
// the view is laid out (one pixel per unit); the last painted picture is kept.
using System;
using SkiaSharp;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace SkiaSharp.Views.Forms
{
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

    public class SKCanvasView : View
    {
        public static readonly BindableProperty IgnorePixelScalingProperty = BindableProperty.Create(nameof(IgnorePixelScaling), typeof(bool), typeof(SKCanvasView), false);
        public static readonly BindableProperty EnableTouchEventsProperty = BindableProperty.Create(nameof(EnableTouchEvents), typeof(bool), typeof(SKCanvasView), false);

        bool invalidated;

        public bool IgnorePixelScaling { get => (bool)GetValue(IgnorePixelScalingProperty); set => SetValue(IgnorePixelScalingProperty, value); }
        public bool EnableTouchEvents { get => (bool)GetValue(EnableTouchEventsProperty); set => SetValue(EnableTouchEventsProperty, value); }

        public SKSize CanvasSize => new SKSize((float)Math.Max(0, Width), (float)Math.Max(0, Height));

        // the picture of the last PaintSurface
        public SKImage Snapshot { get; private set; }

        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

        public void InvalidateSurface()
        {
            if (invalidated) return;
            invalidated = true;
            Device.BeginInvokeOnMainThread(Paint);
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            InvalidateSurface();
        }

        void Paint()
        {
            invalidated = false;
            var size = CanvasSize;
            if (size.Width < 1 || size.Height < 1) return;
            var info = new SKImageInfo((int)size.Width, (int)size.Height);
            using (var surface = SKSurface.Create(info))
            {
                PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
                Snapshot?.Dispose();
                Snapshot = surface.Snapshot();
            }
        }
    }
}
