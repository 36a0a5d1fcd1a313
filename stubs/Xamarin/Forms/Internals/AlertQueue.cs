// Part of the Xamarin.Forms stand-in: the alerts and action sheets that pages open (DisplayAlert,
// DisplayActionSheet). Each waits until the host answers it with one of its buttons.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Forms.Internals
{
    // an open alert or action sheet, as the host shows it
    public sealed class HostAlert
    {
        internal readonly TaskCompletionSource<string> Answer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

        internal HostAlert(Page page, string title, string message, bool isActionSheet, IReadOnlyList<string> buttons, string cancel)
        {
            Cancel = cancel;
            Page = page;
            Title = title;
            Message = message;
            IsActionSheet = isActionSheet;
            Buttons = buttons;
        }

        public Page Page { get; }
        public string Title { get; }
        public string Message { get; }
        public bool IsActionSheet { get; }
        public IReadOnlyList<string> Buttons { get; }

        // the answer when the alert is dismissed with Back
        internal string Cancel { get; }
    }

    static class AlertQueue
    {
        static readonly List<HostAlert> open = new List<HostAlert>();

        public static bool HasOpen
        {
            get
            {
                lock (open) return open.Count > 0;
            }
        }

        // the newest open alert: the one on top
        public static HostAlert Top
        {
            get
            {
                lock (open) return open.LastOrDefault();
            }
        }

        public static Task<string> Open(Page page, string title, string message, bool isActionSheet, IReadOnlyList<string> buttons, string cancel)
        {
            var alert = new HostAlert(page, title, message, isActionSheet, buttons.ToList(), cancel);
            lock (open) open.Add(alert);
            return alert.Answer.Task;
        }

        public static void Answer(string button)
        {
            HostAlert alert;
            lock (open)
            {
                alert = open.LastOrDefault() ?? throw new InvalidOperationException("No alert is open.");
                if (!alert.Buttons.Contains(button))
                    throw new ArgumentException($"The alert has no button \"{button}\" (it has: {string.Join(", ", alert.Buttons)}).", nameof(button));
                open.Remove(alert);
            }
            alert.Answer.SetResult(button);
        }

        public static void Dismiss()
        {
            HostAlert alert;
            lock (open)
            {
                alert = open.LastOrDefault() ?? throw new InvalidOperationException("No alert is open.");
                open.Remove(alert);
            }
            alert.Answer.SetResult(alert.Cancel);
        }

        public static void Clear()
        {
            lock (open) open.Clear();
        }
    }
}
