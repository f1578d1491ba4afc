// Stand-in for Xamarin.Facebook (Facebook SDK for Android) (not the program): the app-events logger; nothing is sent anywhere.
using Android.App;
using Android.Content;
using Android.OS;

namespace Xamarin.Facebook
{
    public static class FacebookSdk
    {
        public static string ApplicationId { get; set; }
    }
}

namespace Xamarin.Facebook.AppEvents
{
    public class AppEventsLogger : Java.Lang.Object
    {
        AppEventsLogger() { }
        public static void ActivateApp(Application application, string applicationId) { }
        public static AppEventsLogger NewLogger(Context context, string applicationId) => new AppEventsLogger();
        public void LogEvent(string eventName, Bundle parameters) { }
    }
}
