// Stand-in for Mono.Android (Android.Content.PM, Android.Manifest): permissions are all granted, the package is this app.
using System;
using Android.StandIn;

namespace Android.Content.PM
{
    public enum Permission { Denied = -1, Granted = 0 }
    public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }
    public enum ScreenOrientation
    {
        Unspecified = -1, Landscape = 0, Portrait = 1, User = 2, Behind = 3, Sensor = 4, Nosensor = 5,
        SensorLandscape = 6, SensorPortrait = 7, ReverseLandscape = 8, ReversePortrait = 9, FullSensor = 10, Locked = 14
    }
    [Flags]
    public enum ConfigChanges
    {
        Mcc = 1, Mnc = 2, Locale = 4, Touchscreen = 8, Keyboard = 16, KeyboardHidden = 32, Navigation = 64,
        Orientation = 128, ScreenLayout = 256, UiMode = 512, ScreenSize = 1024, SmallestScreenSize = 2048,
        LayoutDirection = 8192, FontScale = 1073741824
    }
    [Flags]
    public enum PackageContextFlags { IncludeCode = 1, IgnoreSecurity = 2, Restricted = 4 }
    [Flags]
    public enum PackageInfoFlags { Activities = 1, MetaData = 128, Permissions = 4096 }

    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName;
        public string VersionName;
        public int VersionCode;
        public long LongVersionCode => VersionCode;
        public string[] RequestedPermissions;
        public ActivityInfo[] Activities;
    }

    public class ActivityInfo : Java.Lang.Object { public string PackageName; public string Name; }
    public class ApplicationInfo : Java.Lang.Object { public string PackageName; public Android.OS.Bundle MetaData; }
    public class ResolveInfo : Java.Lang.Object { public ActivityInfo ActivityInfo { get; set; } }

    public class PackageManager : Java.Lang.Object
    {
        internal static readonly PackageManager Instance = new PackageManager();
        public virtual PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            if (packageName != Host.PackageName) throw new NameNotFoundException(packageName);
            // RequestedPermissions is filled whatever the flags say, and Activities never is.
            // Android fills requestedPermissions only when the Permissions flag is passed and
            // activities only with the Activities flag. Android also answers for any installed
            // package, not just this app.
            return new PackageInfo
            {
                PackageName = packageName,
                VersionName = System.Environment.GetEnvironmentVariable("FENVETRO_APP_VERSION") ?? "1.0.0",
                VersionCode = 1,
                RequestedPermissions = Host.RequestedPermissions
            };
        }

        // The <meta-data> of the manifest's <application>.
        public virtual ApplicationInfo GetApplicationInfo(string packageName, PackageInfoFlags flags)
        {
            if (packageName != Host.PackageName) throw new NameNotFoundException(packageName);
            // MetaData is always a bundle here, and every value goes in as a string. Android
            // leaves metaData null unless the MetaData flag is passed.
            var info = new ApplicationInfo { PackageName = packageName, MetaData = new Android.OS.Bundle() };
            foreach (var (name, value) in Host.ManifestMetaData()) info.MetaData.PutString(name, value);
            return info;
        }

        public virtual Intent GetLaunchIntentForPackage(string packageName) => packageName == Host.PackageName ? Host.LaunchIntent(null) : null;

        // Only this app is installed.
        public virtual System.Collections.Generic.IList<ResolveInfo> QueryIntentActivities(Intent intent, PackageInfoFlags flags) => new System.Collections.Generic.List<ResolveInfo>();

        public class NameNotFoundException : Java.Lang.Exception
        {
            public NameNotFoundException() { }
            public NameNotFoundException(string name) : base(name) { }
        }
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string ReadCalendar = "android.permission.READ_CALENDAR";
            public const string WriteCalendar = "android.permission.WRITE_CALENDAR";
            public const string Camera = "android.permission.CAMERA";
            public const string Internet = "android.permission.INTERNET";
            public const string Bluetooth = "android.permission.BLUETOOTH";
            public const string BluetoothAdmin = "android.permission.BLUETOOTH_ADMIN";
            public const string AccessNetworkState = "android.permission.ACCESS_NETWORK_STATE";
        }
    }
}
