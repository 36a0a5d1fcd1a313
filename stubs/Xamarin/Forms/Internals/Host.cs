// Part of the Xamarin.Forms stand-in: what the platform host (Android, here a console program or a test)
// does to a Forms application. This is the one host-facing class: it runs the UI loop, attaches the
// application and sends its lifecycle, gives the window a size, answers alerts, and acts for the user
// (taps, typing, picking, toggling, Back, scanning, drawing a signature).
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.Media;
using SignaturePad.Forms;
using ZXing.Net.Mobile.Forms;

namespace Xamarin.Forms.Internals
{
    public static class Host
    {
        // ---- the UI loop ----

        // starts the UI thread; posted actions, timers and awaits in the app's handlers run on it
        public static void Start() => UiLoop.Start();

        // stops the UI thread (what is still queued stays queued)
        public static void Stop() => UiLoop.Stop();

        // true on the UI thread
        public static bool IsUiThread => UiLoop.IsUiThread;

        // runs the action on the UI thread and waits for it; its exception is rethrown here
        public static void Invoke(Action action) => UiLoop.Invoke(action);

        // runs the function on the UI thread and returns its result
        public static T Invoke<T>(Func<T> func)
        {
            T result = default(T);
            UiLoop.Invoke(() => result = func());
            return result;
        }

        // waits until the app has settled: nothing queued or running, no handler still awaiting (except on an open
        // alert) and no timer due, for 'quiet' (default 100 ms) on end; false if 'timeout' passed first
        public static bool WaitIdle(TimeSpan timeout, TimeSpan? quiet = null) =>
            UiLoop.WaitIdle(timeout, quiet ?? TimeSpan.FromMilliseconds(100));

        // lets 'time' pass in real time with the loop running, then waits (up to 'time' again) until it is idle
        public static bool Wait(TimeSpan time)
        {
            System.Threading.Thread.Sleep(time);
            return WaitIdle(time < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : time);
        }

        // an exception that escaped an action, timer or 'async void' handler on the UI thread
        // (without a handler it is written to standard error)
        public static event Action<Exception> UnhandledException
        {
            add => UiLoop.UnhandledException += value;
            remove => UiLoop.UnhandledException -= value;
        }

        // forgets the application, its pages, alerts, messages, services, timers and the window size
        // (for a new application in the same process)
        public static void Reset()
        {
            UiLoop.Clear();
            AlertQueue.Clear();
            ModalPages.Clear();
            PageVisibility.Reset();
            LayoutEngine.Reset();
            MessagingCenter.Clear();
            DependencyService.Reset();
            Application.Current = null;
        }

        // ---- the application ----

        // the platform shows the application: its MainPage (and later ones) appear
        public static void LoadApplication(Application application) => Invoke(() =>
        {
            Application.Current = application;
            application.IsAttached = true;
            PageVisibility.Refresh();
        });

        public static void SendStart() => Invoke(() => Application.Current?.SendStart());
        public static void SendSleep() => Invoke(() => Application.Current?.SendSleep());
        public static void SendResume() => Invoke(() => Application.Current?.SendResume());

        // the page on top: the newest modal page, else MainPage, down through NavigationPages to the current page
        public static Page TopPage => Invoke(() => PageVisibility.Shown.LastOrDefault());

        // the window's size: the page on screen is laid out to it (SizeChanged, OnSizeAllocated, LayoutChanged)
        public static void SetSize(double width, double height) => Invoke(() => LayoutEngine.SetWindowSize(width, height));

        // the children of an element as Forms keeps them (content, layout children, a ListView's cells,
        // a ViewCell's view, a NavigationPage's pages, toolbar items, gesture recognizers)
        public static IReadOnlyList<Element> ChildrenOf(Element element)
        {
            if (element is ListView list) return list.TemplatedItems.Cast<Element>().ToList();
            return element.LogicalChildren.ToList();
        }

        // ---- alerts ----

        // the alert or action sheet on top, null if none is open
        public static HostAlert Alert => AlertQueue.Top;

        // answers the alert on top with one of its buttons
        public static void Answer(string button) => AlertQueue.Answer(button);

        // ---- the user ----

        // Back: closes an open alert; else the newest modal page's or MainPage's OnBackButtonPressed, and when that
        // returns false the modal page is popped; false when nothing took it (Android would close the activity)
        public static bool PressBack() => Invoke(() =>
        {
            if (AlertQueue.HasOpen)
            {
                AlertQueue.Dismiss();
                return true;
            }
            if (ModalPages.Stack.Count > 0)
            {
                var modal = ModalPages.Stack[ModalPages.Stack.Count - 1];
                if (!modal.SendBackButtonPressed()) ModalPages.Pop();
                return true;
            }
            var main = Application.Current?.MainPage;
            return main != null && main.SendBackButtonPressed();
        });

        public static void Click(Button button) => Act(button, button.SendClicked);
        public static void Click(ImageButton button) => Act(button, button.SendClicked);

        public static void Click(ToolbarItem item) => Invoke(() =>
        {
            NoAlert();
            if (!item.IsEnabled) throw new InvalidOperationException($"The toolbar item \"{item.Text}\" is disabled.");
            item.Activate();
        });

