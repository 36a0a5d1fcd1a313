// Stand-in for SignaturePad.Forms SignaturePadView: the strokes that the host draws on the pad (Host.Sign),
// read back as Points (strokes separated by an empty point) and as an image rendered with the served SkiaSharp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SkiaSharp;
using Xamarin.Forms;

namespace SignaturePad.Forms
{
    public enum SignatureImageFormat
    {
        Png,
        Jpeg
    }

    public class ImageConstructionSettings
    {
        public Color? StrokeColor { get; set; }
        public Color? BackgroundColor { get; set; }
        public float? StrokeWidth { get; set; }
        public bool? ShouldCrop { get; set; }
    }

    public class SignaturePadView : View
    {
        public static readonly BindableProperty StrokeColorProperty = BindableProperty.Create(nameof(StrokeColor), typeof(Color), typeof(SignaturePadView), Color.Black);
        public static readonly BindableProperty StrokeWidthProperty = BindableProperty.Create(nameof(StrokeWidth), typeof(float), typeof(SignaturePadView), 2f);
        /// <summary>
        /// PromptText and CaptionText are only stored in this stub; nothing shows them, unlike
        /// SignaturePad.Forms, which shows them as the pad's prompt and caption.
        /// </summary>
        public static readonly BindableProperty PromptTextProperty = BindableProperty.Create(nameof(PromptText), typeof(string), typeof(SignaturePadView), null);
        public static readonly BindableProperty CaptionTextProperty = BindableProperty.Create(nameof(CaptionText), typeof(string), typeof(SignaturePadView), null);

        readonly List<Point[]> strokes = new List<Point[]>();

        public Color StrokeColor { get => (Color)GetValue(StrokeColorProperty); set => SetValue(StrokeColorProperty, value); }
        public float StrokeWidth { get => (float)GetValue(StrokeWidthProperty); set => SetValue(StrokeWidthProperty, value); }
        public string PromptText { get => (string)GetValue(PromptTextProperty); set => SetValue(PromptTextProperty, value); }
        public string CaptionText { get => (string)GetValue(CaptionTextProperty); set => SetValue(CaptionTextProperty, value); }

        public bool IsBlank => strokes.Count == 0;

        public IEnumerable<Point> Points
        {
            get
            {
                var all = new List<Point>();
                foreach (var stroke in strokes)
                {
                    if (all.Count > 0) all.Add(Point.Zero);
                    all.AddRange(stroke);
                }
                return all;
            }
        }

        public event EventHandler StrokeCompleted;
        public event EventHandler Cleared;

        public void Clear()
        {
            strokes.Clear();
            Cleared?.Invoke(this, EventArgs.Empty);
        }

        internal void AddStroke(Point[] stroke)
        {
            if (stroke == null || stroke.Length == 0) return;
            strokes.Add(stroke.ToArray());
            StrokeCompleted?.Invoke(this, EventArgs.Empty);
        }

        public Task<Stream> GetImageStreamAsync(SignatureImageFormat format, bool shouldCrop = true, bool keepAspectRatio = true) =>
            GetImageStreamAsync(format, new ImageConstructionSettings { ShouldCrop = shouldCrop });

        public Task<Stream> GetImageStreamAsync(SignatureImageFormat format, ImageConstructionSettings settings)
        {
            var stroke = settings.StrokeColor ?? StrokeColor;
            var background = settings.BackgroundColor ?? BackgroundColor;
            var width = settings.StrokeWidth ?? StrokeWidth;
            bool crop = settings.ShouldCrop ?? true;
            var copy = strokes.Select(s => s.ToArray()).ToList();
            double viewWidth = Width, viewHeight = Height;
            return Task.Run(() => copy.Count == 0 ? null : Render(copy, format, stroke, background, width, crop, viewWidth, viewHeight));
        }

        static Stream Render(List<Point[]> strokes, SignatureImageFormat format, Color stroke, Color background, float strokeWidth, bool crop, double viewWidth, double viewHeight)
        {
            var all = strokes.SelectMany(s => s).ToList();
            float pad = strokeWidth;
            float left = 0, top = 0;
            float width = (float)(viewWidth > 0 ? viewWidth : all.Max(p => p.X) + pad);
            float height = (float)(viewHeight > 0 ? viewHeight : all.Max(p => p.Y) + pad);
            if (crop)
            {
                left = (float)all.Min(p => p.X) - pad;
                top = (float)all.Min(p => p.Y) - pad;
                width = (float)all.Max(p => p.X) + pad - left;
                height = (float)all.Max(p => p.Y) + pad - top;
            }
            var info = new SKImageInfo(Math.Max(1, (int)Math.Ceiling(width)), Math.Max(1, (int)Math.Ceiling(height)));
            using (var surface = SKSurface.Create(info))
            {
                var canvas = surface.Canvas;
                canvas.Clear(background.IsDefault ? (format == SignatureImageFormat.Png ? SKColors.Transparent : SKColors.White) : ToSkia(background));
                using (var paint = new SKPaint { Color = ToSkia(stroke.IsDefault ? Color.Black : stroke), StrokeWidth = strokeWidth, Style = SKPaintStyle.Stroke, IsAntialias = true, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round })
                {
                    foreach (var points in strokes)
                    {
                        using (var path = new SKPath())
                        {
                            path.MoveTo((float)points[0].X - left, (float)points[0].Y - top);
                            foreach (var point in points.Skip(1)) path.LineTo((float)point.X - left, (float)point.Y - top);
                            if (points.Length == 1) path.LineTo((float)points[0].X - left + 0.1f, (float)points[0].Y - top);
                            canvas.DrawPath(path, paint);
                        }
                    }
                }
                using (var image = surface.Snapshot())
                using (var data = image.Encode(format == SignatureImageFormat.Png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, 100))
                {
                    var stream = new MemoryStream();
                    data.SaveTo(stream);
                    stream.Position = 0;
                    return stream;
                }
            }
        }

        static SKColor ToSkia(Color color) =>
            new SKColor((byte)(color.R * 255), (byte)(color.G * 255), (byte)(color.B * 255), (byte)(color.A * 255));
    }
}
