// Stands in for Android.Widget.Toast (Mono.Android): a shown toast is handed to the host, which prints it.
using Android.App;
using Android.Content;

namespace Android.Widget
{
    public enum ToastLength
    {
        Short = 0,
        Long = 1
    }

    public class Toast : Java.Lang.Object
    {
        private readonly string text;
        private readonly ToastLength duration;

        private Toast(string text, ToastLength duration)
        {
            this.text = text;
            this.duration = duration;
        }

        public static Toast MakeText(Context context, string text, ToastLength duration)
        {
            return new Toast(text, duration);
        }

        public void Show()
        {
            HostBridge.AddToast(new HostToast(text, duration == ToastLength.Long));
        }
    }
}
