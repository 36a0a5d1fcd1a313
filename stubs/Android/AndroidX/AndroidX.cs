// Stands in for AndroidX.Core (ContextCompat) and AndroidX.AppCompat (AlertDialog with its Builder): they hand on to the platform classes.
using System;
using Android.Content;
using Android.Content.PM;

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        public static Permission CheckSelfPermission(Context context, string permission)
        {
            return context.CheckSelfPermission(permission);
        }

        public static void StartForegroundService(Context context, Intent intent)
        {
            context.StartForegroundService(intent);
        }
    }
}

namespace AndroidX.AppCompat.App
{
    public class AlertDialog : Android.App.Dialog
    {
        internal AlertDialog()
        {
        }

        public class Builder : Java.Lang.Object
        {
            /// <summary>
            /// Every call to Show shows and returns this same dialog instance, unlike AndroidX,
            /// whose Builder creates a new AlertDialog each time it is shown.
            /// </summary>
            private readonly AlertDialog dialog = new AlertDialog();

            public Builder(Context context)
            {
            }

            public Builder SetTitle(string title)
            {
                dialog.Title = title;
                return this;
            }

            public Builder SetMessage(string message)
            {
                dialog.Message = message;
                return this;
            }

            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                dialog.SetButton(ButtonNeutral, text, handler);
                return this;
            }

            public AlertDialog Show()
            {
                dialog.Show();
                return dialog;
            }
        }
    }
}
