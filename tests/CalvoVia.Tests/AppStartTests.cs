using System;
using System.IO;
using AndroidHost;
using CalvoVia.Views;
using Xunit;

namespace CalvoVia.Tests
{
    // The app runs once per process at a time (its store, settings and COMMS thread are process-wide, as on Android):
    // every test class that starts it joins this collection, so they run one after another.
    [CollectionDefinition("App", DisableParallelization = true)]
    public class AppCollection
    {
    }

    [Collection("App")]
    public class AppStartTests
    {
        [Fact]
        public void MainActivity_starts_on_ConfigurePage_without_a_configuration_and_Back_there_closes_the_app()
        {
            var data = Path.Combine(Path.GetTempPath(), "calvovia-start-" + Guid.NewGuid().ToString("N"));
            using (var device = AndroidDevice.Start(new DeviceSettings { DataFolder = data }))
            {
                Assert.IsType<ConfigurePage>(device.TopPage);
                Assert.StartsWith("== ConfigurePage", device.Screen());

                device.Send("back");
                Assert.True(device.Closed);
            }
        }
    }
}
