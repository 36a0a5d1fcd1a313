// Stands in for Android.App.Dialog and AlertDialog with its Builder (Mono.Android): a shown dialog goes to the host, which prints it and answers one of its buttons.
using System;
using System.Collections.Generic;
using Android.Content;

namespace Android.App
{
    public class Dialog : Java.Lang.Object
    {
        internal const int ButtonPositive = -1;
        internal const int ButtonNegative = -2;
        internal const int ButtonNeutral = -3;

        internal Dialog()
        {
        }

        internal string Title { get; set; }

        internal string Message { get; set; }

        internal bool Cancelable { get; set; } = true;

        // In the order Android lays them out: neutral, negative, positive.
        internal List<DialogButton> Buttons { get; } = new List<DialogButton>();

        public void Show()
        {
            HostBridge.ShowDialog(this);
        }

        public void Dismiss()
        {
            HostBridge.DismissDialog(this);
        }

        internal void SetButton(int which, string text, EventHandler<DialogClickEventArgs> handler)
        {
            Buttons.RemoveAll(b => b.Which == which);
            Buttons.Add(new DialogButton(which, text, handler));
            Buttons.Sort((a, b) => a.Which.CompareTo(b.Which));
        }

        internal sealed class DialogButton
        {
            public DialogButton(int which, string text, EventHandler<DialogClickEventArgs> handler)
            {
                Which = which;
                Text = text;
                Handler = handler;
            }

            public int Which { get; }

            public string Text { get; }

            public EventHandler<DialogClickEventArgs> Handler { get; }
        }
    }

    public class AlertDialog : Dialog
    {
        internal AlertDialog()
        {
        }

        public class Builder : Java.Lang.Object
        {
            /// <summary>
            /// This stub keeps one dialog per builder, so Show and Create return the same instance
            /// every time; Android's builder creates a new AlertDialog on each create or show.
            /// </summary>
            private readonly AlertDialog dialog = new AlertDialog();

            /// <summary>
            /// The context is ignored here, whereas Android's builder uses it for the dialog's
            /// theme and window.
            /// </summary>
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

            public Builder SetMessage(Java.Lang.ICharSequence message)
            {
                dialog.Message = message?.ToString();
                return this;
            }

            public Builder SetCancelable(bool cancelable)
            {
                dialog.Cancelable = cancelable;
                return this;
            }

            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                dialog.SetButton(ButtonNegative, text, handler);
                return this;
            }

            public AlertDialog Show()
            {
                dialog.Show();
                return dialog;
            }

            internal AlertDialog Create() => dialog;
        }
    }
}
