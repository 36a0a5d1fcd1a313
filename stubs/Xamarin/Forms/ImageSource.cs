// Stand-in for Xamarin.Forms ImageSource (Xamarin.Forms.Core): a picture from a file name, an embedded
// resource, a stream or a URI. Nothing is decoded: the host shows where a picture comes from.
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public abstract class ImageSource : Element
    {
        public static ImageSource FromFile(string file) => new FileImageSource { File = file };

        public static ImageSource FromStream(Func<Stream> stream) => new StreamImageSource { Stream = token => Task.FromResult(stream()) };

        public static ImageSource FromUri(Uri uri) => new UriImageSource { Uri = uri };

        public static ImageSource FromResource(string resource, Assembly sourceAssembly = null)
        {
            sourceAssembly = sourceAssembly ?? Assembly.GetCallingAssembly();
            return new StreamImageSource { Stream = token => Task.FromResult(sourceAssembly.GetManifestResourceStream(resource)) };
        }

        public static ImageSource FromResource(string resource, Type resolvingType) => FromResource(resource, resolvingType.Assembly);

        /// <summary>
        /// Any string becomes a FileImageSource in this stub, even an absolute non-file URI, which
        /// Xamarin.Forms turns into a UriImageSource.
        /// </summary>
        public static implicit operator ImageSource(string source) => FromFile(source);

        public static implicit operator ImageSource(Uri uri) => FromUri(uri);
    }

    public sealed class FileImageSource : ImageSource
    {
        public string File { get; set; }

        public static implicit operator FileImageSource(string file) => new FileImageSource { File = file };

        public override string ToString() => "File: " + File;
    }

    public sealed class StreamImageSource : ImageSource
    {
        public Func<CancellationToken, Task<Stream>> Stream { get; set; }

        public override string ToString() => "Stream";
    }

    public sealed class UriImageSource : ImageSource
    {
        public Uri Uri { get; set; }

        public override string ToString() => "Uri: " + Uri;
    }
}
