// Stand-in for Google Play services (Xamarin.GooglePlayServices.Base/Basement) (not the program): the security provider is always up to date.
using Android.App;
using Android.Content;

namespace Android.Gms.Common
{
    public class GooglePlayServicesNotAvailableException : Java.Lang.Exception
    {
        public GooglePlayServicesNotAvailableException(int errorCode) : base("Google Play services not available: " + errorCode) { }
    }

    public class GooglePlayServicesRepairableException : Java.Lang.Exception
    {
        public int ConnectionStatusCode { get; }
        public GooglePlayServicesRepairableException(int connectionStatusCode, string msg, Intent intent) : base(msg) { ConnectionStatusCode = connectionStatusCode; }
    }

    public class GoogleApiAvailability : Java.Lang.Object
    {
        public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();
        public virtual Dialog GetErrorDialog(Activity activity, int errorCode, int requestCode) => null;
    }
}

namespace Android.Gms.Security
{
    public class ProviderInstaller : Java.Lang.Object
    {
        public static void InstallIfNeeded(Context context) { }
    }
}
