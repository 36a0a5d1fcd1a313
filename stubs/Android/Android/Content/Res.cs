// Stands in for Android.Content.Res.Configuration (Mono.Android): the device configuration handed to OnConfigurationChanged.
namespace Android.Content.Res
{
    public class Configuration : Java.Lang.Object
    {
    }
}
