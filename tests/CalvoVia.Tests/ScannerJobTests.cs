using Xunit;

namespace CalvoVia.Tests
{
    // A barcode read by the device's scanner (the host's `scan`: the Honeywell reader -> ScannerManager ->
    // MainActivity.OnBarcode -> MessagingCenter "ONBARCODESCANNED") or by the camera's scanner page reaches the page on top.
    // The list pages' scanning runs in ListJobTests.
    public class ScannerJobTests
    {
        /// <summary>
        /// Opens About from the menu, dismisses it with Ok so the page underneath is back, and
        /// returns the text About showed.
        /// </summary>
        private static string About(DeviceRun device)
        {
            device.Send("tap imageMenu");
            string about = device.Send("answer About");
            device.Send("answer Ok");
            return about;
        }

        [Fact]
        public void The_scanner_configures_the_app_fills_each_login_ID_its_mask_takes_and_is_known_from_the_next_start()
        {
            using (var server = new ServerRun())
            {
                string dataFolder;
                using (var device = new DeviceRun(server.ProvisioningUrl))
                {
                    // Kept so the second run starts on the same stored data, configuration
                    // included.
                    dataFolder = device.DataFolder;
                    // Scanning the configuration URL does what typing it and tapping Go does.
                    device.Send("scan " + server.ConfigUrl);
                    device.WaitFor("profileButton1");
                    Assert.Contains("entry ID1Entry/1 = \"1001\"", device.Send("scan D1001"));   // DRIVERID's result group
                    Assert.Contains("| [Truck 2] |", device.Send("scan TRK02"));   // not a driver card: the vehicle's mask takes it
                    Assert.Contains("sound: scanfail", device.Send("scan PCL000101"));   // no ID's mask
                    Assert.Contains("== ZXingScannerPage", device.Send("tap Vehicle"));   // the camera
                    string login = device.Send("scan VAN07");
                    Assert.Contains("| [Van 7]", login);
                    Assert.Contains("sound: scanok", login);
                    Assert.Contains("No Hardware Scanner", About(device));   // the reader came before the configuration
                }
                // The configuration is stored before this start, so the reader is set up from it
                // and About reports a hardware scanner.
                using (var device = new DeviceRun(server.ProvisioningUrl, dataFolder))
                {
                    Assert.Contains("Scanner: Hardware", About(device));
                }
            }
        }
    }
}
