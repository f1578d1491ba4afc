// Stand-in for Google Play services (Xamarin.GooglePlayServices.Base/Basement) (not the program): the security provider is always up to date.
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Net;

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
        /// <summary>
        /// Does nothing and never throws here, unlike Play services, whose InstallIfNeeded updates
        /// the security provider and can throw GooglePlayServicesRepairableException or
        /// GooglePlayServicesNotAvailableException.
        /// </summary>
        public static void InstallIfNeeded(Context context) { }
    }
}

namespace Android.Gms.Common.Apis
{
    // Awaitable as with Xamarin's Android.Gms.Extensions; completes when the call's work is done.
    public class PendingResult : Java.Lang.Object
    {
        readonly Task<Java.Lang.Object> result;
        public PendingResult() : this(Task.FromResult<Java.Lang.Object>(null)) { }
        internal PendingResult(Task<Java.Lang.Object> result) { this.result = result; }
        public TaskAwaiter<Java.Lang.Object> GetAwaiter() => result.GetAwaiter();
    }
}

namespace Android.Gms.Common.Images
{
    public class WebImage : Java.Lang.Object
    {
        public WebImage(Uri url) { Url = url; }
        public Uri Url { get; }
    }
}
