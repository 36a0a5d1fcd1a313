// Stands in for the Android device that runs CalvoVia: it does what Android does for the app (creates the Application
// and MainActivity and passes on their lifecycle in Android's order, runs the main thread, i.e. the Forms UI loop),
// shows the page on top as text, and acts for the person holding it (taps, typing, picking, scanning, pushes, Back,
// location fixes). The console program (Program.cs) is a loop over this class; tests drive it in-process.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Android.App;
using CalvoVia.Droid;
using CalvoVia.Views;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using ZXing.Net.Mobile.Forms;

namespace AndroidHost
{
    // This machine's settings for the device.
    public sealed class DeviceSettings
    {
        // The app's data folder: its documents folder (Environment MyDocuments, where the local store lives), with the
        // device's shared storage (photos) in it.
        public string DataFolder { get; set; } = Path.Combine(AppContext.BaseDirectory, "data");

        // The provisioning service's base URL that tenancy codes are looked up at (ConfigurePage.ProvisioningUrl, with
        // its trailing slash); null keeps the app's own.
        public string ProvisioningUrl { get; set; }

        // How long a command may keep the app busy before the screen is shown all the same.
        public TimeSpan CommandTimeout { get; set; } = TimeSpan.FromSeconds(60);

        // How long the app must stay quiet to count as settled: its handlers hand work to other threads that come back
        // to the UI thread after short delays (a tapped row opens its page 100 ms later).
        public TimeSpan SettleTime { get; set; } = TimeSpan.FromMilliseconds(500);
    }

    // A command the device can't carry out as given (no such element, a wrong argument...).
    public sealed class DeviceCommandException : Exception
    {
        public DeviceCommandException(string message) : base(message)
        {
        }
    }

    public sealed class AndroidDevice : IDisposable
    {
        // The screen of a phone, in Forms units.
        private const double ScreenWidth = 360;
        private const double ScreenHeight = 640;

        private readonly DeviceSettings settings;
        private readonly List<string> events = new List<string>();
        private Activity activity;
        private bool resumed;
        private bool disposed;
        private long touchId;

        private AndroidDevice(DeviceSettings settings)
        {
            this.settings = settings;
        }

        // The activity Android started (CalvoVia.Droid.MainActivity).
        public Activity Activity => activity;

        // True once the activity is destroyed: the app closed (Back out of its first page, Shutdown, or Quit).
        public bool Closed { get; private set; }

        // The page on top (the newest modal page, else the current page of the NavigationPage).
        public Page TopPage => Host.TopPage;

        // Starts the app as the launcher does: the app's data folder is its documents folder, Android creates the
        // Application and MainActivity and runs OnCreate, OnStart and OnResume on the main thread; returns once the app
        // is idle. One app runs in a process at a time (a second Start after Dispose is a relaunch in the same process,
        // as Android does with a cached one: the app's static state stays).
        public static AndroidDevice Start(DeviceSettings settings = null)
        {
            var device = new AndroidDevice(settings ?? new DeviceSettings());
            device.Launch();
            return device;
        }

        private void Launch()
        {
            var dataFolder = Path.GetFullPath(settings.DataFolder);
            Directory.CreateDirectory(dataFolder);
            // .NET on Linux takes MyDocuments from XDG_DOCUMENTS_DIR when that folder exists
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", dataFolder);
            HostBridge.ExternalStorageDirectory = Path.Combine(dataFolder, "storage");
            if (settings.ProvisioningUrl != null)
            {
                ConfigurePage.ProvisioningUrl = settings.ProvisioningUrl;
            }

            var manifest = Path.Combine(AppContext.BaseDirectory, "Properties", "AndroidManifest.xml");
            if (File.Exists(manifest))
            {
                HostBridge.LoadManifest(manifest);
            }
            // the person allowed the app to skip battery optimization when it first asked (permissions are granted too)
            HostBridge.IgnoreBatteryOptimizations(HostBridge.PackageName);
            TakeEvents();

            Host.Reset();
            Host.UnhandledException += OnUnhandledException;
            Host.OutsideRequest += OnOutsideRequest;
            Host.Start();
            Host.SetSize(ScreenWidth, ScreenHeight);

            Host.Invoke(() =>
            {
                activity = HostBridge.LaunchMainActivity(typeof(MainActivity).Assembly);
                HostBridge.PerformCreate(activity);
            });
            if (activity.IsFinishing)
            {
                Close();
                return;
            }
            Host.Invoke(() => HostBridge.PerformStart(activity));
            Host.Invoke(() => HostBridge.PerformResume(activity));
            resumed = true;
            Settle();
        }

