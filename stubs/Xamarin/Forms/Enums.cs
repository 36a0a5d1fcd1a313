// Stand-in for the Xamarin.Forms enumerations the app and its XAML name (Xamarin.Forms.Core).
using System;

namespace Xamarin.Forms
{
    public enum StackOrientation { Vertical, Horizontal }
    public enum ScrollOrientation { Vertical, Horizontal, Both, Neither }
    public enum ScrollToPosition { MakeVisible, Start, Center, End }
    public enum TextAlignment { Start, Center, End }
    public enum LineBreakMode { NoWrap, WordWrap, CharacterWrap, HeadTruncation, TailTruncation, MiddleTruncation }

    [Flags]
    public enum FontAttributes { None = 0, Bold = 1, Italic = 2 }

    public enum NamedSize { Default, Micro, Small, Medium, Large, Body, Header, Title, Subtitle, Caption }
    public enum ReturnType { Default, Done, Go, Next, Search, Send }
    public enum SeparatorVisibility { Default, None }
    public enum ListViewSelectionMode { None, Single }
    public enum Aspect { AspectFit, AspectFill, Fill }
    public enum ToolbarItemOrder { Default, Primary, Secondary }
    public enum DependencyFetchTarget { GlobalInstance, NewInstance }
    public enum WebNavigationEvent { Back = 1, Forward, NewPage, Refresh }
    public enum WebNavigationResult { Success = 1, Cancel, Timeout, Failure }

    [Flags]
    public enum AbsoluteLayoutFlags
    {
        None = 0,
        XProportional = 1 << 0,
        YProportional = 1 << 1,
        WidthProportional = 1 << 2,
        HeightProportional = 1 << 3,
        PositionProportional = XProportional | YProportional,
        SizeProportional = WidthProportional | HeightProportional,
        All = ~0
    }
}
