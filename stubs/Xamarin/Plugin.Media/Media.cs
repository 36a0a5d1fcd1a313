// Stand-in for Xam.Plugin.Media (Plugin.Media, Plugin.Media.Abstractions): the camera. TakePhotoAsync saves a
// JPEG under the app's Pictures folder: the picture the host supplied (Host.NextPhoto), else a blank one, sized
// and compressed as the options ask (drawn with the served SkiaSharp).
using System;
using System.IO;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;
using SkiaSharp;

namespace Plugin.Media.Abstractions
{
    public enum PhotoSize
    {
        Small,
        Medium,
        Large,
        Full,
        Custom,
        MaxWidthHeight
    }

    public class StoreMediaOptions
    {
        public string Directory { get; set; }
        public string Name { get; set; }
    }

    public class StoreCameraMediaOptions : StoreMediaOptions
    {
        public PhotoSize PhotoSize { get; set; } = PhotoSize.Full;
        public int? MaxWidthHeight { get; set; }
        public int CustomPhotoSize { get; set; } = 100;
        public int CompressionQuality { get; set; } = 100;
        public bool? AllowCropping { get; set; }
        public bool SaveToAlbum { get; set; }
    }

    public sealed class MediaFile : IDisposable
    {
        public MediaFile(string path, Func<Stream> streamGetter)
        {
            Path = path;
            this.streamGetter = streamGetter;
        }

        readonly Func<Stream> streamGetter;

        public string Path { get; }
        public string AlbumPath { get; set; }
        public Stream GetStream() => streamGetter();
        public void Dispose()
        {
        }
    }

    public interface IMedia
    {
        Task<bool> Initialize();
        bool IsCameraAvailable { get; }
        bool IsTakePhotoSupported { get; }
        Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options);
    }
}

namespace Plugin.Media
{
    public static class CrossMedia
    {
        static readonly IMedia current = new MediaImplementation();

        public static bool IsSupported => true;
        public static IMedia Current => current;
    }

    sealed class MediaImplementation : IMedia
    {
        // a picture file for the next photo (set by the host); used once
        internal static string NextPhoto;

        const int CameraWidth = 4000, CameraHeight = 3000;

        public Task<bool> Initialize() => Task.FromResult(true);
        /// <summary>
        /// Always true in this stub, unlike the plugin, which reports whether the device actually
        /// has a usable camera.
        /// </summary>
        public bool IsCameraAvailable => true;
        public bool IsTakePhotoSupported => true;

        /// <summary>
        /// SaveToAlbum and AllowCropping are ignored and AlbumPath is never set, unlike the plugin,
        /// which can copy the photo into the device gallery and offer cropping on some platforms;
        /// no camera permission is requested here either.
        /// </summary>
        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            var supplied = NextPhoto;
            NextPhoto = null;
            return Task.Run(() =>
            {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Pictures", options.Directory ?? "");
                Directory.CreateDirectory(folder);
                var path = UniquePath(folder, string.IsNullOrEmpty(options.Name) ? "IMG_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".jpg" : options.Name);

                using (var original = supplied != null ? SKBitmap.Decode(supplied) : Blank(CameraWidth, CameraHeight))
                {
                    if (original == null) throw new IOException("The picture " + supplied + " could not be read.");
                    var (width, height) = Scaled(original.Width, original.Height, options);
                    using (var sized = original.Resize(new SKImageInfo(width, height), SKFilterQuality.Medium))
                    using (var image = SKImage.FromBitmap(sized))
                    using (var data = image.Encode(SKEncodedImageFormat.Jpeg, Math.Max(1, Math.Min(100, options.CompressionQuality))))
                    using (var file = File.Create(path))
                        data.SaveTo(file);
                }
                return new MediaFile(path, () => File.OpenRead(path));
            });
        }

        static SKBitmap Blank(int width, int height)
        {
            var bitmap = new SKBitmap(width, height);
            bitmap.Erase(SKColors.White);
            return bitmap;
        }

        static (int, int) Scaled(int width, int height, StoreCameraMediaOptions options)
        {
            double scale;
            switch (options.PhotoSize)
            {
                case PhotoSize.Small: scale = 0.25; break;
                case PhotoSize.Medium: scale = 0.5; break;
                case PhotoSize.Large: scale = 0.75; break;
                case PhotoSize.Custom: scale = options.CustomPhotoSize / 100.0; break;
                case PhotoSize.MaxWidthHeight:
                    scale = options.MaxWidthHeight.HasValue ? Math.Min(1, options.MaxWidthHeight.Value / (double)Math.Max(width, height)) : 1;
                    break;
                default: scale = 1; break;
            }
            return (Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)));
        }

        static string UniquePath(string folder, string name)
        {
            var path = Path.Combine(folder, name);
            var stem = Path.GetFileNameWithoutExtension(name);
            var extension = Path.GetExtension(name);
            for (int i = 1; File.Exists(path); i++)
                path = Path.Combine(folder, $"{stem}_{i}{extension}");
            return path;
        }
    }
}
