using Autofac;
using SYREVIA.Core.Shared;

namespace CalvoVia.IoC
{
    // what the platform's Bootstrapper sets up at start: the container that serves IJM5Service, and the device's facts
    public static class ContainerConfig
    {
        public static IContainer Container { get; set; }
        public static PlatformDeviceType DeviceType { get; set; }
        public static string UniqueID { get; set; }
        public static string LastUniqueIDError { get; set; }
        public static int OSVersionIntPortion { get; set; }
    }
}
