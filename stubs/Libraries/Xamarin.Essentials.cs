// Stand-in for Xamarin.Essentials (not the program; the served package throws on this runtime): the device reports a phone and the app's version.
namespace Xamarin.Essentials
{
    public static class DeviceInfo
    {
        public static DeviceIdiom Idiom => DeviceIdiom.Phone;
    }

    public readonly struct DeviceIdiom : System.IEquatable<DeviceIdiom>
    {
        readonly string name;
        DeviceIdiom(string name) { this.name = name; }
        public static DeviceIdiom Phone { get; } = new DeviceIdiom("Phone");
        public static DeviceIdiom TV { get; } = new DeviceIdiom("TV");
        public bool Equals(DeviceIdiom other) => name == other.name;
        public override bool Equals(object obj) => obj is DeviceIdiom d && Equals(d);
        public override int GetHashCode() => name == null ? 0 : name.GetHashCode();
        public static bool operator ==(DeviceIdiom a, DeviceIdiom b) => a.Equals(b);
        public static bool operator !=(DeviceIdiom a, DeviceIdiom b) => !a.Equals(b);
        public override string ToString() => name ?? string.Empty;
    }

    // The app version as Plugin.DeviceInfo reports it (env FENVETRO_APP_VERSION, default "1.0.0").
    public static class VersionTracking
    {
        public static void Track() { }
        public static string CurrentVersion => Plugin.DeviceInfo.CrossDeviceInfo.Current.AppVersion;
    }

    // The app only names this class in a using alias.
    public static class Platform { }
}
