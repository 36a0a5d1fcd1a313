// Stands in for Android.Graphics Bitmap and BitmapFactory (Mono.Android): decoding, scaling and JPEG compression done with SkiaSharp.
using System.IO;
using SkiaSharp;

namespace Android.Graphics
{
    public class Bitmap : Java.Lang.Object
    {
        internal Bitmap(SKBitmap pixels)
        {
            Pixels = pixels;
        }

        internal SKBitmap Pixels { get; }

        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
        {
            var info = new SKImageInfo(dstWidth, dstHeight, src.Pixels.ColorType, src.Pixels.AlphaType);
            return new Bitmap(src.Pixels.Resize(info, filter ? SKFilterQuality.Medium : SKFilterQuality.None));
        }

        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            using (var image = SKImage.FromBitmap(Pixels))
            using (var data = image.Encode(format.Encoding, quality))
            {
                if (data == null)
                {
                    return false;
                }
                data.SaveTo(stream);
                return true;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Pixels.Dispose();
            }
        }

        public sealed class CompressFormat : Java.Lang.Object
        {
            private CompressFormat(SKEncodedImageFormat encoding)
            {
                Encoding = encoding;
            }

            public static CompressFormat Jpeg { get; } = new CompressFormat(SKEncodedImageFormat.Jpeg);

            internal SKEncodedImageFormat Encoding { get; }
        }
    }

    public static class BitmapFactory
    {
        // Null when the bytes are no image.
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
        {
            var pixels = SKBitmap.Decode(new System.ReadOnlySpan<byte>(data, offset, length));
            return pixels == null ? null : new Bitmap(pixels);
        }

        // With InJustDecodeBounds only fills OutWidth/OutHeight and returns null; InSampleSize > 1 divides both sides by it.
        public static Bitmap DecodeFile(string pathName, Options opts)
        {
            using (var codec = SKCodec.Create(pathName))
            {
                if (codec == null)
                {
                    return null;
                }
                // The opts argument must not be null here, while Android accepts null; these sizes
                // also stay the file's full size after InSampleSize shrinks the bitmap, where
                // Android reports the output size.
                opts.OutWidth = codec.Info.Width;
                opts.OutHeight = codec.Info.Height;
                if (opts.InJustDecodeBounds)
                {
                    return null;
                }
                var pixels = SKBitmap.Decode(codec);
                // An InSampleSize of 3 divides each side by 3 here, while Android rounds it down
                // to a power of 2, so 3 acts as 2.
                var sampleSize = opts.InSampleSize > 1 ? opts.InSampleSize : 1;
                if (sampleSize > 1)
                {
                    var info = new SKImageInfo(pixels.Width / sampleSize, pixels.Height / sampleSize, pixels.ColorType, pixels.AlphaType);
                    var sampled = pixels.Resize(info, SKFilterQuality.Low);
                    pixels.Dispose();
                    pixels = sampled;
                }
                return new Bitmap(pixels);
            }
        }

        public class Options : Java.Lang.Object
        {
            public bool InJustDecodeBounds { get; set; }

            public int InSampleSize { get; set; }

            public int OutWidth { get; internal set; }

            public int OutHeight { get; internal set; }
        }
    }
}
