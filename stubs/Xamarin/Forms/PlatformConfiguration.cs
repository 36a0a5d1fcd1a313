// Stand-in for Xamarin.Forms platform-specifics (Xamarin.Forms.Core, PlatformConfiguration): Page.On<iOS>() and
// iOSSpecific.Page.SetUseSafeArea, which the pages call; on this Android-like host the setting is only kept.
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public interface IConfigPlatform
    {
    }

    public interface IPlatformElementConfiguration<out TConsumer, out TElement> where TConsumer : IConfigPlatform where TElement : Element
    {
        TElement Element { get; }
    }
}

namespace Xamarin.Forms.Internals
{
    sealed class PlatformElementConfiguration<TConsumer, TElement> : IPlatformElementConfiguration<TConsumer, TElement>
        where TConsumer : IConfigPlatform where TElement : Element
    {
        public PlatformElementConfiguration(TElement element)
        {
            Element = element;
        }

        public TElement Element { get; }
    }
}

namespace Xamarin.Forms.PlatformConfiguration
{
    public sealed class Android : IConfigPlatform
    {
    }

    public sealed class iOS : IConfigPlatform
    {
    }
}

namespace Xamarin.Forms.PlatformConfiguration.iOSSpecific
{
    using FormsElement = Xamarin.Forms.Page;

    public static class Page
    {
        public static readonly BindableProperty UseSafeAreaProperty = BindableProperty.Create("UseSafeArea", typeof(bool), typeof(Page), false);

        public static bool GetUseSafeArea(BindableObject element) => (bool)element.GetValue(UseSafeAreaProperty);

        public static void SetUseSafeArea(BindableObject element, bool value) => element.SetValue(UseSafeAreaProperty, value);

        public static IPlatformElementConfiguration<iOS, FormsElement> SetUseSafeArea(this IPlatformElementConfiguration<iOS, FormsElement> config, bool value)
        {
            SetUseSafeArea(config.Element, value);
            return config;
        }

        public static bool UsingSafeArea(this IPlatformElementConfiguration<iOS, FormsElement> config) => GetUseSafeArea(config.Element);
    }
}

namespace Xamarin.Forms.PlatformConfiguration.AndroidSpecific
{
    // LoginPage.xaml.cs imports this namespace and calls nothing from it; the namespace needs a type to exist.
    public enum WindowSoftInputModeAdjust
    {
        Pan,
        Resize,
        Unspecified
    }
}
