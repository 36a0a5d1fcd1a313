/*
 * Starts a device with no server and no provisioning URL, so it has no configuration, and checks
 * its first screen and that Back there closes the app.
 */
using Xunit;

namespace CalvoVia.Tests
{
    public class AppStartTests
    {
        [Fact]
        public void MainActivity_starts_on_ConfigurePage_without_a_configuration_and_Back_there_closes_the_app()
        {
            using (var device = new DeviceRun())
            {
                Assert.StartsWith("== ConfigurePage", device.Screen);

                device.Send("back");
                Assert.Contains("(the app is closed)", device.Screen);
            }
        }
    }
}
