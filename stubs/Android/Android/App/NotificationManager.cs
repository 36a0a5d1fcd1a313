// Stands in for Android.App.NotificationManager (Mono.Android): the app's notifications in the status bar.
namespace Android.App
{
    public class NotificationManager : Java.Lang.Object
    {
        // Removes the app's notifications; nothing in this stand-in posts one, so there is none to remove.
        public void CancelAll()
        {
        }
    }
}