        // a tap on a view: its TapGestureRecognizers fire
        public static void Tap(View view) => Act(view, () =>
        {
            var recognizers = view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
            if (recognizers.Count == 0) throw new InvalidOperationException($"{Describe(view)} has no tap gesture.");
            foreach (var recognizer in recognizers) recognizer.SendTapped(view);
        });

        // a tap on row 'index' of a list: ItemSelected (unless SelectionMode is None), then ItemTapped
        public static void TapRow(ListView list, int index) => Act(list, () => list.NotifyRowTapped(index));

        // typing into an Entry or Editor: it takes the focus, its text becomes 'text' (up to MaxLength),
        // and with 'complete' the return key raises Completed
        public static void EnterText(InputView input, string text, bool complete = false) => Act(input, () =>
        {
            if (input.IsReadOnly) throw new InvalidOperationException($"{Describe(input)} is read-only.");
            input.Focus();
            text = text ?? "";
            input.Text = text.Length > input.MaxLength ? text.Substring(0, input.MaxLength) : text;
            if (complete)
            {
                if (input is Entry entry) entry.SendCompleted();
                else if (input is Editor editor) editor.SendCompleted();
            }
        });

        public static void EnterText(dotMorten.Xamarin.Forms.AutoSuggestBox box, string text) => Act(box, () => box.Text = text ?? "");

        public static void Pick(Picker picker, int index) => Act(picker, () =>
        {
            if (index < 0 || index >= picker.Items.Count) throw new ArgumentOutOfRangeException(nameof(index));
            picker.SelectedIndex = index;
        });

        public static void Pick(Picker picker, string item) => Act(picker, () =>
        {
            int index = picker.Items.IndexOf(item);
            if (index < 0) throw new ArgumentException($"{Describe(picker)} has no item \"{item}\" (it has: {string.Join(", ", picker.Items)}).", nameof(item));
            picker.SelectedIndex = index;
        });

        public static void Toggle(Switch toggle) => Act(toggle, () => toggle.IsToggled = !toggle.IsToggled);
        public static void Toggle(CheckBox box) => Act(box, () => box.IsChecked = !box.IsChecked);

        public static void SetTime(TimePicker picker, TimeSpan time) => Act(picker, () => picker.Time = time);

        // following a link in a WebView: Navigating may cancel it; false if it did
        public static bool FollowLink(WebView view, string url) => Invoke(() =>
        {
            bool followed = false;
            Act(view, () => followed = view.SendNavigating(url));
            return followed;
        });

        // the camera of a ZXingScannerPage on top reads a barcode; false if no scanning scanner page is on top
        public static bool Scan(string text, ZXing.BarcodeFormat format = ZXing.BarcodeFormat.QR_CODE) => Invoke(() =>
        {
            if (!(PageVisibility.Shown.LastOrDefault() is ZXingScannerPage scanner) || !scanner.IsScanning) return false;
            scanner.SendScanResult(new ZXing.Result(text, null, null, format));
            return true;
        });

        // one stroke of a signature, drawn on the pad
        public static void Sign(SignaturePadView pad, params Point[] stroke) => Act(pad, () => pad.AddStroke(stroke));

        // the picture the camera takes next (a file); without one, TakePhotoAsync gives a blank picture
        public static string NextPhoto
        {
            get => MediaImplementation.NextPhoto;
            set => MediaImplementation.NextPhoto = value;
        }

        // what the app hands to the system: "open <uri>", "dial <number>", "sms <numbers>: <text>"
        public static event Action<string> OutsideRequest;

        internal static void RequestOutside(string request)
        {
            var handler = OutsideRequest;
            if (handler != null) handler(request);
            else Console.WriteLine(request);
        }

        // ---- checks that the user can reach the element ----

        static void Act(VisualElement element, Action action) => Invoke(() =>
        {
            NoAlert();
            for (Element e = element; e != null; e = e.Parent)
            {
                if (e is VisualElement visual)
                {
                    if (!visual.IsVisible) throw new InvalidOperationException($"{Describe(element)} is not visible.");
                    if (!visual.IsEnabled) throw new InvalidOperationException($"{Describe(element)} is disabled.");
                    if (visual.InputTransparent) throw new InvalidOperationException($"{Describe(element)} does not take input.");
                }
                if (e is Page page)
                {
                    if (!PageVisibility.Shown.Contains(page)) throw new InvalidOperationException($"{Describe(element)} is not on the page shown.");
                    action();
                    return;
                }
            }
            throw new InvalidOperationException($"{Describe(element)} is not on a page.");
        });

        static void NoAlert()
        {
            var alert = AlertQueue.Top;
            if (alert != null) throw new InvalidOperationException($"An alert is open: \"{alert.Title}\".");
        }

        static string Describe(Element element)
        {
            var text = (element as Button)?.Text ?? (element as Label)?.Text;
            return element.GetType().Name + (element.StyleId != null ? " " + element.StyleId : "") + (text != null ? $" \"{text}\"" : "");
        }
    }
}