        // Carries out one command line (see Program.cs for the list) as the person would, waits until the app has
        // settled, and returns the screen; a command that can't be carried out gives a line starting with "! " first.
        public string Send(string commandLine)
        {
            var error = "";
            try
            {
                if (Closed)
                {
                    throw new DeviceCommandException("The app is closed.");
                }
                Execute(commandLine.Trim());
            }
            catch (DeviceCommandException exception)
            {
                error = "! " + exception.Message + "\n";
            }
            catch (Exception exception) when ((exception is InvalidOperationException || exception is ArgumentException)
                && exception.TargetSite?.DeclaringType?.Assembly == typeof(Host).Assembly)
            {
                // the person can't do that on this screen (an alert is open, the view is hidden or disabled...)
                error = "! " + exception.Message + "\n";
            }
            catch (Exception exception)
            {
                // the app's own code failed in the handler the command ran
                OnUnhandledException(exception);
            }
            if (!Closed)
            {
                Settle();
            }
            return error + Screen();
        }

        // The screen as the person sees it now (the page on top, an open alert or dialog), then what happened since the
        // last look (toasts, sounds, vibrations, notifications, other apps opened, crashes).
        public string Screen()
        {
            var lines = new List<string>();
            if (Closed)
            {
                lines.Add("(the app is closed)");
            }
            else
            {
                lines.AddRange(Host.Invoke(() => ScreenText.Describe(Host.TopPage, Host.Alert)));
                foreach (var dialog in HostBridge.Dialogs)
                {
                    lines.Add("---- dialog: " + dialog.Title + " ----");
                    if (!string.IsNullOrEmpty(dialog.Message))
                    {
                        lines.Add("  " + dialog.Message);
                    }
                    lines.Add("  " + string.Join(" ", dialog.Buttons.Select(b => "[" + b + "]")));
                }
            }
            lines.AddRange(TakeEvents());
            return string.Join("\n", lines);
        }

        // The person leaves the app and Android destroys the activity: OnPause, OnStop, OnDestroy.
        public void Quit()
        {
            if (!Closed)
            {
                Close();
            }
        }

        // The app's process ends: the activity is destroyed if it still runs, its services are stopped, the main thread ends.
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            Quit();
            HostBridge.StopServices();
            Host.Stop();
            Host.UnhandledException -= OnUnhandledException;
            Host.OutsideRequest -= OnOutsideRequest;
        }

