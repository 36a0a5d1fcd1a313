using Autofac;
using CalvoVia.Droid;
using SYREVIA.Core.Shared;

namespace CalvoVia.IoC
{
    // Android's start-up of the shared code's IoC: the container that serves IJM5Service (DS_SYREVIA_Android) and the
    // device's facts in ContainerConfig. Refetch reads the facts again (MainActivity, once permissions are answered,
    // as the device's identifiers may only be readable then).
    public static class Bootstrapper
    {
        public static void Run()
        {
            var builder = new ContainerBuilder();
            builder.RegisterType<DS_SYREVIA_Android>().As<IJM5Service>().SingleInstance();
            ContainerConfig.Container = builder.Build();
            ContainerConfig.DeviceType = PlatformDeviceType.Android;

            Refetch();
        }

        public static void Refetch()
        {
            var service = (DS_SYREVIA_Android)ContainerConfig.Container.Resolve<IJM5Service>();
            ContainerConfig.UniqueID = service.UniqueID();
            ContainerConfig.LastUniqueIDError = service.LastUniqueIDError;

            // the API level (29 is Android 10, the first with background location as a permission of its own)
            ContainerConfig.OSVersionIntPortion = (int)Android.OS.Build.VERSION.SdkInt;
        }
    }
}
