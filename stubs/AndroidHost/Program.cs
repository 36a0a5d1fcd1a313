// The console program of the Android device stand-in: starts the app (AndroidDevice) and reads a person's commands
// from standard input, one a line, printing the screen after each.
using System;

namespace AndroidHost
{
    public static class Program
    {
        private const string Usage =
@"usage: AndroidHost [--data DIR] [--provisioning URL]
  --data DIR          the app's data folder (default: data/ beside the program)
  --provisioning URL  the provisioning service's base URL for tenancy codes, with its trailing slash
                      (e.g. http://127.0.0.1:5080/provision/api/company/; default: the app's own)
commands, one a line on standard input:
  tap <name or text>        tap a button, toolbar item or anything tappable
  type <name> <text>        type into an entry (and press the keyboard's return key)
  pick <name> <item>        choose an item of a picker
  toggle <name>             flip a switch or check box
  row <list name> <index> [n]  tap a row of a list (rows are numbered from 0), or the n-th thing to tap in it (#n)
  answer <button>           answer the open alert, action sheet or dialog
  scan <barcode>            read a barcode with the device's scanner (the camera when the scanner page is open)
  push <key=value ...>      a Firebase push with these data pairs
  gps <lat> <lon> [acc]     the device's GPS finds this position (accuracy in metres)
  sign <name> <x,y> ...     one stroke on a signature pad
  draw <name> <x,y> ...     one finger stroke on a drawing (the touch effect of the view or of what holds it)
  back                      the Back key
  wait <seconds>            let time pass with the app running
  quit                      leave the app (OnPause, OnStop, OnDestroy) and end
each screen ends with a line " + EndOfScreen + " (after start-up too).";

        // The line after each screen, so that a program reading the output knows the screen is whole.
        public const string EndOfScreen = "@@";

        public static int Main(string[] args)
        {
            var settings = new DeviceSettings();
            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--data" when i + 1 < args.Length:
                        settings.DataFolder = args[++i];
                        break;
                    case "--provisioning" when i + 1 < args.Length:
                        settings.ProvisioningUrl = args[++i];
                        break;
                    default:
                        Console.Error.WriteLine(Usage);
                        return args[i] == "--help" ? 0 : 2;
                }
            }

            using (var device = AndroidDevice.Start(settings))
            {
                Console.WriteLine(device.Screen());
                Console.WriteLine(EndOfScreen);
                string line;
                while (!device.Closed && (line = Console.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0 || line.StartsWith("#"))
                    {
                        continue;
                    }
                    Console.WriteLine();
                    Console.WriteLine("> " + line);
                    Console.WriteLine(device.Send(line));
                    Console.WriteLine(EndOfScreen);
                }
            }
            Console.Out.Flush();
            // the process ends, whatever threads the app left
            Environment.Exit(0);
            return 0;
        }
    }
}