        private void Execute(string line)
        {
            var verb = FirstWord(line, out var rest);
            switch (verb.ToLowerInvariant())
            {
                case "tap":
                    Tap(Required(rest, "tap <name or text>"));
                    break;
                case "type":
                    {
                        var name = FirstWord(Required(rest, "type <name> <text>"), out var text);
                        TypeText(name, text);
                        break;
                    }
                case "pick":
                    {
                        var name = FirstWord(Required(rest, "pick <name> <item>"), out var item);
                        var picker = Find<Picker>(name);
                        var index = Host.Invoke(() => IndexOf(picker.Items, item));
                        if (index < 0)
                        {
                            throw new DeviceCommandException("The picker " + name + " has no item \"" + item + "\" (it has: " + string.Join(", ", Host.Invoke(() => picker.Items.ToList())) + ").");
                        }
                        Host.Pick(picker, index);
                        break;
                    }
                case "toggle":
                    {
                        var element = Find<View>(Required(rest, "toggle <name>"));
                        if (element is Switch toggle)
                        {
                            Host.Toggle(toggle);
                        }
                        else if (element is CheckBox box)
                        {
                            Host.Toggle(box);
                        }
                        else
                        {
                            throw new DeviceCommandException(rest + " is not a switch or check box.");
                        }
                        break;
                    }
                case "row":
                    {
                        var name = FirstWord(Required(rest, "row <list name> <index> [n]"), out var numbers);
                        var indexText = FirstWord(numbers, out var tappableText);
                        if (!int.TryParse(indexText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index))
                        {
                            throw new DeviceCommandException("row <list name> <index> [n]: the index is a number (the row numbers shown, from 0).");
                        }
                        var list = Find<ListView>(name);
                        var count = Host.Invoke(() => Host.ChildrenOf(list).Count);
                        if (index < 0 || index >= count)
                        {
                            throw new DeviceCommandException("The list " + name + " has " + count + " rows.");
                        }
                        if (tappableText.Length == 0)
                        {
                            Host.TapRow(list, index);
                            break;
                        }
                        // the n-th thing to tap in the row (#n as shown)
                        var tappables = Host.Invoke(() => ScreenText.RowTappables(Host.ChildrenOf(list)[index]));
                        if (!int.TryParse(tappableText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) || n < 1 || n > tappables.Count)
                        {
                            throw new DeviceCommandException("Row " + index + " of " + name + " has " + tappables.Count + " things to tap (#1 to #" + tappables.Count + ").");
                        }
                        TapElement(tappables[n - 1]);
                        break;
                    }
                case "sign":
                    {
                        var name = FirstWord(Required(rest, "sign <name> <x,y> <x,y> ..."), out var points);
                        Host.Sign(Find<SignaturePad.Forms.SignaturePadView>(name), ParsePoints(points, "sign <name> <x,y> <x,y> ..."));
                        break;
                    }
                case "draw":
                    {
                        var name = FirstWord(Required(rest, "draw <name> <x,y> <x,y> ..."), out var points);
                        Draw(Find<View>(name), ParsePoints(points, "draw <name> <x,y> <x,y> ..."));
                        break;
                    }
                case "answer":
                    Answer(Required(rest, "answer <button>"));
                    break;
                case "scan":
                    Scan(Required(rest, "scan <barcode>"));
                    break;
                case "push":
                    if (!HostBridge.DeliverPush(ParsePairs(rest)))
                    {
                        throw new DeviceCommandException("The app has no messaging service for pushes.");
                    }
                    break;
                case "gps":
                    GiveLocation(rest);
                    break;
                case "back":
                    Host.Invoke(() => HostBridge.PerformBackPressed(activity));
                    break;
                case "wait":
                    if (!double.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) || seconds < 0)
                    {
                        throw new DeviceCommandException("wait <seconds>");
                    }
                    Host.Wait(TimeSpan.FromSeconds(seconds));
                    break;
                case "quit":
                    Quit();
                    break;
                default:
                    throw new DeviceCommandException("Unknown command \"" + verb + "\" (tap, type, pick, toggle, row, answer, scan, push, gps, sign, draw, back, wait, quit).");
            }
        }

        // A button, toolbar item, image button or anything tappable, by its name or its text. A label that has no tap of
        // its own takes the tap to what holds it (a tappable frame, a list row).
        private void Tap(string target)
        {
            var element = Host.Invoke(() => ScreenText.FindTappable(Host.TopPage, target));
            if (element == null)
            {
                throw new DeviceCommandException("Nothing to tap is named or says \"" + target + "\".");
            }
            TapElement(element);
        }

        private static void TapElement(Element element)
        {
            switch (element)
            {
                case Button button:
                    Host.Click(button);
                    break;
                case ImageButton imageButton:
                    Host.Click(imageButton);
                    break;
                case ToolbarItem item:
                    Host.Click(item);
                    break;
                case Cell cell:
                    var list = (ListView)cell.Parent;
                    Host.TapRow(list, Host.Invoke(() => list.TemplatedItems.ToList().IndexOf(cell)));
                    break;
                case View view:
                    Host.Tap(view);
                    break;
            }
        }

        // Types into an entry, editor or suggest box: it takes the focus, gets the text, and the keyboard's return key
        // finishes it (Completed).
        private void TypeText(string name, string text)
        {
            var element = Find<View>(name);
            if (element is InputView input)
            {
                Host.EnterText(input, text, complete: true);
            }
            else if (element is dotMorten.Xamarin.Forms.AutoSuggestBox box)
            {
                Host.EnterText(box, text);
            }
            else
            {
                throw new DeviceCommandException(name + " is not something to type into.");
            }
        }

        // A button of the open alert or action sheet, else of the Android dialog on top.
        private void Answer(string button)
        {
            var alert = Host.Alert;
            var chosen = alert?.Buttons.FirstOrDefault(b => string.Equals(b?.Trim(), button, StringComparison.OrdinalIgnoreCase));
            if (chosen != null)
            {
                Host.Answer(chosen);
                return;
            }
            if (!Host.Invoke(() => HostBridge.AnswerDialog(button)))
            {
                throw new DeviceCommandException(alert == null && HostBridge.Dialogs.Count == 0 ? "No alert is open."
                    : "The alert has no button \"" + button + "\".");
            }
        }

        // The camera reads it when the scanner page is on top and scanning; else the device's own scanner does.
        private void Scan(string barcode)
        {
            if (Host.Invoke(() => Host.TopPage is ZXingScannerPage scanner && scanner.IsScanning))
            {
                Host.Scan(barcode, ZXing.BarcodeFormat.QR_CODE);
                return;
            }
            if (!HostBridge.Scan(barcode))
            {
                throw new DeviceCommandException("No scanner took the barcode (the app has no reader claimed).");
            }
        }

        private void GiveLocation(string rest)
        {
            var parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2 || parts.Length > 3
                || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var latitude)
                || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var longitude))
            {
                throw new DeviceCommandException("gps <latitude> <longitude> [accuracy in metres]");
            }
            var accuracy = 5f;
            if (parts.Length == 3 && !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out accuracy))
            {
                throw new DeviceCommandException("gps <latitude> <longitude> [accuracy in metres]");
            }
            var heard = HostBridge.GiveLocation(latitude, longitude, accuracy);
            lock (events)
            {
                events.Add("gps: " + latitude.ToString(CultureInfo.InvariantCulture) + " " + longitude.ToString(CultureInfo.InvariantCulture)
                    + (heard == 0 ? " (no listener took it)" : ""));
            }
        }

        // One finger stroke on a drawing: the touch effect on the view (or on what holds it) hears it pressed at the first
        // point, moved through the others and released at the last, in that view's units.
        private void Draw(View view, Point[] points)
        {
            Host.Invoke(() =>
            {
                for (Element element = view; element != null; element = element.Parent)
                {
                    var effect = element.Effects.OfType<CalvoVia.TouchEffect>().FirstOrDefault();
                    if (effect == null)
                    {
                        continue;
                    }
                    var id = ++touchId;
                    for (var i = 0; i < points.Length; i++)
                    {
                        var type = i == 0 ? CalvoVia.TouchActionType.Pressed : i == points.Length - 1 ? CalvoVia.TouchActionType.Released : CalvoVia.TouchActionType.Moved;
                        effect.OnTouchAction(element, new CalvoVia.TouchActionEventArgs(id, type, points[i], type != CalvoVia.TouchActionType.Released));
                    }
                    return;
                }
                throw new DeviceCommandException("Nothing on " + view.GetType().Name + " takes touches.");
            });
        }

        private static Point[] ParsePoints(string text, string usage)
        {
            var points = new List<Point>();
            foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var xy = word.Split(',');
                if (xy.Length != 2 || !double.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                    || !double.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
                {
                    throw new DeviceCommandException(usage);
                }
                points.Add(new Point(x, y));
            }
            if (points.Count < 2)
            {
                throw new DeviceCommandException(usage + " (two points at least)");
            }
            return points.ToArray();
        }

        // "title=Versions updated message=x": a word without "=" goes on with the value before it.
        private static Dictionary<string, string> ParsePairs(string text)
        {
            var pairs = new Dictionary<string, string>();
            string key = null;
            foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var equals = word.IndexOf('=');
                if (equals > 0)
                {
                    key = word.Substring(0, equals);
                    pairs[key] = word.Substring(equals + 1);
                }
                else if (key != null)
                {
                    pairs[key] += " " + word;
                }
                else
                {
                    throw new DeviceCommandException("push <key=value ...>");
                }
            }
            return pairs;
        }

        private T Find<T>(string name) where T : class
        {
            var element = Host.Invoke(() => ScreenText.FindNamed(Host.TopPage, name));
            if (element == null)
            {
                throw new DeviceCommandException("Nothing on the screen is named \"" + name + "\".");
            }
            return element as T ?? throw new DeviceCommandException(name + " is a " + element.GetType().Name + ".");
        }

        private static int IndexOf(IList<string> items, string item)
        {
            for (var i = 0; i < items.Count; i++)
            {
                if (string.Equals(items[i]?.Trim(), item.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        private static string FirstWord(string text, out string rest)
        {
            text = text.Trim();
            var space = text.IndexOf(' ');
            rest = space < 0 ? "" : text.Substring(space + 1).Trim();
            return space < 0 ? text : text.Substring(0, space);
        }

        private static string Required(string argument, string usage)
        {
            if (string.IsNullOrEmpty(argument))
            {
                throw new DeviceCommandException(usage);
            }
            return argument;
        }

        // Waits until the app has settled; an activity that finished itself is then destroyed, as Android does.
        private void Settle()
        {
            Host.WaitIdle(settings.CommandTimeout, settings.SettleTime);
            if (!Closed && activity.IsFinishing)
            {
                Close();
            }
        }

        private void Close()
        {
            Host.Invoke(() =>
            {
                if (resumed)
                {
                    resumed = false;
                    HostBridge.PerformPause(activity);
                }
                HostBridge.PerformStop(activity);
                HostBridge.PerformDestroy(activity);
            });
            Closed = true;
            Host.WaitIdle(settings.CommandTimeout, settings.SettleTime);
        }

        private void OnUnhandledException(Exception exception)
        {
            lock (events)
            {
                events.Add("crash: " + exception.GetType().Name + ": " + exception.Message);
            }
            Console.Error.WriteLine(exception);
            HostBridge.RaiseUnhandledException(exception);
        }

        private void OnOutsideRequest(string request)
        {
            lock (events)
            {
                events.Add("outside: " + request);
            }
        }

        private List<string> TakeEvents()
        {
            var lines = new List<string>();
            lines.AddRange(HostBridge.TakeToasts().Select(t => "toast: " + t.Text));
            lines.AddRange(HostBridge.TakeSounds().Select(s => "sound: " + s));
            lines.AddRange(HostBridge.TakeVibrations().Select(v => "vibrate: " + v + " ms"));
            lines.AddRange(HostBridge.TakeNotifications().Select(n => "notification: " + n.Title + (string.IsNullOrEmpty(n.Text) ? "" : ": " + n.Text)));
            lines.AddRange(HostBridge.TakeStartedActivities().Select(a => "opened: " + a));
            lock (events)
            {
                lines.AddRange(events);
                events.Clear();
            }
            return lines;
        }
    }
}
