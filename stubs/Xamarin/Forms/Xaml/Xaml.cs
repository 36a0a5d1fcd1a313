// Stand-in for the Xamarin.Forms.Xaml surface (Xamarin.Forms.Xaml and Xamarin.Forms.Core): [XamlCompilation]
// (no effect here), the attribute by which a generated InitializeComponent finds its embedded .xaml, the
// LoadFromXaml extension it calls, XamlParseException, and OnPlatform<T>/On used inside XAML.
using System;
using System.Collections.Generic;
using System.Xml;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Xaml
{
    [Flags]
    public enum XamlCompilationOptions
    {
        Skip = 1 << 0,
        Compile = 1 << 1
    }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Module | AttributeTargets.Class, Inherited = false)]
    public sealed class XamlCompilationAttribute : Attribute
    {
        public XamlCompilationAttribute(XamlCompilationOptions xamlCompilationOptions)
        {
            XamlCompilationOptions = xamlCompilationOptions;
        }

        public XamlCompilationOptions XamlCompilationOptions { get; set; }
    }

    // written by the XAML build step into the app's assembly: which embedded resource holds the XAML of which type
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class XamlResourceIdAttribute : Attribute
    {
        public XamlResourceIdAttribute(string resourceId, string path, Type type)
        {
            ResourceId = resourceId;
            Path = path;
            Type = type;
        }

        public string ResourceId { get; set; }
        public string Path { get; set; }
        public Type Type { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class XamlFilePathAttribute : Attribute
    {
        public XamlFilePathAttribute(string filePath)
        {
            FilePath = filePath;
        }

        public string FilePath { get; }
    }

    public class XamlParseException : Exception
    {
        public XamlParseException(string message) : base(message)
        {
        }

        public XamlParseException(string message, IXmlLineInfo xmlInfo, Exception innerException = null)
            : base(xmlInfo != null && xmlInfo.HasLineInfo() ? $"Position {xmlInfo.LineNumber}:{xmlInfo.LinePosition}. {message}" : message, innerException)
        {
            XmlInfo = xmlInfo;
        }

        public IXmlLineInfo XmlInfo { get; }
    }

    public static class Extensions
    {
        // builds the element tree of the XAML embedded for 'callingType' onto 'view' (its x:Class instance)
        public static TXaml LoadFromXaml<TXaml>(this TXaml view, Type callingType)
        {
            XamlLoader.Load(view, callingType);
            return view;
        }

        public static TXaml LoadFromXaml<TXaml>(this TXaml view, string xaml)
        {
            XamlLoader.Load(view, xaml, view?.GetType().Assembly);
            return view;
        }
    }
}

namespace Xamarin.Forms
{
    // a value per platform; this host is Android
    [ContentProperty("Platforms")]
    public class OnPlatform<T>
    {
        T android, ios, @default;
        bool hasAndroid, hasDefault;

        public T Android { get => android; set { android = value; hasAndroid = true; } }
        public T iOS { get => ios; set => ios = value; }
        public T Default { get => @default; set { @default = value; hasDefault = true; } }
        public IList<On> Platforms { get; } = new List<On>();

        public static implicit operator T(OnPlatform<T> onPlatform)
        {
            foreach (var on in onPlatform.Platforms)
            {
                if (on.Platform == null || !on.Platform.Contains(Device.RuntimePlatform)) continue;
                if (ValueConversion.TryConvert(on.Value, typeof(T), out var value)) return (T)value;
            }
            if (onPlatform.hasAndroid) return onPlatform.android;
            return onPlatform.hasDefault ? onPlatform.@default : default(T);
        }
    }

    [ContentProperty("Value")]
    public sealed class On
    {
        public IList<string> Platform { get; set; }
        public object Value { get; set; }
    }
}
