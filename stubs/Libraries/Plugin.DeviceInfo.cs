// Stand-in for Plugin.DeviceInfo (not the program): the app version comes from env FENVETRO_APP_VERSION (default "1.0.0").
using System;

namespace Plugin.DeviceInfo
{
    public interface IDeviceInfo
    {
        string AppVersion { get; }
    }

    public static class CrossDeviceInfo
    {
        static readonly IDeviceInfo current = new DeviceInfoImplementation();
        public static IDeviceInfo Current => current;
    }

    class DeviceInfoImplementation : IDeviceInfo
    {
        public string AppVersion
        {
            get
            {
                var v = Environment.GetEnvironmentVariable("FENVETRO_APP_VERSION");
                return string.IsNullOrWhiteSpace(v) ? "1.0.0" : v;
            }
        }
    }
}
